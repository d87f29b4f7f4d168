/*
 * Declares the contracts that tie applications to their host: what an application exposes (name,
 * id, severity, power events, ignoring and repairing messages) and what PC Health Center offers
 * (task scheduling, configure and unconfigure, time change, export and import, ISV registration).
 * It also declares the services they use for messages, power, credentials and saved data. Apart
 * from WmiProviderBase, which only forces subclasses to supply Name, and Credentials, which holds
 * one settable FwCredentials value, nothing here carries code. All behaviour therefore lives in
 * the implementing classes.
 */
namespace Intel.SBA.ServiceManager.Common.Contracts
{
	using System;
	using System.ServiceProcess;
	using Intel.SBA.Common;

	///<summary>An application that the service manager runs and whose severity it shows</summary>
	public interface IApplication : ISeverityLevel
	{
		string Name { get; }
		Guid ApplicationId { get; }
		/// <summary>
		/// The status is nullable, so an implementation has to accept a call that carries no power
		/// status.
		/// </summary>
		bool OnPowerEvent(PowerBroadcastStatus? powerStatus);
	}

	/// <summary>
	/// IApplication extends this interface, so every application also has to provide SeverityLevel,
	/// IgnoreMessage and Repair.
	/// </summary>
	public interface ISeverityLevel
	{
		SeverityLevel SeverityLevel { get; }
		/// <summary>
		/// Ids and severities arrive here as strings and ints rather than Guid, MessagesId and
		/// SeverityLevel, so a caller holding those types converts them first.
		/// </summary>
		void IgnoreMessage(string applicationId, string applicationName, int applicationSeverityLevel, int eventId, int eventSeverityLevel, string eventTitle, string message, string eventSubId, bool ignore);
		void Repair(MessagesId eventid, string eventSubId);
	}

	public interface IWmiProvider
	{
		string Name { get; }
	}
}

namespace Intel.SBA.ServiceManager.Common
{
	using Intel.SBA.ServiceManager.Common.Contracts;

	/// <summary>
	/// The base declares nothing beyond the abstract Name, so a subclass compiles only once it
	/// supplies Name.
	/// </summary>
	public abstract class WmiProviderBase : IWmiProvider
	{
		public abstract string Name { get; }
	}
}

namespace Intel.SBA.Common.Contracts
{
	using System;
	using System.Collections.Generic;
	using System.Security;
	using Intel.SBA.Common;
	using Intel.SBA.ConfigurationData;
	using Intel.SBA.PCHealthCenter.Common;

	public interface IHealthCenter
	{
		TaskStatus ConfigurationStatus { get; }
		void HealthCenterStart();
		void HealthCenterStop();
		bool IsTaskEnabled(TaskData taskData);
		void RepairHealthCenterSettings();
		void ScheduelTask(TaskData taskData);
		List<HealthCenterTaskBase> EnumerateTasks();
	}

	public interface IUnconfigure
	{
		void Configure();
		void Unconfigure();
		void Recover();
	}

	public interface IOnTimeChange
	{
		void OnTimeChange(object sender, EventArgs e);
	}

	public interface IExporterImporter
	{
		Guid ApplicationId { get; }
		ExpImpAppStatus StatusDetails { get; }
		object ExportData();
		string ImportData(object data, SecureString key, string[] currentData);
		string CanImportData(object data);
		ExpImpProfileStatus CheckData(object data);
	}

	///<summary>The SBA message centre: messages are known by application id, event id and event sub id</summary>
	public interface IMessages
	{
		void AddMessage(Guid applicationId, string applicationName, MessagesId eventId, MessagesId descriptionId, SeverityLevel eventSeverity, SeverityLevel applicationState);
		void AddMessage(Guid applicationId, string applicationName, MessagesId eventId, MessagesId descriptionId, SeverityLevel eventSeverity, SeverityLevel applicationState, string eventSubId);
		/// <summary>
		/// This is the only AddMessage overload that takes an AlertDestination, and unlike the
		/// other two it takes no descriptionId.
		/// </summary>
		void AddMessage(AlertDestination destination, Guid applicationId, string applicationName, MessagesId eventId, SeverityLevel eventSeverity, SeverityLevel applicationState, string eventSubId);
		/// <summary>
		/// Because args is a params array, a caller may pass no extra values after eventSubId.
		/// </summary>
		void AddMessageWithSubEvent(Guid applicationId, string applicationName, MessagesId eventId, MessagesId descriptionId, SeverityLevel eventSeverity, SeverityLevel applicationState, string eventSubId, params object[] args);
		void AddMessageWithSubEvent(AlertDestination destination, Guid applicationId, string applicationName, MessagesId eventId, MessagesId descriptionId, SeverityLevel eventSeverity, SeverityLevel applicationState, string eventSubId, params object[] args);
		void AddMessageWithRepairOption(Guid applicationId, string applicationName, MessagesId eventId, MessagesId descriptionId, SeverityLevel eventSeverity, SeverityLevel applicationState, string eventSubId, MessagesId riskId, params object[] args);
		void AddMessageWithNoUiAlert(Guid applicationId, string applicationName, MessagesId eventId, SeverityLevel applicationState);
		/// <summary>
		/// DeleteMessage always needs an eventSubId, while ClearAllMessagesOfType comes both with
		/// and without one.
		/// </summary>
		void DeleteMessage(Guid applicationId, MessagesId eventId, string eventSubId);
		void ClearAllMessagesOfType(Guid applicationId, MessagesId id);
		void ClearAllMessagesOfType(Guid applicationId, MessagesId id, string eventSubId);
	}

	public interface IPowerManagement
	{
		void SetSystemRequiredMode(Guid applicationId, bool required);
		/// <summary>
		/// secondsToSleep is unsigned, so a negative sleep time cannot be passed.
		/// </summary>
		void Suspend(ulong secondsToSleep, bool force);
		void ForceRevertPowerSchemeSettings();
	}
}

namespace Intel.SBA.Common.Configuration
{
	using Intel.SBA.Common;

	public interface IServiceCredentials
	{
		bool ServiceConfigured { get; }
		IntegrationMode IntegrationMode { get; }
		Credentials Credentials { get; }

		/// <summary>Throws SBAException NotSBAMSP when the mode is Undetectable, NoHwSupport when Unsupported</summary>
		void ValidateIntegrationMode();
	}

	public class Credentials
	{
		/// <summary>
		/// This is null until a caller assigns it, because nothing here sets a default.
		/// </summary>
		public IntelSba.FwCredentials FwCredentials { get; set; }
	}

	public interface IServiceData
	{
		/// <summary>Persists the service data, HealthCenterData and IsvHealthCenterData among it</summary>
		void Save();
	}
}

namespace Intel.SBA.IsvSdk.Common
{
	using System;

	public interface IIsvApplication
	{
		void RegisterIsvApplication(Guid guid);
		/// <summary>
		/// Unregister and update take the application id as a string, whereas register takes a
		/// Guid, so a caller holding a Guid converts it for these two.
		/// </summary>
		void UnregisterIsvApplication(string appGuid);
		void UpdateIsvRegistration(string appGuid);
	}
}
