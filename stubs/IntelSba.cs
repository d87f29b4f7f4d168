// Stand-in for Intel's firmware library (IntelSba), a device these machines lack. It keeps the firmware's
// alarm clocks by name, a limited number of them as firmware does, in a file that stands for the firmware's
// memory (%ProgramData%/IntelSbaFirmware/AlarmClocks.txt), and moves an alarm clock that has gone off to its
// next time. It refuses credentials that are not ready. The firmware is provisioned unless the setting
// SBA_FW_PROVISIONED is "false".
namespace IntelSba
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;

	public enum Status
	{
		Success,
		InvalidCredentials,
		AlarmClockLimitReached,
		AlarmClockNotFound
	}

	public class FwCredentials
	{
		public bool Ready { get; set; }
	}

	public class AlarmInterval
	{
		public AlarmInterval(int days, int hours, int minutes)
		{
			Days = days;
			Hours = hours;
			Minutes = minutes;
		}

		public int Days { get; private set; }
		public int Hours { get; private set; }
		public int Minutes { get; private set; }

		public override string ToString()
		{
			return Days + "d " + Hours + "h " + Minutes + "m";
		}
	}

	public class AlarmClockSettings
	{
		public AlarmClockSettings(DateTime nextAlarmTime, AlarmInterval alarmInterval, string name)
		{
			NextAlarmTime = nextAlarmTime;
			AlarmInterval = alarmInterval;
			Name = name;
		}

		public DateTime NextAlarmTime { get; private set; }
		public AlarmInterval AlarmInterval { get; private set; }
		public string Name { get; private set; }
	}

	public interface ISbaFwManager
	{
		Status CreateOrUpdateAlarmClockSettings(FwCredentials credentials, AlarmClockSettings settings);
		Status GetAllAlarmClockSettings(FwCredentials credentials, out List<AlarmClockSettings> settings);
		Status DisableAlarmClockSettings(FwCredentials credentials, string name);
		Status IsFwConfigured(out bool configured);
	}

	public static class SbaFwManagerFactory
	{
		public static readonly ISbaFwManager Instance = new SbaFwManager();
	}

	class SbaFwManager : ISbaFwManager
	{
		private const int MaxAlarmClocks = 5;
		private readonly object _syncObject = new object();

		public Status CreateOrUpdateAlarmClockSettings(FwCredentials credentials, AlarmClockSettings settings)
		{
			return Change(credentials, alarmClocks =>
			{
				if (alarmClocks.RemoveAll(s => s.Name == settings.Name) == 0 && alarmClocks.Count >= MaxAlarmClocks)
				{
					return Status.AlarmClockLimitReached;
				}
				alarmClocks.Add(settings);
				return Status.Success;
			});
		}

		public Status GetAllAlarmClockSettings(FwCredentials credentials, out List<AlarmClockSettings> settings)
		{
			List<AlarmClockSettings> alarmClocks = null;
			var status = Change(credentials, all =>
			{
				alarmClocks = all;
				return Status.Success;
			});
			settings = alarmClocks;
			return status;
		}

		public Status DisableAlarmClockSettings(FwCredentials credentials, string name)
		{
			return Change(credentials, alarmClocks => alarmClocks.RemoveAll(s => s.Name == name) > 0 ? Status.Success : Status.AlarmClockNotFound);
		}

		public Status IsFwConfigured(out bool configured)
		{
			configured = Environment.GetEnvironmentVariable("SBA_FW_PROVISIONED") != "false";
			return Status.Success;
		}

		private Status Change(FwCredentials credentials, Func<List<AlarmClockSettings>, Status> change)
		{
			if (credentials == null || !credentials.Ready)
			{
				return Status.InvalidCredentials;
			}

			lock (_syncObject)
			{
				var file = Path.Combine(Environment.GetEnvironmentVariable("ProgramData"), "IntelSbaFirmware", "AlarmClocks.txt");
				var alarmClocks = !File.Exists(file) ? new List<AlarmClockSettings>() : File.ReadAllLines(file).Select(line => line.Split('\t')).Select(fields =>
					Advance(new AlarmClockSettings(new DateTime(long.Parse(fields[1])), new AlarmInterval(int.Parse(fields[2]), int.Parse(fields[3]), int.Parse(fields[4])), fields[0]))).ToList();
				var status = change(alarmClocks);
				Directory.CreateDirectory(Path.GetDirectoryName(file));
				File.WriteAllLines(file, alarmClocks.Select(s => string.Join("\t", s.Name, s.NextAlarmTime.Ticks, s.AlarmInterval.Days, s.AlarmInterval.Hours, s.AlarmInterval.Minutes)));
				return status;
			}
		}

		// an alarm clock that went off is set to its next time, as the firmware does
		private static AlarmClockSettings Advance(AlarmClockSettings settings)
		{
			var interval = new TimeSpan(settings.AlarmInterval.Days, settings.AlarmInterval.Hours, settings.AlarmInterval.Minutes, 0);
			var next = settings.NextAlarmTime;
			while (interval > TimeSpan.Zero && next <= DateTime.UtcNow)
			{
				next += interval;
			}
			return new AlarmClockSettings(next, settings.AlarmInterval, settings.Name);
		}
	}
}
