// Stand-in for the Windows Task Scheduler's COM interop (TaskScheduler), a host these machines lack: the members
// that PC Health calls, in the real API's names. Each registered task is its XML file under
// %SystemRoot%/System32/Tasks/<folder>/, as Windows keeps it. The time and result of the task's last run, and
// whether it runs now, which Windows keeps in its own cache, the stand-in keeps as attributes of the file's root.
// Running a task starts its program; a disabled task does not run. Triggers are kept, not fired: the host's
// `run` command runs a task as the scheduler would at its time.
namespace TaskScheduler
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using System.Runtime.InteropServices;
	using System.Xml.Linq;

	public enum _TASK_STATE
	{
		TASK_STATE_UNKNOWN,
		TASK_STATE_DISABLED,
		TASK_STATE_QUEUED,
		TASK_STATE_READY,
		TASK_STATE_RUNNING
	}

	public enum _TASK_LOGON_TYPE
	{
		TASK_LOGON_NONE = 0,
		TASK_LOGON_SERVICE_ACCOUNT = 5
	}

	public interface ITaskFolder
	{
		IRegisteredTask GetTask(string path);
		IRegisteredTask[] GetTasks(int flags);
		IRegisteredTask RegisterTask(string path, string xmlText, int flags, object userId, object password, _TASK_LOGON_TYPE logonType, object sddl);
		void DeleteTask(string name, int flags);
		void DeleteFolder(string subFolderName, int flags);
	}

	public interface IRegisteredTask
	{
		string Name { get; }
		string Xml { get; }
		bool Enabled { get; set; }
		_TASK_STATE State { get; }
		DateTime LastRunTime { get; }
		int LastTaskResult { get; }
		void Run(object parameters);
	}

	public class TaskSchedulerClass
	{
		private string _root;

		/// <summary>
		/// This stub ignores every argument and always uses the local System32\Tasks folder; the
		/// real Connect can reach another computer with the given credentials.
		/// </summary>
		public void Connect(object serverName, object user, object domain, object password)
		{
			_root = Path.Combine(Environment.GetEnvironmentVariable("SystemRoot"), "System32", "Tasks");
			Directory.CreateDirectory(_root);
		}

		public ITaskFolder GetFolder(string path)
		{
			if (_root == null)
			{
				throw new COMException("The Task Scheduler service is not connected.", unchecked((int)0x80070490));
			}
			var folder = new TaskFolder(TaskFolder.Resolve(_root, path));
			if (!Directory.Exists(folder.Directory))
			{
				throw new FileNotFoundException("The folder does not exist.", path);
			}
			return folder;
		}
	}

	class TaskFolder : ITaskFolder
	{
		internal static readonly object FilesLock = new object();
		public readonly string Directory;

		public TaskFolder(string directory)
		{
			Directory = directory;
		}

		internal static string Resolve(string directory, string path)
		{
			return path.Split('\\').Where(part => part.Length > 0).Aggregate(directory, Path.Combine);
		}

		public IRegisteredTask GetTask(string path)
		{
			var file = Resolve(Directory, path);
			lock (FilesLock)
			{
				if (!File.Exists(file))
				{
					throw new FileNotFoundException("The task does not exist.", path);
				}
				return new RegisteredTask(file);
			}
		}

		/// <summary>
		/// This stub ignores flags and lists every file in the folder; in the real API, flags 0
		/// leaves hidden tasks out.
		/// </summary>
		public IRegisteredTask[] GetTasks(int flags)
		{
			return System.IO.Directory.GetFiles(Directory).Select(file => GetTask(Path.GetFileName(file))).ToArray();
		}

		/// <summary>
		/// This stub ignores flags, the account, the password, the logon type and the security
		/// descriptor, and it only parses the XML. The real call uses these values and checks the
		/// task definition against the schema.
		/// </summary>
		public IRegisteredTask RegisterTask(string path, string xmlText, int flags, object userId, object password, _TASK_LOGON_TYPE logonType, object sddl)
		{
			var file = Resolve(Directory, path);
			var task = XElement.Parse(xmlText);
			lock (FilesLock)
			{
				if (File.Exists(file))
				{
					// a task registered anew keeps the record of its runs
					task.Add(XElement.Load(file).Attributes().Where(attribute => RegisteredTask.RunRecord.Contains(attribute.Name.LocalName)));
				}
				System.IO.Directory.CreateDirectory(Path.GetDirectoryName(file));
				File.WriteAllText(file, task.ToString());
			}
			return GetTask(path);
		}

		public void DeleteTask(string name, int flags)
		{
			GetTask(name);
			File.Delete(Resolve(Directory, name));
		}

		public void DeleteFolder(string subFolderName, int flags)
		{
			System.IO.Directory.Delete(Resolve(Directory, subFolderName));
		}
	}

	class RegisteredTask : IRegisteredTask
	{
		internal static readonly string[] RunRecord = { "LastRunTime", "LastTaskResult", "Running" };
		private const int TaskHasNotRun = 0x41303;
		private const int TaskIsRunning = 0x41301;
		private const int FileNotFound = unchecked((int)0x80070002);
		private static readonly XNamespace Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
		private readonly string _file;
		private readonly XElement _task;

		public RegisteredTask(string file)
		{
			_file = file;
			_task = XElement.Load(file);
		}

		public string Name
		{
			get { return Path.GetFileName(_file); }
		}

		public string Xml
		{
			get { return _task.ToString(); }
		}

		public bool Enabled
		{
			get { return (bool?)_task.Element(Ns + "Settings")?.Element(Ns + "Enabled") ?? true; }
			set { Update(task => task.Element(Ns + "Settings").SetElementValue(Ns + "Enabled", value)); }
		}

		public _TASK_STATE State
		{
			get
			{
				if ((bool?)_task.Attribute("Running") == true)
				{
					return _TASK_STATE.TASK_STATE_RUNNING;
				}
				return Enabled ? _TASK_STATE.TASK_STATE_READY : _TASK_STATE.TASK_STATE_DISABLED;
			}
		}

		public DateTime LastRunTime
		{
			get { return (DateTime?)_task.Attribute("LastRunTime") ?? DateTime.MinValue; }
		}

		public int LastTaskResult
		{
			get { return (int?)_task.Attribute("LastTaskResult") ?? TaskHasNotRun; }
		}

		public void Run(object parameters)
		{
			if (!Enabled)
			{
				throw new COMException("The task is disabled.", unchecked((int)0x80041326));
			}

			var exec = _task.Element(Ns + "Actions").Element(Ns + "Exec");
			Process program;
			try
			{
				program = Process.Start(new ProcessStartInfo(Environment.ExpandEnvironmentVariables((string)exec.Element(Ns + "Command")), (string)exec.Element(Ns + "Arguments") ?? string.Empty));
				Update(task => Record(task, DateTime.Now, TaskIsRunning));
			}
			catch (Exception)
			{
				Update(task => Record(task, DateTime.Now, FileNotFound));
				return;
			}

			System.Threading.Tasks.Task.Run(() =>
			{
				program.WaitForExit();
				Update(task => Record(task, (DateTime)task.Attribute("LastRunTime"), program.ExitCode));
			});
		}

		private static void Record(XElement task, DateTime lastRunTime, int result)
		{
			task.SetAttributeValue("LastRunTime", lastRunTime);
			task.SetAttributeValue("Running", result == TaskIsRunning);
			task.SetAttributeValue("LastTaskResult", result);
		}

		private void Update(Action<XElement> change)
		{
			lock (TaskFolder.FilesLock)
			{
				if (!File.Exists(_file))
				{
					return;
				}
				var task = XElement.Load(_file);
				change(task);
				File.WriteAllText(_file, task.ToString());
			}
		}
	}
}
