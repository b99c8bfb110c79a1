/*
 * Creates, stores and checks a token kept as the Association value under a LocalMachine registry
 * key. A token is valid when, after normalizing, it has 30 characters and its last five equal
 * GenericMethods.GetRandomOutputFrom applied to the first 25 with 5. RegisterSystemToken builds a
 * token through getNewSystemToken and writes it. The other public methods read it back and return
 * false or "N/A" when reading fails.
 */
using System;
using System.Linq;
using System.Text;
using BellaVia.Common;
using Microsoft.Win32;

namespace RalnotoService
{
    /// <summary>
    /// Provides static methods for manipulating and checking system registration and association
    /// </summary>
    public static class SystemToken
    {
        /// <summary>
        /// Returns whether there is a valid system token in the registry
        /// </summary>
        /// <returns></returns>
        public static bool HasValidSystemToken()
        {
            try
            {
                // The key is opened read-only. A missing key or value gives false, and any
                // exception, such as denied access, also gives false.
                RegistryKey myKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\QuaveVo\\Ralnoto", false);
                if (myKey == null || !myKey.GetValueNames().Contains("Association"))
                    return false;
                else
                    return IsValidSystemToken(myKey.GetValue("Association").ToString());
            }
            catch
            { return false; }
        }

        /// <summary>
        /// Returns System Token in string format from registry
        /// </summary>
        /// <returns></returns>
        public static String GetCurrentSystemToken()
        {
            try
            {
                // Returns the stored value without checking it, so an invalid token is returned as
                // it is.
                RegistryKey myKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\QuaveVo\\Ralnoto", false);
                if (myKey == null || !myKey.GetValueNames().Contains("Association"))
                    return "N/A";
                else
                    return myKey.GetValue("Association").ToString();
            }
            catch
            { return "N/A"; }
        }

        private static String getNewSystemToken()
        {
            StringBuilder licDescendent = new StringBuilder();
            // These placeholders are used if reading the names throws, so a token can still be
            // built.
            string windowsUserName = "00000";
            string windowsMachineName = "00000";
            try
            {
                windowsMachineName = System.Environment.MachineName.ToUpper();
                windowsUserName = System.Environment.UserDomainName.ToUpper();
            }
            catch { }
            licDescendent.Append(GenericMethods.GetRandomOutputFrom(windowsUserName, 5));
            licDescendent.Append(GenericMethods.GetRandomOutputFrom(windowsMachineName, 5));
            licDescendent.Append(GenericMethods.GetUniversalDateTimeStamp(DateTime.Now));
            // The last five characters are derived from the first part, which is the same split
            // that IsValidSystemToken checks. An empty string is returned when the result fails
            // that check.
            string licDescendentPlusRandom = licDescendent.ToString() + GenericMethods.GetRandomOutputFrom(licDescendent.ToString(), 5);
            if (IsValidSystemToken(licDescendentPlusRandom))
                return licDescendentPlusRandom;
            else 
                return "";
        }

        /// <summary>
        /// Returns whether the specified token is a valid Ralnoto System Token
        /// </summary>
        /// <param name="systemToken"></param>
        /// <returns></returns>
        public static bool IsValidSystemToken(String systemToken)
        {
            if (systemToken != null)
            {
                // Normalizing lets grouped input pass: a 35-character token with five hyphens
                // shrinks to 30 characters before the length test.
                systemToken = systemToken.ToUpper();
                systemToken = systemToken.Trim();
                systemToken = systemToken.Replace("-", "");
                systemToken = systemToken.Replace("_", "");
            }
            else return false;
            if (systemToken.Length == 30)
            {
                string licDescendent = systemToken.Substring(0, 25);
                string licRandomAscendent = systemToken.Substring(25);
                // Equals makes an ordinal, case-sensitive comparison against the uppercased input.
                return GenericMethods.GetRandomOutputFrom(licDescendent, 5).Equals(licRandomAscendent);
            }
            else return false;
        }

        /// <summary>
        /// Registers a new system token in the registry
        /// </summary>
        /// <returns>Returns true if accepted, false if not.</returns>
        public static bool RegisterSystemToken()
        {
            try
            {
                // Needs write access to the LocalMachine hive, and failing that, the exception is
                // caught and false is returned. CreateSubKey leaves an existing key in place.
                RegistryKey regRalnoto = Registry.LocalMachine.OpenSubKey("SOFTWARE", true);
                regRalnoto.CreateSubKey("QuaveVo\\Ralnoto");
                regRalnoto.Flush();
                regRalnoto.Close();
                RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\QuaveVo\\Ralnoto", true);
                // Stores whatever getNewSystemToken returns, including an empty string, and still
                // returns true. True means only that the write succeeded.
                key.SetValue("Association", getNewSystemToken());
                key.Flush();
                key.Close();
                return true;
            }
            catch { }
            return false;
        }
    }
}
