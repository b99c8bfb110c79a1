/*
 * Tests LicControl's key checks, the installation of a key in the registry and the trial
 * countdown, along with SystemToken registration and validation. The install test registers a
 * well-formed key that does not validate, then removes the registry values again in a finally
 * block. The trial test deletes the install stamp file under CommonApplicationData and recreates
 * it through CheckExistenceInstallStampFile.
 */
using BellaVia.Common;
using Microsoft.Win32;
using RalnotoService;
using System;
using System.IO;
using Xunit;

namespace Ralnoto.Tests
{
    public class LicenceTests
    {
        /// <summary>
        /// Of the licence key's form, with a check part that does not belong to its body.
        /// </summary>
        private const string wrongKey = "ABCDE-FGHKP-RSTXY-Z1234-56789";

        [Fact]
        public void MalformedAndWrongKeysAreRejected()
        {
            // Null and a key with only two groups are both rejected.
            Assert.False(LicControl.IsValidLicenseKey(null));
            Assert.False(LicControl.IsValidLicenseKey("ABCDE-FGHKP"));
            // This key differs from wrongKey only in its last character, a letter in place of a
            // digit, and is also rejected.
            Assert.False(LicControl.IsValidLicenseKey("ABCDE-FGHKP-RSTXY-Z1234-5678O"));
            Assert.False(LicControl.IsValidLicenseKey(wrongKey));
        }

        [Fact]
        public void InstalledInvalidKeyIsNoLicence()
        {
            try
            {
                // Registering stores the key even though the key does not validate.
                Assert.True(LicControl.RegisterLicenseKey(wrongKey));

                Assert.Equal(wrongKey, LicControl.GetCurrentInstalledLicenseKey());
                Assert.False(LicControl.IsValidLicenseInstalled());
                // An installed key that does not validate reports -1 for the expiry offset.
                Assert.Equal(-1, LicControl.GetLicenseExpirationDateOffset());
            }
            finally
            {
                // Deletes the values the test may have written. The false argument keeps
                // DeleteValue from throwing for names that are absent.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Example Vendor\\Ralnoto", true))
                {
                    foreach (string name in new[] { "LK", "License", "LA", "LP", "LT", "LD", "LG" })
                    {
                        key.DeleteValue(name, false);
                    }
                }
            }
        }

        [Fact]
        public void TrialDaysLeftCountFromInstallStamp()
        {
            string stamp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TC-B", "common.dat");
            File.Delete(stamp);
            // Without the stamp file, no trial days are left and no trial is offered.
            Assert.True(LicControl.DaysLeftInTrialPeriod() <= 0);
            Assert.False(LicControl.IsTrialEligible());

            LicControl.CheckExistenceInstallStampFile();

            // A fresh stamp gives about 15 days; the range allows for the time the calls take.
            Assert.InRange(LicControl.DaysLeftInTrialPeriod(), 14.9, 15);
            Assert.True(LicControl.IsTrialEligible());
        }

        [Fact]
        public void RegisteredSystemTokenValidates()
        {
            Assert.True(SystemToken.RegisterSystemToken());
            string token = SystemToken.GetCurrentSystemToken();

            Assert.True(SystemToken.HasValidSystemToken());
            // Keeps the first 29 characters, puts a different character at index 29 and drops the
            // rest; the altered token must fail validation.
            Assert.False(SystemToken.IsValidSystemToken(token.Substring(0, 29) + (token[29] == 'A' ? 'B' : 'A')));
        }
    }
}
