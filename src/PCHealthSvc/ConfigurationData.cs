/*
 * XML-serializable records for the service's saved data: task schedules and health flags, ISV task
 * lists, and the program each registered task runs. HealthCenterData carries a list of TaskData
 * plus the bookkeeper's states flattened into DataItem key/value pairs, since XmlSerializer cannot
 * serialize a Dictionary. Each class has a public parameterless constructor and settable
 * properties, which XmlSerializer needs.
 */
namespace Intel.SBA.ConfigurationData
{
	using System;
	using System.Collections.Generic;
	using System.Xml.Serialization;
	using Intel.SBA.Common;

	public class BaseTaskData
	{
		public int DayOfMonth { get; set; }
		public DayOfWeek DayOfWeek { get; set; }
		public string ExecutionCommand { get; set; }
		public string ExecutionCommandArguments { get; set; }
		public string Guid { get; set; }
		public bool IsPcHealthTask { get; set; }
		public string Name { get; set; }
		public TaskFrequency TaskFrequency { get; set; }
		public TaskType TaskType { get; set; }
		public int TimeOfDayHour { get; set; }
		public int TimeOfDayMinute { get; set; }

		/// <summary>The time of day the task runs, kept as its hour and minute</summary>
		[XmlIgnore]
		public TimeSpan TimeOfDay
		{
			// Seconds are not kept; the time is rebuilt from the two stored fields. Hours above 23
			// are still accepted, so hour 25 gives 1 day 1 hour.
			get { return new TimeSpan(TimeOfDayHour, TimeOfDayMinute, 0); }
			set
			{
				// Only the Hours component is kept, so the days part is dropped: setting 1.02:30
				// stores 2:30.
				TimeOfDayHour = value.Hours;
				TimeOfDayMinute = value.Minutes;
			}
		}
	}

	public class TaskData : BaseTaskData
	{
		public bool IgnoreFailure { get; set; }
		public bool IgnoreIncomplete { get; set; }
		public bool IgnoreMisconfiguration { get; set; }
		public DateTime LastKnownSuccesfullRun { get; set; }
		public DateTime LastUnsucesfullWarning { get; set; }
		public bool TaskFailedErrorMessageWasSent { get; set; }
		public DateTime TaskSchedulingSettingDate { get; set; }
	}

	public class DataItem
	{
		/// <summary>
		/// XmlSerializer requires this parameterless constructor to create instances when
		/// deserializing.
		/// </summary>
		public DataItem()
		{
		}

		public DataItem(string key, SeverityState value)
		{
			Key = key;
			Value = value;
		}

		public string Key { get; set; }
		public SeverityState Value { get; set; }
	}

	public class HealthCenterData
	{
		/// <summary>
		/// The lists start empty instead of null, so a new object serializes with empty lists and
		/// callers can add items without a null check.
		/// </summary>
		public HealthCenterData()
		{
			TasksData = new List<TaskData>();
			SeverityStateBookkeeper = new List<DataItem>();
		}

		public TaskStatus ConfigurationStatus { get; set; }
		public List<TaskData> TasksData { get; set; }
		public List<DataItem> SeverityStateBookkeeper { get; set; }
	}

	public class IsvTaskData
	{
		public string Guid { get; set; }
		public string Name { get; set; }
		public TaskFrequency TaskFrequency { get; set; }
		public string ExecutionCommandPath { get; set; }
		public string ExecutionCommandArguments { get; set; }
	}

	public class IsvHealthCenterData
	{
		public IsvHealthCenterData()
		{
			TasksData = new List<IsvTaskData>();
		}

		public List<IsvTaskData> TasksData { get; set; }
	}

	///<summary>A task's signature: the program its registered task runs</summary>
	public class HealthCenterConfigurationItem
	{
		public string Guid { get; set; }
		public string Name { get; set; }
		public string ExecutionCommandPath { get; set; }
	}
}
