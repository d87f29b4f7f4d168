/*
 * Logging and XML text serialization helpers. SbaLogger is a shared singleton. Its level methods
 * all go through Log, which appends one line per call to a file named by Init inside the SBA data
 * folder. StringSerializer turns an object into an XML string, or an XML string back into an
 * object, using XmlSerializer for the static type T.
 */
namespace Intel.SBA.Utils
{
	using System;
	using System.IO;
	using System.Xml.Serialization;
	using Intel.SBA.Common;

	/// <summary>
	/// Ordered from least to most severe. SbaLogger writes every level, with no filtering.
	/// </summary>
	public enum LoggingLevel
	{
		Verbose,
		Info,
		SupportInfo,
		Warning,
		Error,
		Critical
	}

	public interface ILogger
	{
		void Verbose(string message);
		void Info(string message);
		void SupportInfo(string message);
		void Warning(string message);
		void Error(string message);
		void Error(Exception exception);
		void Critical(Exception exception, string message);
		void Log(LoggingLevel level, string format, params object[] args);
	}

	///<summary>Appends timestamped lines to Logs/NAME.log in the SBA data folder</summary>
	public class SbaLogger : ILogger
	{
		/// <summary>
		/// Until Init is called, lines go to IntelSBA.log. Init changes the file for every later
		/// call, from any caller.
		/// </summary>
		public static readonly SbaLogger Instance = new SbaLogger();
		private readonly object _syncObject = new object();
		private string _name = "IntelSBA";

		public void Init(string name)
		{
			_name = name;
		}

		public void Verbose(string message)
		{
			// The message is passed as an argument rather than as the format itself, so braces in
			// it, as in "a{b}", are written literally and cannot break string.Format.
			Log(LoggingLevel.Verbose, "{0}", message);
		}

		public void Info(string message)
		{
			Log(LoggingLevel.Info, "{0}", message);
		}

		public void SupportInfo(string message)
		{
			Log(LoggingLevel.SupportInfo, "{0}", message);
		}

		public void Warning(string message)
		{
			Log(LoggingLevel.Warning, "{0}", message);
		}

		public void Error(string message)
		{
			Log(LoggingLevel.Error, "{0}", message);
		}

		public void Error(Exception exception)
		{
			Log(LoggingLevel.Error, "{0}", exception);
		}

		public void Critical(Exception exception, string message)
		{
			Log(LoggingLevel.Critical, "{0}: {1}", message, exception);
		}

		public void Log(LoggingLevel level, string format, params object[] args)
		{
			// With ProgramData set to C:\ProgramData and the default name, this is
			// C:\ProgramData\Intel\SBA\Logs\IntelSBA.log.
			var file = Path.Combine(GlobalApplicationInfo.DataFolder, "Logs", _name + ".log");
			lock (_syncObject)
			{
				// The lock keeps lines from threads in this process from interleaving. The folder
				// is re-created if it is missing, so deleting it does not stop logging.
				Directory.CreateDirectory(Path.GetDirectoryName(file));
				File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + string.Format(format, args) + Environment.NewLine);
			}
		}
	}

	public static class StringSerializer
	{
		public static string SerializeObject<T>(T value)
		{
			using (var writer = new StringWriter())
			{
				new XmlSerializer(typeof(T)).Serialize(writer, value);
				return writer.ToString();
			}
		}

		public static T DeserializeObject<T>(string text)
		{
			using (var reader = new StringReader(text))
			{
				// The text must hold XML whose root matches T; malformed input makes Deserialize
				// throw InvalidOperationException.
				return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
			}
		}
	}
}
