/*
 * Gives a client process typed access to the Ralnoto service over a local named pipe by forwarding
 * each call to a WCF channel. Every member follows one pattern: call the channel, and on any
 * exception log it, rebuild the channel through initializeChannel and return a default. Callers
 * therefore never see the exception. A setter or command that fails is not retried, and the next
 * call goes through the rebuilt channel.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Net;
using BellaVia.DomainAccess;
using BellaVia.Common;

namespace BellaVia.IPC
{
	public class IPCClientController
	{
		/// <summary>
		/// Stays null if channel creation fails. The next call then throws a
		/// NullReferenceException, and its catch handles that by trying initializeChannel again.
		/// </summary>
		private IIPCServiceContract RalnotoServiceChannel;

		/// <summary>
		/// The constructor never throws; a failed setup is only logged.
		/// </summary>
		public IPCClientController()
		{
			initializeChannel();
		}

		private void initializeChannel()
		{
			try
			{
				Logger.Log(LogLevel.TRACE, this, "Start", "Starting IPC Connection.");

				// A channel that failed is given up before its replacement is made.
				if (RalnotoServiceChannel != null)
					((ICommunicationObject)RalnotoServiceChannel).Abort();

				// Security mode and address must match IPCServerController, which hosts the
				// service on the same pipe address with transport security.
				var binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.Transport);
				var endpoint = new EndpointAddress(IPCServerController.PIPE_ADDRESS);

				// No call is made here, so a service that is not running shows up as an exception
				// in the first member that uses the channel, not in this method.
				RalnotoServiceChannel = ChannelFactory<IIPCServiceContract>.CreateChannel(binding, endpoint);

				Logger.Log(LogLevel.TRACE, this, "Start", "Ready to communicate with Ralnoto Service.");
			}
			catch (Exception e)
			{
				Logger.Log(LogLevel.ERROR, this, "Start", "Could not initialize channel to Ralnoto Service. Error: " + e.ToString());
			}
		}

		public OperationalState GetOperationalState()
		{
			try
			{
				// Each proxy call below blocks until the service replies or the call fails.
				return RalnotoServiceChannel.GetOperationalState();
			}
			catch (Exception e)
			{
				Logger.Log(LogLevel.ERROR, this, "GetOperationalState", "Method could not be executed. Service may not be active. Error: " + e.ToString());
				initializeChannel();
				// An unreachable service reads as disabled.
				return OperationalState.Disabled;
			}
		}

		public bool IsInitialized()
		{
			try
			{
				return RalnotoServiceChannel.IsInitialized();
			}
			catch (Exception e)
			{
				Logger.Log(LogLevel.ERROR, this, "IsInitialized", "Method could not be executed. Service may not be active. Error: " + e.ToString());
				initializeChannel();
				return false;
			}
		}

		public bool FirstRunAccepted
		{
			get
			{
				try
				{
					// False on failure, so an unreachable service reads as first run not yet
					// accepted.
					return RalnotoServiceChannel.GetFirstRunAccepted();
				}
				catch (Exception e)
				{
					Logger.Log(LogLevel.ERROR, this, "FirstRunAccepted", "Get method could not be executed. Service may not be active. Error: " + e.ToString());
					initializeChannel();
					return false;
				}
			}
			set
			{
				try
				{
					// If this throws, the value is dropped; the caller is not told and must set it
					// again.
					RalnotoServiceChannel.SetFirstRunAccepted(value);
				}
				catch (Exception e)
				{
					Logger.Log(LogLevel.ERROR, this, "FirstRunAccepted", "Set method could not be executed. Service may not be active. Error: " + e.ToString());
					initializeChannel();
				}
			}
		}

		public bool ProtectionEnabled
		{
			get
			{
				try
				{
					return RalnotoServiceChannel.GetProtectionEnabled();
				}
				catch (Exception e)
				{
					Logger.Log(LogLevel.ERROR, this, "ProtectionEnabled", "Get method could not be executed. Service may not be active. Error: " + e.ToString());
					initializeChannel();
					return false;
				}
			}
			set
			{
				try
				{
					RalnotoServiceChannel.SetProtectionEnabled(value);
				}
				catch (Exception e)
				{
					Logger.Log(LogLevel.ERROR, this, "ProtectionEnabled", "Set method could not be executed. Service may not be active. Error: " + e.ToString());
					initializeChannel();
				}
			}
		}

		public DateTime GetNextCheckUpdates()
		{
			try
			{
				return RalnotoServiceChannel.GetNextCheckUpdates();
			}
			catch (Exception e)
			{
				Logger.Log(LogLevel.ERROR, this, "GetNextCheckUpdates", "Get method could not be executed. Service may not be active. Error: " + e.ToString());
				initializeChannel();
				// Falls back to the current local time, which a caller cannot tell apart from a
				// real schedule.
				return DateTime.Now;
			}
		}

		public List<AccessListInfo> GetAccessListSettings()
		{
			try
			{
				return RalnotoServiceChannel.GetAccessListSettings();
			}
			catch (Exception e)
			{
				Logger.Log(LogLevel.ERROR, this, "GetAccessListSettings", "Get method could not be executed. Service may not be active. Error: " + e.ToString());
				initializeChannel();
				// Returns an empty list, not null, so callers can enumerate the result without a
				// check.
				return new List<AccessListInfo>();
			}
		}

		public void SetAccessListSettings(List<AccessListInfo> newListSettings)
		{
			try
			{
				// The whole list is sent in one call, and on failure the change is lost.
				RalnotoServiceChannel.SetAccessListSettings(newListSettings);
			}
			catch (Exception e)
			{
				Logger.Log(LogLevel.ERROR, this, "SetAccessListSettings", "Set method could not be executed. Service may not be active. Error: " + e.ToString());
				initializeChannel();
			}
		}

		public List<IPAddress> DefaultUpstreamServers
		{
			get
			{
				try
				{
					return RalnotoServiceChannel.GetDefaultUpstreamServers();
				}
				catch (Exception e)
				{
					Logger.Log(LogLevel.ERROR, this, "DefaultUpstreamServers", "Get method could not be executed. Service may not be active. Error: " + e.ToString());
					initializeChannel();
					// An empty list on failure, so a caller cannot tell an unreachable service
					// from one with no configured servers.
					return new List<IPAddress>();
				}
			}
			set
			{
				try
				{
					RalnotoServiceChannel.SetDefaultUpstreamServers(value);
				}
				catch (Exception e)
				{
					Logger.Log(LogLevel.ERROR, this, "DefaultUpstreamServers", "Set method could not be executed. Service may not be active. Error: " + e.ToString());
					initializeChannel();
				}
			}
		}

		public bool UseDefaultUpstreamServersOnly
		{
			get
			{
				try
				{
					return RalnotoServiceChannel.GetUseDefaultUpstreamServersOnly();
				}
				catch (Exception e)
				{
					Logger.Log(LogLevel.ERROR, this, "UseDefaultUpstreamServersOnly", "Get method could not be executed. Service may not be active. Error: " + e.ToString());
					initializeChannel();
					// False on failure, the same as a real false from the service.
					return false;
				}
			}
			set
			{
				try
				{
					RalnotoServiceChannel.SetUseDefaultUpstreamServersOnly(value);
				}
				catch (Exception e)
				{
					Logger.Log(LogLevel.ERROR, this, "UseDefaultUpstreamServersOnly", "Set method could not be executed. Service may not be active. Error: " + e.ToString());
					initializeChannel();
				}
			}
		}

		public bool AutoUpdate
		{
			get
			{
				try
				{
					return RalnotoServiceChannel.GetAutoUpdate();
				}
				catch (Exception e)
				{
					Logger.Log(LogLevel.ERROR, this, "AutoUpdate", "Get method could not be executed. Service may not be active. Error: " + e.ToString());
					initializeChannel();
					// Unlike the other boolean getters, this one reports true on failure.
					return true;
				}
			}
			set
			{
				try
				{
					RalnotoServiceChannel.SetAutoUpdate(value);
				}
				catch (Exception e)
				{
					Logger.Log(LogLevel.ERROR, this, "AutoUpdate", "Set method could not be executed. Service may not be active. Error: " + e.ToString());
					initializeChannel();
				}
			}
		}

		public Int32 MaxCacheSize
		{
			get
			{
				try
				{
					return RalnotoServiceChannel.GetMaxCacheSize();
				}
				catch (Exception e)
				{
					Logger.Log(LogLevel.ERROR, this, "MaxCacheSize", "Get method could not be executed. Service may not be active. Error: " + e.ToString());
					initializeChannel();
					// 500 is returned as the fallback cache size when the service is unreachable.
					return 500;
				}
			}
			set
			{
				try
				{
					RalnotoServiceChannel.SetMaxCacheSize(value);
				}
				catch (Exception e)
				{
					Logger.Log(LogLevel.ERROR, this, "MaxCacheSize", "Set method could not be executed. Service may not be active. Error: " + e.ToString());
					initializeChannel();
				}
			}
		}

		public void ReloadMyAccessList()
		{
			try
			{
				// Only asks the service to reload. Nothing is returned, so a failed reload shows
				// only in the log.
				RalnotoServiceChannel.ReloadMyAccessList();
			}
			catch (Exception e)
			{
				Logger.Log(LogLevel.ERROR, this, "ReloadMyAccessList", "Method could not be executed. Service may not be active. Error: " + e.ToString());
				initializeChannel();
			}
		}

		public bool IsUpdateAvailable()
		{
			try
			{
				// False on failure, so an unreachable service reads as having no update.
				return RalnotoServiceChannel.IsUpdateAvailable();
			}
			catch (Exception e)
			{
				Logger.Log(LogLevel.ERROR, this, "IsUpdateAvailable", "Method could not be executed. Service may not be active. Error: " + e.ToString());
				initializeChannel();
				return false;
			}
		}

		public void ReloadSettings()
		{
			try
			{
				RalnotoServiceChannel.ReloadSettings();
			}
			catch (Exception e)
			{
				Logger.Log(LogLevel.ERROR, this, "ReloadSettings", "Method could not be executed. Service may not be active. Error: " + e.ToString());
				initializeChannel();
			}
		}

		public void ReloadAccessLists()
		{
			try
			{
				RalnotoServiceChannel.ReloadAccessLists();
			}
			catch (Exception e)
			{
				Logger.Log(LogLevel.ERROR, this, "ReloadAccessLists", "Method could not be executed. Service may not be active. Error: " + e.ToString());
				initializeChannel();
			}
		}

		public void SaveSettings()
		{
			try
			{
				// Separate from the setters: each setter above sends its value at once, and this
				// call is its own round trip.
				RalnotoServiceChannel.SaveSettings();
			}
			catch (Exception e)
			{
				Logger.Log(LogLevel.ERROR, this, "SaveSettings", "Method could not be executed. Service may not be active. Error: " + e.ToString());
				initializeChannel();
			}
		}

		public void ResetStats()
		{
			try
			{
				RalnotoServiceChannel.ResetStats();
			}
			catch (Exception e)
			{
				Logger.Log(LogLevel.ERROR, this, "ResetStats", "Method could not be executed. Service may not be active. Error: " + e.ToString());
				initializeChannel();
			}
		}

		public List<LookupResult> GetLookupResults()
		{
			// Results are copied into a local list, so on failure the caller still receives an
			// empty list rather than null. A null from the service makes AddRange throw, and the
			// catch turns that into the same empty list.
			var tempLookupResults = new List<LookupResult>();
			try
			{
				tempLookupResults.AddRange(RalnotoServiceChannel.GetLookupResults());
			}
			catch (Exception e)
			{
				Logger.Log(LogLevel.ERROR, this, "GetLookupResults", "Method could not be executed. Service may not be active. Error: " + e.ToString());
				initializeChannel();
			}
			return tempLookupResults;
		}

		public DateTime GetLastStatsResetDate()
		{
			try
			{
				return RalnotoServiceChannel.GetLastStatsResetDate();
			}
			catch (Exception e)
			{
				Logger.Log(LogLevel.ERROR, this, "GetLastStatsResetDate", "Method could not be executed. Service may not be active. Error: " + e.ToString());
				initializeChannel();
			}
			// The return after the catch is reached only on failure; MinValue marks the date as
			// unknown.
			return DateTime.MinValue;
		}

		public TimeSpan GetSavedTime()
		{
			try
			{
				return RalnotoServiceChannel.GetSavedTime();
			}
			catch (Exception e)
			{
				Logger.Log(LogLevel.ERROR, this, "GetSavedTime", "Method could not be executed. Service may not be active. Error: " + e.ToString());
				initializeChannel();
			}
			// TimeSpan.MinValue is negative, so callers that format it get a negative duration.
			return TimeSpan.MinValue;
		}

		public DateTime GetLastUpdateCheck()
		{
			try
			{
				return RalnotoServiceChannel.GetLastUpdateCheck();
			}
			catch (Exception e)
			{
				Logger.Log(LogLevel.ERROR, this, "GetLastUpdateCheck", "Method could not be executed. Service may not be active. Error: " + e.ToString());
				initializeChannel();
			}
			return DateTime.MinValue;
		}

		public Int64 GetBlockedRequestsTotal()
		{
			try
			{
				return RalnotoServiceChannel.GetTotalBlockedRequests();
			}
			catch (Exception e)
			{
				Logger.Log(LogLevel.ERROR, this, "GetBlockedRequestsTotal", "Method could not be executed. Service may not be active. Error: " + e.ToString());
				initializeChannel();
			}
			// Zero on failure cannot be told apart from a real count of zero.
			return 0;
		}

		public Int64 GetProcessedRequestsTotal()
		{
			try
			{
				// Maps to GetTotalReceivedRequests on the service, so "processed" here means
				// requests the service received.
				return RalnotoServiceChannel.GetTotalReceivedRequests();
			}
			catch (Exception e)
			{
				Logger.Log(LogLevel.ERROR, this, "GetProcessedRequestsTotal", "Method could not be executed. Service may not be active. Error: " + e.ToString());
				initializeChannel();
			}
			return 0;
		}

		public void UpdateLists(bool forceLicenseExpirationUpdate)
		{
			try
			{
				// forceLicenseExpirationUpdate is passed through unchanged, and the service
				// decides what it triggers.
				RalnotoServiceChannel.UpdateLists(forceLicenseExpirationUpdate);
			}
			catch (Exception e)
			{
				Logger.Log(LogLevel.ERROR, this, "UpdateLists", "Method could not be executed. Service may not be active. Error: " + e.ToString());
				initializeChannel();
			}
		}

		public List<IPAddress> GetCurrentDnsServers()
		{
			try
			{
				return RalnotoServiceChannel.GetCurrentDnsServers();
			}
			catch (Exception e)
			{
				Logger.Log(LogLevel.ERROR, this, "GetCurrentDnsServers", "Get method could not be executed. Service may not be active. Error: " + e.ToString());
				initializeChannel();
				// An empty list on failure.
				return new List<IPAddress>();
			}
		}

		public DynamicBlockerSensitivityThreshold DynamicBlockerSensitivity
		{
			get
			{
				try
				{
					return RalnotoServiceChannel.GetDynamicBlockerSensitivity();
				}
				catch (Exception e)
				{
					Logger.Log(LogLevel.ERROR, this, "DynamicBlockerSensitivity", "Get method could not be executed. Service may not be active. Error: " + e.ToString());
					initializeChannel();
					// Reports Disabled when the service cannot be reached.
					return DynamicBlockerSensitivityThreshold.Disabled;
				}
			}
			set
			{
				try
				{
					RalnotoServiceChannel.SetDynamicBlockerSensitivity(value);
				}
				catch (Exception e)
				{
					Logger.Log(LogLevel.ERROR, this, "DynamicBlockerSensitivity", "Set method could not be executed. Service may not be active. Error: " + e.ToString());
					initializeChannel();
				}
			}
		}
	}
}
