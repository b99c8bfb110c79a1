using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Newtonsoft.Json;

namespace BellaVia.Common {
	/// <summary>
	/// This class defines methods for validating subsciption caps on the device running Ralnoto
	/// </summary>
	public static class SubscriptionControl {	
		#region Hardware identification
		/// <summary>
		/// A MAC address whose second hex digit is 2, 6, a or e is locally administered, so it is
		/// not used to identify hardware.
		/// </summary>
		private static readonly List<String> locallyAdministeredAddressRanges = new List<string> { "2", "6", "a", "e" };
		private static string getNetworkId () {
			// Find which network interface approved...
			string networkId = BoundNetworkId;
			// Keeps the stored adapter while it still exists, so the token does not change when
			// adapters appear or reorder.
			bool foundNetworkInterface = NetworkInterface.GetAllNetworkInterfaces ().Any (i => i.GetPhysicalAddress () != null && i.GetPhysicalAddress ().ToString ().Length > 2 && i.GetPhysicalAddress ().ToString ().ToLowerInvariant ().Equals (networkId));
			if (String.IsNullOrEmpty (networkId) || !foundNetworkInterface) {
				// Find a good Ethernet adapter to bind to first
				List<NetworkInterface> nics = NetworkInterface.GetAllNetworkInterfaces ()
					.Where (i => i.NetworkInterfaceType == NetworkInterfaceType.Ethernet && i.GetPhysicalAddress () != null && i.GetPhysicalAddress ().ToString ().Length > 2 && !locallyAdministeredAddressRanges.Contains (i.GetPhysicalAddress ().ToString ().ToLowerInvariant ().Substring (1, 1))).OrderBy (j => j.GetPhysicalAddress ().ToString () ).ToList ();

				// If no Ethernet adapters, find one with any other connection
				if (nics.Count == 0) {
					nics.AddRange (NetworkInterface.GetAllNetworkInterfaces ()
						.Where (i => i.NetworkInterfaceType != NetworkInterfaceType.Loopback && i.NetworkInterfaceType != NetworkInterfaceType.Tunnel && i.GetPhysicalAddress () != null && i.GetPhysicalAddress ().ToString ().Length > 2 && !locallyAdministeredAddressRanges.Contains (i.GetPhysicalAddress ().ToString ().ToLowerInvariant ().Substring (1, 1)) ).OrderBy (j => j.GetPhysicalAddress ().ToString () ).ToList ());
				}
				// Bind to the first approved physical network adapter
				if (nics.Count > 0) {
					networkId = nics[0].GetPhysicalAddress ().ToString ().ToLowerInvariant ();
					BoundNetworkId = networkId;
				}
			}
			// Empty when no suitable adapter exists and none was bound before.
			return networkId;
		}

		/// <summary>
		/// getComputerName
		/// </summary>
		private static string getHostString () {
			// The "_" prefix is always present. For example machine "PC1" gives "_pc1".
			string hostString = "_";
			if (!String.IsNullOrEmpty (Environment.MachineName)) {
				hostString += Environment.MachineName;
			}

			return hostString.ToLowerInvariant ();
		}

		public static string SystemToken {
			get {
				// build device token
				List<string> matchingEntities = new List<string> ();
				
				if (!String.IsNullOrEmpty (getNetworkId ())) {
					matchingEntities.Add (getNetworkId ());
				} else {
					// Used only when there is no network id. It is persisted, so the token stays
					// stable.
					matchingEntities.Add (AdditionalDeviceEntropy);
				}
				matchingEntities.Add (getHostString ());

				Logger.Debug (String.Format ("Device tokens found: {0}.", String.Join (",", matchingEntities)));

				if (matchingEntities.Count > 0) {
					// For example "001122aabbcc:_pc1" is hashed. Changing the parts, their order
					// or the separator changes the token and invalidates stored signatures.
					return GenericMethods.GetHash (String.Join (":", matchingEntities));
				} else {
					Logger.Error (String.Format ("Unable to get deviceID. Insufficient devices found."));
					throw new Exception ("Unable to get deviceID. Insufficient devices found.");
				}
			}
		}
		#endregion

		#region Subscription Supervision


		/// <summary>
		/// This class defines the data type used for posting a subscription request to the backend server.
		/// </summary>
		private class SubscriptionRequest {
			public string BuildNumber { get; set; }
			public string SubscriptionKey { get; set; }
			public string SystemToken { get; set; }
		}

		/// <summary>
		/// This class defines the data type used for receiving a subscription response from the backend server.
		/// </summary>
		private class SubscriptionResponse {
			public long ExpirationOffset { get; set; }
			public string SubscriptionType { get; set; }
			public string ListUpdateBaseURL { get; set; }
			public string SubscriptionSignature { get; set; }
			public string ErrorMessage { get; set; }
		}

		/// <summary>
		/// Returns whether the stored data carries a valid signature after the attempt, whether or
		/// not the server call worked. Any exception returns false.
		/// </summary>
		public static bool UpdateSubscriptionStatus (string subscriptionKey = null) {
			try {
				string systemToken = SystemToken;

				if (String.IsNullOrEmpty (subscriptionKey)) {
					subscriptionKey = SubscriptionKey;
				}

				SubscriptionRequest request = new SubscriptionRequest {
					BuildNumber = GenericMethods.BuildNumber.ToString (),
					SubscriptionKey = subscriptionKey,
					SystemToken = systemToken
				};

				// Sleep to make it seem it takes a while to get response...
				Thread.Sleep (500);

				using (HttpClient client = new HttpClient ()) {
					string jsonContent = JsonConvert.SerializeObject (request);
					HttpResponseMessage response = client.PostAsync ("https://subscriptions.example/backend/subscription/activation", new StringContent (jsonContent, Encoding.UTF8, "application/json")).Result;
					if (response.IsSuccessStatusCode) {

						SubscriptionResponse subscriptionResponse = JsonConvert.DeserializeObject<SubscriptionResponse> (response.Content.ReadAsStringAsync ().Result);
						// Only the presence of the signature is checked here; the signature itself
						// is verified by SignedSubscriptionInfoStored.
						if (subscriptionResponse.SubscriptionSignature != null) {
							// Update local config if valid
							SubscriptionExpirationOffset = subscriptionResponse.ExpirationOffset;
							SubscriptionKey = subscriptionKey;
							SubscriptionType = subscriptionResponse.SubscriptionType;
							ListUpdateIndexURL = subscriptionResponse.ListUpdateBaseURL;
							SubscriptionSignature = subscriptionResponse.SubscriptionSignature;
							Logger.Debug (String.Format ("Updated status information of subscription to expiration date {0}.", SubscriptionExpirationDate.ToShortDateString ()));
						} else {
							Logger.Error (String.Format ("Did not update status information of subscription, because signature field was missing in response from server."));
						}
					} else {
						Logger.Error (String.Format ("Unable to update subscription information. Received error or no response from server. Received HTTP status code {0}.", response.StatusCode));
					}
				}
				// Make sure the local signature value changes when we return this method, to force SignedSubscriptionInfoStored to recalculate its signature value
				cachedSignedSubscriptionInfoStored = false;
				// The result reflects whatever is stored, including earlier values when nothing
				// was updated.
				return SignedSubscriptionInfoStored ();
			} catch (Exception ex) {
				Logger.Error ("Unable to update subscription information.", ex);
			}
			return false;
		}

		public static SubscriptionState State {
			get {
				return SignedSubscriptionInfoStored () ? (SubscriptionExpired ? SubscriptionState.Expired : SubscriptionState.Valid) : SubscriptionState.NoSubscriptionAvailable;
			}
		}

		public static DateTime SubscriptionExpirationDate {
			get {
				try {
					// The expiration date is a fixed base plus the offset in seconds. An
					// out-of-range result throws and falls back to MinValue, which always counts
					// as expired.
					DateTime expirationDate = Constants.OFFSET_DATETIME;
					expirationDate = expirationDate.AddSeconds (SubscriptionExpirationOffset);
					return expirationDate;
				} catch {
					// Default to the minimum date if time conversion fails. Will always be expired and invoke activation
				}
				return DateTime.MinValue;
			}
		}

		public static bool SubscriptionExpired {
			get {
				return DateTime.Now > SubscriptionExpirationDate;
			}
		}

		public static bool IsInFreeTier {
			get {
				return SubscriptionType.Equals ("free", StringComparison.InvariantCultureIgnoreCase);
			}
		}

		public static bool MustRevalidateSubscription {
			get {
				if (SignedSubscriptionInfoStored ()) {
					// Millisecond runs from 0 to 999, so this is true for 50 of 1000 values, about
					// 1 check in 20.
					return DateTime.Now.Millisecond % 20 == 10;
				} 
				return true;
			}
		}

		// Cached result of the subscription signature validation
		private static bool cachedSignedSubscriptionInfoStored = false;
		/// <summary>
		/// Synchronized locks on the type, so concurrent callers validate one at a time.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImplAttribute (System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		public static bool SignedSubscriptionInfoStored () {
			// Only Millisecond 400 satisfies this, so a cached true is rechecked about once in
			// 1000 calls.
			if (!cachedSignedSubscriptionInfoStored || DateTime.Now.Millisecond % 900 == 400) {
				try {
					// The fields must be concatenated in the same order as when the signature was
					// made, or validation fails.
					byte[] signedData = Encoding.UTF8.GetBytes (SystemToken + SubscriptionExpirationOffset + SubscriptionKey + SubscriptionType + ListUpdateIndexURL);
					byte[] signatureAsBytes = Convert.FromBase64String (SubscriptionSignature);
					cachedSignedSubscriptionInfoStored = GenericMethods.ValidateSignature (signedData, signatureAsBytes, Constants.SUBSCRIPTION_RSA_PUB_KEY, Constants.SUBSCRIPTION_RSA_EXP);
				} catch (Exception ex) {
					Logger.Error ("Unable to validate subscription signature.", ex);
					cachedSignedSubscriptionInfoStored = false;
				}
			}
			return cachedSignedSubscriptionInfoStored;
		}
		#endregion

		#region Registry value manager
		public static string SubscriptionKey {
			get {
				string isKey = getStoredString ("SK");
				if (!String.IsNullOrEmpty (isKey)) {
					return isKey;
				} else {
					// Falls back to "free" when no key is stored.
					return "free";
				}
			}
			private set {
				putValue ("SK", value.ToString ());
				Logger.Info ("Stored subscription key successfully.");
			}
		}

		public static Int64 SubscriptionExpirationOffset {
			get {
				return getStoredLong ("SE");
			}
			// The value is written under HKLM, so storing it needs write access there. Registry
			// errors reach the caller.
			private set {
				putValue ("SE", value.ToString ());
				Logger.Debug ("Stored subscription expiration date successfully.");
			}
		}

		public static string SubscriptionType {
			get {
				return getStoredString ("Type");
			}
			private set {
				putValue ("Type", value);
				Logger.Debug ("Stored subscription type successfully.");
			}
		}

		public static string SubscriptionSignature {
			get {
				return getStoredString ("SS");
			}
			private set {
				putValue ("SS", value);
				Logger.Debug ("Stored subscription signature successfully.");
			}
		}

		public static string ListUpdateIndexURL {
			get {
				string storedListUpdateIndexURL = getStoredString ("LUIU");
				if (!String.IsNullOrEmpty (storedListUpdateIndexURL)) {
					return storedListUpdateIndexURL;
				} else {
					return "";
				}
			}
			private set {
				putValue ("LUIU", value);
				Logger.Debug ("Stored filter lists index URL successfully.");
			}
		}

		private static string BoundNetworkId {
			get {
				string storedNetworkInterfaceCode = getStoredString ("NIC");
				if (!String.IsNullOrEmpty (storedNetworkInterfaceCode)) {
					return storedNetworkInterfaceCode;
				} else {
					return "";
				}
			}
			set {
				putValue ("NIC", value);
			}
		}

		public static string AdditionalDeviceEntropy {
			get {
				string additionalEntropy = getStoredString ("ADE");
				if (String.IsNullOrEmpty (additionalEntropy)) {
					// Generated once, then read from the registry on later calls.
					additionalEntropy = GenericMethods.RandomString (25).ToLowerInvariant ();
					putValue ("ADE", additionalEntropy);
				}
				return additionalEntropy.ToLowerInvariant ();
			}
		}

		/// <summary>
		/// Retrieves string from Windows' registry. If registry value not found or readable, an empty string is returned.
		/// </summary>
		/// <param name="keyName">the name of the value node in the registry key</param>
		/// <returns>the value found or an empty string</returns>
		private static string getStoredString (string keyName) {
			// Open registry key for path
			Microsoft.Win32.RegistryKey uKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey ("SOFTWARE\\QuaveVo\\Ralnoto", false);
			// Check that the registry key contains the value
			if (uKey != null && uKey.GetValueNames ().Contains (keyName)) {

				// Retrieve vale and return to caller
				return uKey.GetValue (keyName).ToString ();
			} else {
				// If no values were found, return an empty string
				return "";
			}
		}

		/// <summary>
		/// Retrieves an Integer64 from Windows' registry. If registry value not found or readable, 0 is returned.
		/// </summary>
		/// <param name="keyName">the name of the value node in the registry key</param>
		/// <returns>the value found or 0</returns>
		private static Int64 getStoredLong (string keyName) {
			// A missing or unparsable value gives 0, which makes the expiration date equal the
			// base date.
			Int64 parsedLong;
			if (Int64.TryParse (getStoredString (keyName), out parsedLong)) {
				return parsedLong;
			} else {
				// Return 0 if string cannot be parsed to long
				return 0;
			}
		}

		private static void putValue (string keyName, string value) {
			// A null value is ignored and nothing is written.
			if (value != null) {
				// Open the SOFTWARE registry key
				Microsoft.Win32.RegistryKey uKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey ("SOFTWARE", true);
				// Create the product key if it does not already exist
				uKey.CreateSubKey ("QuaveVo\\Ralnoto");
				// Flush the changes to the registry
				uKey.Flush ();
				// Close the key. It is only up to us to use it, not to exist
				uKey.Close ();

				// Now that the product key exists, open it for value manipulation
				uKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey ("SOFTWARE\\QuaveVo\\Ralnoto", true);

				// Set the value and flush again
				uKey.SetValue (keyName, value);
				uKey.Flush ();
				// Close the key to release lock on it
				uKey.Close ();
			}
		}
		#endregion
	}
}
