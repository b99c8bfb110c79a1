/*
 * Decides whether the product may run by combining three sources: a license key and expiry offset
 * stored as values under one HKLM registry key, a remote server that supplies the expiry offset,
 * and the creation time of a hidden stamp file under the common application data folder, which
 * serves as the install date. IsValidLicenseInstalled reads the key, checks its length, alphabet
 * and check characters through IsValidLicenseKey, and compares the stored offset, counted in
 * seconds from Constants.OFFSET_DATETIME, with the current time. UpdateLicenseExpirationDate
 * refreshes that offset from the server and only acts once RegisterLicenseKey has stored a valid
 * key, since both offset methods first revalidate the installed key. The trial checks need
 * CheckExistenceInstallStampFile to have created the stamp file; otherwise the install date is
 * taken as thirty days ago and no trial days remain. Most methods log and return false, -1 or N/A
 * on failure instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.Win32;

namespace BellaVia.Common
{
    public class LicControl
    {
        /// <summary>
        /// Maps a normalized key to its validation result, so each distinct key is checked once per
        /// process, including keys found invalid.
        /// </summary>
        private static Dictionary<string, bool> licKeyCache = new Dictionary<string, bool>();

        /// <summary>
        /// Returns true only when the LK value exists, passes IsValidLicenseKey, and the stored
        /// expiry has not passed; any registry error counts as not licensed.
        /// </summary>
        public static bool IsValidLicenseInstalled()
        {
            try
            {
                RegistryKey machineKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Example Vendor\\Ralnoto", false);

                if (machineKey != null && machineKey.GetValueNames().Contains("LK"))
                {
                    string regLicenseKey = machineKey.GetValue("LK").ToString();
                    long eodOffsetSeconds = GetLicenseExpirationDateOffset();
                    bool isLicExpired = false;

                    // A non-positive offset, which includes the -1 returned when EO is missing or
                    // unreadable, skips the expiry test, so a valid key with no stored offset is
                    // treated as not expired.
                    if (eodOffsetSeconds > 0)
                    {
                        // Example: with an offset of 86400 the license expires one day after
                        // Constants.OFFSET_DATETIME; the comparison uses local time.
                        isLicExpired = Constants.OFFSET_DATETIME.AddSeconds(eodOffsetSeconds) < DateTime.Now;
                    }

                    return LicControl.IsValidLicenseKey(regLicenseKey) && !isLicExpired;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.ERROR, "LicControl", "IsValidLicenseInstalled", "Failed to validate installed license. Error: " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Asks the license server for the current expiry offset and stores it as EO, only when the
        /// installed key is valid and the server returned a positive number; a reply of 0 or -1
        /// leaves the stored offset unchanged and logs a warning.
        /// </summary>
        public static void UpdateLicenseExpirationDate(string systemToken)
        {
            if (IsValidLicenseKey(GetCurrentInstalledLicenseKey()))
            {
                long expirationDateOffsetLicense = getLicenseExpirationDateOffset(systemToken);
                if (expirationDateOffsetLicense > 0)
                {
                    // Registry failures here, including a missing key that makes machineKey null,
                    // are swallowed without logging.
                    try
                    {
                        RegistryKey machineKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Example Vendor\\Ralnoto", true);
                        machineKey.SetValue("EO", expirationDateOffsetLicense);
                        machineKey.Flush();
                        machineKey.Close();
                        Logger.Log(LogLevel.TRACE, "LicControl", "UpdateLicenseExpirationDate", "Updated expirationDateOffsetLicense to " + expirationDateOffsetLicense);
                    }
                    catch { }
                }
                else
                {
                    Logger.Log(LogLevel.WARN, "LicControl", "UpdateLicenseExpirationDate", "Failed to update license expiration date. expirationDateOffsetLicense=" + expirationDateOffsetLicense);
                }
            }
            else
            {
                Logger.Log(LogLevel.ERROR, "LicControl", "UpdateLicenseExpirationDate", "Failed to update license expiration date. Currently installed license key is not valid.");
            }
        }

        /// <summary>
        /// Reads EO as seconds since Constants.OFFSET_DATETIME; returns -1 when the installed key
        /// is invalid, EO is absent or not a whole number, or the registry read throws, so any
        /// value of 0 or below means no known expiry.
        /// </summary>
        public static long GetLicenseExpirationDateOffset()
        {
            if (IsValidLicenseKey(LicControl.GetCurrentInstalledLicenseKey()))
            {
                try
                {
                    RegistryKey machineKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Example Vendor\\Ralnoto", false);
                    if (machineKey != null && machineKey.GetValueNames().Contains("EO"))
                    {
                        string eodValue = machineKey.GetValue("EO").ToString();
                        long eodOffsetSeconds = 0;
                        if (long.TryParse(eodValue, out eodOffsetSeconds))
                        {
                            return eodOffsetSeconds;
                        }
                        else
                        {
                            return -1;
                        }
                    }
                    else
                    {
                        return -1;
                    }
                }
                catch
                {
                    return -1;
                }
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Builds the expiry query from the installed key, the caller's system token and
        /// GenericMethods.BuildNumber; with no key installed the LK parameter carries the text N/A.
        /// </summary>
        private static string getLicenseExpiresCheckURL(string systemToken)
        {
            return "https://licenses.example/licenseserver/ralnoto/v16/expires?LK=" + GetCurrentInstalledLicenseKey() + "&ST=" + systemToken + "&Version=" + GenericMethods.BuildNumber;
        }

        /// <summary>
        /// Downloads the server reply as text and accepts it only if it parses as a non-negative
        /// long; a negative number, non-numeric text or any network error yields -1. A reply of 0
        /// is passed through and is then ignored by UpdateLicenseExpirationDate.
        /// </summary>
        private static long getLicenseExpirationDateOffset(string systemToken)
        {
            try
            {
                WebClient wc = new WebClient();
                string licEodSrv = wc.DownloadString(getLicenseExpiresCheckURL(systemToken));
                long eodOffsetSeconds = 0;
                wc.Dispose();

                if (long.TryParse(licEodSrv, out eodOffsetSeconds))
                {
                    if (eodOffsetSeconds >= 0)
                    {
                        return eodOffsetSeconds;
                    }
                    else
                    {
                        return -1;
                    }
                }
                else
                {
                    return -1;
                }
            }
            catch(Exception ex)
            {
                Logger.Log(LogLevel.ERROR, "LicControl", "getLicenseExpirationDateOffset", "Failed to get current expiration date. Error: " + ex.ToString());
                return -1;
            }
        }

        /// <summary>
        /// Returns the raw LK string exactly as stored, without normalization, or N/A when the key
        /// or value is missing or reading fails; N/A is three characters long and so never passes
        /// IsValidLicenseKey.
        /// </summary>
        public static string GetCurrentInstalledLicenseKey()
        {
            try
            {
                RegistryKey machineKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Example Vendor\\Ralnoto", false);
                if (machineKey != null && machineKey.GetValueNames().Contains("LK"))
                {
                    return machineKey.GetValue("LK").ToString();
                }
                else
                {
                    return "N/A";
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.ERROR, "LicControl", "GetCurrentInstalledLicenseKey", "Failed to get installed license key. Error: " + ex.ToString());
                return "N/A";
            }
        }

        /// <summary>
        /// Checks format only, with no registry or network access: after normalization the key must
        /// be 25 characters from the fixed alphabet, and its last 10 characters must equal
        /// GenericMethods.GetRandomOutputFrom applied to the first 15 with length argument 10. A
        /// null key returns false without touching the cache.
        /// </summary>
        public static bool IsValidLicenseKey(string licenseKey)
        {
            if (licenseKey != null)
            {
                // Normalizing first lets differently written inputs share one cache entry; for
                // example a key written as five groups of five joined by hyphens is 29 characters
                // and reduces to 25.
                licenseKey = licenseKey.ToUpper();
                licenseKey = licenseKey.Trim();
                licenseKey = licenseKey.Replace("-", "");
                licenseKey = licenseKey.Replace("_", "");
            }
            else
            {
                return false;
            }

            // Invalid results are cached too, so a rejected key is not recomputed later in the
            // process.
            if (licKeyCache.Keys.Contains(licenseKey))
            {
                return licKeyCache[licenseKey];
            }

            bool probablyValidLen = licenseKey.Length == 25;
            bool probablyValidChrs = licenseKey.All(i => "ABCDEFGHKPRSTXYZ123456789".Contains(i));

            if (probablyValidLen && probablyValidChrs)
            {
                // The first 15 characters are the body and the remaining 10 the check part,
                // matching the length argument passed below.
                string keyBody = licenseKey.Substring(0, 15);
                string keyCheck = licenseKey.Substring(15);

                bool isValidResult = GenericMethods.GetRandomOutputFrom(keyBody, 10).Equals(keyCheck);
                licKeyCache.Add(licenseKey, isValidResult);
                return isValidResult;
            }
            else
            {
                licKeyCache.Add(licenseKey, false);
                return false;
            }
        }

        /// <summary>
        /// Stores the key under LK without validating or normalizing it, plus six derived values
        /// from GenericMethods.GetRandomOutputFrom of the key or of a two-letter prefix plus the
        /// key; returns false if any registry step throws.
        /// </summary>
        public static bool RegisterLicenseKey(string licenseKey)
        {
            try
            {
                // The subkey is created through SOFTWARE first because OpenSubKey returns null for
                // a path that does not exist yet; CreateSubKey leaves an existing key in place.
                RegistryKey swKey = Registry.LocalMachine.OpenSubKey("SOFTWARE", true);
                swKey.CreateSubKey("Example Vendor\\Ralnoto");
                swKey.Flush();
                swKey.Close();

                RegistryKey machineKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Example Vendor\\Ralnoto", true);
                machineKey.SetValue("LK", licenseKey);
                machineKey.SetValue("License", GenericMethods.GetRandomOutputFrom(licenseKey, 15));
                machineKey.SetValue("LA", GenericMethods.GetRandomOutputFrom("LA" + licenseKey, 25));
                machineKey.SetValue("LP", GenericMethods.GetRandomOutputFrom("LP" + licenseKey, 30));
                machineKey.SetValue("LT", GenericMethods.GetRandomOutputFrom("LT" + licenseKey, 15));
                machineKey.SetValue("LD", GenericMethods.GetRandomOutputFrom("LD" + licenseKey, 35));
                machineKey.SetValue("LG", GenericMethods.GetRandomOutputFrom("LG" + licenseKey, 10));

                machineKey.Flush();
                machineKey.Close();

                Logger.Log(LogLevel.INFO, "LicControl", "RegisterLicenseKey", "Registered license key successfully.");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.ERROR, "LicControl", "RegisterLicenseKey", "Error registering license key. Error: " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// True only when SetProfessionalTrialMarker has written its marker and the install stamp
        /// file is less than 15 days old.
        /// </summary>
        public static bool IsInTrialPeriod()
        {
            return isTrialMarkerSet() && LicControl.DaysLeftInTrialPeriod() > 0;
        }

        /// <summary>
        /// Subtracts the days since the stamp file was created from 15 and caps the result at 15,
        /// so a creation time in the future cannot add days. Example: created 4.5 days ago gives
        /// 10.5; with no stamp file it is 15 minus 30, that is -15.
        /// </summary>
        public static double DaysLeftInTrialPeriod()
        {
            return Math.Min(15d, 15d - (DateTime.Now - GetInstallDate()).TotalDays);
        }

        /// <summary>
        /// Uses the same 15-day window as DaysLeftInTrialPeriod but includes the boundary, so at
        /// exactly 15 days this is still true while DaysLeftInTrialPeriod returns 0 and
        /// IsInTrialPeriod is false.
        /// </summary>
        public static bool IsTrialEligible()
        {
            return (DateTime.Now - GetInstallDate()).TotalDays <= 15d;
        }

        /// <summary>
        /// Records the trial start as the ProtectionSettings value derived from today's short date
        /// string; isTrialMarkerSet only checks that the value exists, and the trial length comes
        /// from the stamp file, not from this value.
        /// </summary>
        public static bool SetProfessionalTrialMarker()
        {
            try
            {
                RegistryKey swKey = Registry.LocalMachine.OpenSubKey("SOFTWARE", true);
                swKey.CreateSubKey("Example Vendor\\Ralnoto");
                swKey.Flush();
                swKey.Close();

                RegistryKey machineKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Example Vendor\\Ralnoto", true);
                machineKey.SetValue("ProtectionSettings", GenericMethods.GetRandomOutputFrom(DateTime.Now.ToShortDateString(), 60));
                machineKey.Flush();
                machineKey.Close();

                Logger.Log(LogLevel.INFO, "LicControl", "SetProfessionalTrialMarker", "Trial period started.");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.ERROR, "LicControl", "SetProfessionalTrialMarker", "Error setting trial marker. Error: " + ex.ToString());
                return false;
            }
        }

        private static bool isTrialMarkerSet()
        {
            try
            {
                RegistryKey machineKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Example Vendor\\Ralnoto", false);
                if ((machineKey != null) && machineKey.GetValueNames().Contains("ProtectionSettings"))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.ERROR, "LicControl", "isTrialMarkerSet", "Error determining if trial marker is set. Error: " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Creates the hidden TC-B folder and an empty hidden common.dat only when the file is
        /// absent, so its creation time keeps the date of the first call and GetInstallDate reads
        /// it as the install date. Each step ignores its own errors, so a failed folder step still
        /// lets the file step run.
        /// </summary>
        public static void CheckExistenceInstallStampFile()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TC-B", "common.dat");
            if (!File.Exists(path))
            {
                try
                {
                    DirectoryInfo di = Directory.CreateDirectory(Path.GetDirectoryName(path));
                    di.Attributes = FileAttributes.Directory | FileAttributes.Hidden;
                }
                catch { }

                try
                {
                    File.Create(path).Dispose();
                    File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden);
                }
                catch { }
            }
        }

        /// <summary>
        /// With no stamp file the install date is placed 30 days back, past the 15-day window, so
        /// no trial is available.
        /// </summary>
        private static DateTime GetInstallDate()
        {
            FileInfo fi = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TC-B", "common.dat"));
            if (fi.Exists)
            {
                return fi.CreationTime;
            }
            else
            {
                Logger.Log(LogLevel.ERROR, "LicControl", "GetInstallDate", "Trial marker not found.");
                return DateTime.Now.AddDays(-30);
            }
        }
    }
}
