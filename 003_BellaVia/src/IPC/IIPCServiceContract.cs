/*
 * Declares the WCF service contract through which a client program talks to the BellaVia service.
 * It has paired Get/Set calls for settings such as first-run acceptance, protection, access lists,
 * upstream DNS servers, cache size, blocker sensitivity and auto-update. It also has commands such
 * as SaveSettings, ReloadSettings, ReloadAccessLists, UpdateLists and ResetStats, and read-only
 * queries for state, lookup results, update times, saved time and request counters.
 */
using BellaVia.Common;
using BellaVia.DomainAccess;
using System;
using System.Collections.Generic;
using System.Net;
using System.ServiceModel;

namespace BellaVia.IPC
{
    /// <summary>
    /// The Namespace value becomes part of the contract's message and action names, so changing it
    /// breaks clients built against the current value.
    /// </summary>
    [ServiceContract(Namespace = "https://www.vendor.example/ralnoto/v1")]
    public interface IIPCServiceContract
    {
        /// <summary>
        /// No operation sets IsOneWay, so every call, including the void ones, is request-reply and
        /// waits for the service to answer or fault.
        /// </summary>
        [OperationContract]
        bool GetFirstRunAccepted();
        
        [OperationContract]
        void SetFirstRunAccepted(bool val);

        [OperationContract]
        bool GetProtectionEnabled();

        [OperationContract]
        void SetProtectionEnabled(bool val);

        [OperationContract]
        List<AccessListInfo> GetAccessListSettings();

        [OperationContract]
        void SetAccessListSettings(List<AccessListInfo> value);
        
        [OperationContract]
        List<IPAddress> GetDefaultUpstreamServers();

        [OperationContract]
        void SetDefaultUpstreamServers(List<IPAddress> value);

        [OperationContract]
        bool GetUseDefaultUpstreamServersOnly();

        [OperationContract]
        void SetUseDefaultUpstreamServersOnly(bool value);

        [OperationContract]
        int GetMaxCacheSize();

        [OperationContract]
        void SetMaxCacheSize(int value);

        [OperationContract]
        DynamicBlockerSensitivityThreshold GetDynamicBlockerSensitivity();

        [OperationContract]
        void SetDynamicBlockerSensitivity(DynamicBlockerSensitivityThreshold value);

        [OperationContract]
        bool GetAutoUpdate();

        [OperationContract]
        void SetAutoUpdate(bool value);        

        [OperationContract]
        void ReloadMyAccessList();

        [OperationContract]
        bool IsInitialized();

        [OperationContract]
        bool IsUpdateAvailable();

        [OperationContract]
        OperationalState GetOperationalState();

        [OperationContract]
        List<LookupResult> GetLookupResults();

        [OperationContract]
        DateTime GetLastUpdateCheck();

        [OperationContract]
        DateTime GetNextCheckUpdates();

        [OperationContract]
        void SaveSettings();

        [OperationContract]
        void ReloadSettings();

        [OperationContract]
        void ReloadAccessLists();

        [OperationContract]
        void UpdateLists(bool forceLicenseExpirationUpdate);

        [OperationContract]
        void ResetStats();

        [OperationContract]
        DateTime GetLastStatsResetDate();

        [OperationContract]
        TimeSpan GetSavedTime();

        /// <summary>
        /// The counters are long rather than int, so they can go past int's limit of 2,147,483,647
        /// requests without overflowing.
        /// </summary>
        [OperationContract]
        long GetTotalReceivedRequests();

        [OperationContract]
        long GetTotalBlockedRequests();

        [OperationContract]
        List<IPAddress> GetCurrentDnsServers();
    }
}
