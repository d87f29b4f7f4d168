// Stand-in for the services that the SBA service manager hands to its plug-ins: the message centre, the
// credentials, power management and the service data. They do the service manager's part and no more.
namespace Intel.SBA.ServiceManager
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using Intel.SBA.Common;
	using Intel.SBA.Common.Configuration;
	using Intel.SBA.Common.Contracts;
	using Intel.SBA.ConfigurationData;
	using Intel.SBA.Utils;
	using IntelSba;

	public class Message
	{
		public Guid ApplicationId { get; set; }
		public MessagesId EventId { get; set; }
		public MessagesId DescriptionId { get; set; }
		public SeverityLevel Severity { get; set; }
		public string EventSubId { get; set; }
		public string Text { get; set; }
		public MessagesId? RiskId { get; set; }

		public override string ToString()
		{
			var repair = RiskId == null ? string.Empty : string.Format(" To repair: repair {0} \"{1}\" ({2})", EventId, EventSubId, LocalizedMessages.GetMessage(RiskId.Value));
			return string.Format("[{0}] {1} {2}: {3}{4}", Severity, EventId, EventSubId, Text, repair);
		}
	}

	///<summary>Keeps the messages, known by application id, event id and sub id, and the application's state; prints each alert</summary>
	public class Messages : IMessages
	{
		private readonly TextWriter _output;
		private readonly List<Message> _messages = new List<Message>();

		public Messages(TextWriter output)
		{
			_output = output;
		}

		public SeverityLevel ApplicationState { get; private set; }

		public List<Message> Current
		{
			get
			{
				lock (_messages)
				{
					return _messages.ToList();
				}
			}
		}

		public void AddMessage(Guid applicationId, string applicationName, MessagesId eventId, MessagesId descriptionId, SeverityLevel eventSeverity, SeverityLevel applicationState)
		{
			Add(AlertDestination.UI, applicationId, applicationName, eventId, descriptionId, eventSeverity, applicationState, null, null);
		}

		public void AddMessage(Guid applicationId, string applicationName, MessagesId eventId, MessagesId descriptionId, SeverityLevel eventSeverity, SeverityLevel applicationState, string eventSubId)
		{
			Add(AlertDestination.UI, applicationId, applicationName, eventId, descriptionId, eventSeverity, applicationState, eventSubId, null);
		}

		public void AddMessage(AlertDestination destination, Guid applicationId, string applicationName, MessagesId eventId, SeverityLevel eventSeverity, SeverityLevel applicationState, string eventSubId)
		{
			Add(destination, applicationId, applicationName, eventId, eventId, eventSeverity, applicationState, eventSubId, null);
		}

		public void AddMessageWithSubEvent(Guid applicationId, string applicationName, MessagesId eventId, MessagesId descriptionId, SeverityLevel eventSeverity, SeverityLevel applicationState, string eventSubId, params object[] args)
		{
			Add(AlertDestination.UI, applicationId, applicationName, eventId, descriptionId, eventSeverity, applicationState, eventSubId, null, args);
		}

		public void AddMessageWithSubEvent(AlertDestination destination, Guid applicationId, string applicationName, MessagesId eventId, MessagesId descriptionId, SeverityLevel eventSeverity, SeverityLevel applicationState, string eventSubId, params object[] args)
		{
			Add(destination, applicationId, applicationName, eventId, descriptionId, eventSeverity, applicationState, eventSubId, null, args);
		}

		public void AddMessageWithRepairOption(Guid applicationId, string applicationName, MessagesId eventId, MessagesId descriptionId, SeverityLevel eventSeverity, SeverityLevel applicationState, string eventSubId, MessagesId riskId, params object[] args)
		{
			Add(AlertDestination.UI, applicationId, applicationName, eventId, descriptionId, eventSeverity, applicationState, eventSubId, riskId, args);
		}

		public void AddMessageWithNoUiAlert(Guid applicationId, string applicationName, MessagesId eventId, SeverityLevel applicationState)
		{
			Add(AlertDestination.None, applicationId, applicationName, eventId, eventId, SeverityLevel.NA, applicationState, null, null);
		}

		public void DeleteMessage(Guid applicationId, MessagesId eventId, string eventSubId)
		{
			Remove(m => m.ApplicationId == applicationId && m.EventId == eventId && m.EventSubId == eventSubId);
		}

		public void ClearAllMessagesOfType(Guid applicationId, MessagesId id)
		{
			Remove(m => m.ApplicationId == applicationId && (m.EventId == id || m.DescriptionId == id));
		}

		public void ClearAllMessagesOfType(Guid applicationId, MessagesId id, string eventSubId)
		{
			Remove(m => m.ApplicationId == applicationId && (m.EventId == id || m.DescriptionId == id) && m.EventSubId == eventSubId);
		}

		private void Remove(Predicate<Message> match)
		{
			lock (_messages)
			{
				_messages.RemoveAll(match);
			}
		}

		// A message of severity NA carries only the application's state
		private void Add(AlertDestination destination, Guid applicationId, string applicationName, MessagesId eventId, MessagesId descriptionId, SeverityLevel eventSeverity,
		                 SeverityLevel applicationState, string eventSubId, MessagesId? riskId, params object[] args)
		{
			lock (_messages)
			{
				if (ApplicationState != applicationState)
				{
					ApplicationState = applicationState;
					_output.WriteLine(applicationName + " state: " + applicationState);
				}
				if (eventSeverity == SeverityLevel.NA)
				{
					return;
				}

				args = args ?? new object[0];
				var text = string.Format(LocalizedMessages.GetMessage(eventId), args);
				var message = new Message
				{
					ApplicationId = applicationId,
					EventId = eventId,
					DescriptionId = descriptionId,
					Severity = eventSeverity,
					EventSubId = eventSubId,
					Text = descriptionId == eventId ? text : text + " " + string.Format(LocalizedMessages.GetMessage(descriptionId), args),
					RiskId = riskId
				};
				_messages.RemoveAll(m => m.ApplicationId == applicationId && m.EventId == eventId && m.EventSubId == eventSubId);
				_messages.Add(message);
				if (destination == AlertDestination.UI)
				{
					_output.WriteLine(message);
				}
			}
		}
	}

	public class ServiceCredentials : IServiceCredentials
	{
		public ServiceCredentials()
		{
			ServiceConfigured = true;
			IntegrationMode = IntegrationMode.Standalone;
			Credentials = new Credentials { FwCredentials = new FwCredentials { Ready = true } };
		}

		public bool ServiceConfigured { get; set; }
		public IntegrationMode IntegrationMode { get; set; }
		public Credentials Credentials { get; private set; }

		public void ValidateIntegrationMode()
		{
			if (IntegrationMode == IntegrationMode.Undetectable)
			{
				throw new SBAException(MessagesId.NotSBAMSP, Status.InvalidCredentials);
			}
			if (IntegrationMode == IntegrationMode.Unsupported)
			{
				throw new SBAException(MessagesId.NoHwSupport, Status.InvalidCredentials);
			}
		}
	}

	///<summary>Prints and records what it is asked</summary>
	public class PowerManagement : IPowerManagement
	{
		private readonly TextWriter _output;
		public readonly List<string> Requests = new List<string>();

		public PowerManagement(TextWriter output)
		{
			_output = output;
		}

		public void SetSystemRequiredMode(Guid applicationId, bool required)
		{
			Record("system required " + (required ? "on" : "off"));
		}

		public void Suspend(ulong secondsToSleep, bool force)
		{
			Record("suspend in " + secondsToSleep + " s");
		}

		public void ForceRevertPowerSchemeSettings()
		{
			Record("power scheme reverted");
		}

		private void Record(string request)
		{
			lock (Requests)
			{
				Requests.Add(request);
			}
			_output.WriteLine("power: " + request);
		}
	}

	///<summary>The service data, in ServiceData.xml in the SBA data folder</summary>
	public class ServiceData : IServiceData
	{
		public ServiceData()
		{
			HealthCenterData = new HealthCenterData();
			IsvHealthCenterData = new IsvHealthCenterData();
		}

		public HealthCenterData HealthCenterData { get; set; }
		public IsvHealthCenterData IsvHealthCenterData { get; set; }

		public static string FileName
		{
			get { return Path.Combine(GlobalApplicationInfo.DataFolder, "ServiceData.xml"); }
		}

		public static ServiceData Load()
		{
			return File.Exists(FileName) ? StringSerializer.DeserializeObject<ServiceData>(File.ReadAllText(FileName)) : new ServiceData();
		}

		public void Save()
		{
			lock (this)
			{
				Directory.CreateDirectory(GlobalApplicationInfo.DataFolder);
				File.WriteAllText(FileName, StringSerializer.SerializeObject(this));
			}
		}
	}
}
