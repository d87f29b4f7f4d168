// Stand-ins for the Windows calls that the Intel.SBA.Utils wrappers make, on machines without Windows:
// the Windows version comes from the setting SBA_WINDOWS_VERSION (10.0 when unset) and the architecture from the
// machine; there is no WOW64 redirection and no impersonation here; the one service there is, is the Task
// Scheduler stand-in; the platform's features come from the setting SBA_PLATFORM_FEATURES (names, comma separated).
namespace Intel.SBA.Utils
{
	using System;
	using System.Linq;
	using TaskScheduler;

	public enum OsArchitecure
	{
		x86,
		x64
	}

	public enum PlatformFeature
	{
		PchPlatform
	}

	public static class WindowsVersion
	{
		public static readonly Version Windows7 = new Version(6, 1);
		public static readonly Version Windows8 = new Version(6, 2);
		public static readonly Version WindowsBlue = new Version(6, 3);
		public static readonly Version Windows10 = new Version(10, 0);

		public static Version Version
		{
			get { return new Version(Environment.GetEnvironmentVariable("SBA_WINDOWS_VERSION") ?? "10.0"); }
		}

		public static OsArchitecure Architecure
		{
			get { return Environment.Is64BitOperatingSystem ? OsArchitecure.x64 : OsArchitecure.x86; }
		}
	}

	public static class WindowsRedirectionHelper
	{
		public static bool Wow64DisableWow64FsRedirection(out IntPtr oldValue)
		{
			oldValue = IntPtr.Zero;
			return false;
		}

		public static bool Wow64RevertWow64FsRedirection(IntPtr oldValue)
		{
			return false;
		}
	}

	public static class WindowsServiceAPIs
	{
		public const string TaskSchedulerServiceName = "Schedule";

		public static bool StartService(string serviceName, int timeoutInSeconds)
		{
			if (serviceName != TaskSchedulerServiceName || Environment.GetEnvironmentVariable("SystemRoot") == null)
			{
				return false;
			}
			new TaskSchedulerClass().Connect(null, null, null, null);
			return true;
		}
	}

	public class RevertToSelfContext : IDisposable
	{
		public void Dispose()
		{
		}
	}

	public class PlatformFeatureManager
	{
		public static readonly PlatformFeatureManager Instance = new PlatformFeatureManager();

		public bool HasFeature(PlatformFeature feature)
		{
			return (Environment.GetEnvironmentVariable("SBA_PLATFORM_FEATURES") ?? string.Empty).Split(',').Contains(feature.ToString());
		}
	}
}
