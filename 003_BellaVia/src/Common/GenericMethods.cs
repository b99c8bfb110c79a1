using BellaVia.Net;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Xml.Linq;

namespace BellaVia.Common
{
    /// <summary>
    /// These are static helpers only, and the class holds no state of its own.
    /// </summary>
    public class GenericMethods
    {
        /// <summary>
        /// Shows the Ralnoto software version. Major number represents generation of software (ReputationDependencyService, DownloadManager, etc.)
        /// </summary>
        public static string RalnotoVersion
        {
            get
            {
                // The major part is fixed here and is not read from the assembly version. A Build
                // of 5600 gives "16.63".
                return "16" + "." + BuildNumber;
            }
        }

        /// <summary>
        /// Returns just the assembly version from application dll.
        /// </summary>
        private static string AssemblyVersion
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        /// <summary>
        /// Literally the Build part of my assembly version
        /// Allows us to determine when we have a new version with out taking minor increments.
        /// </summary>
        public static int BuildNumber
        {
            get
            {
                // The Build field is reduced by a fixed offset, so a Build of 5600 gives 63. A
                // Build below the offset gives a negative number.
                return Assembly.GetExecutingAssembly().GetName().Version.Build - 5537;
            }
        }

        /// <summary>
        /// Returns the directory of the current running application
        /// </summary>
        public static string ApplicationFolder
        {
            get
            {
                // This gives the folder of the assembly holding this code, not necessarily the
                // folder of the process that started it.
                return System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
        }

        /// <summary>
        /// Returns a string containing diagnostic information about the OS and Ralnoto software
        /// </summary>
        public static string SystemDiagnosticInfo
        {
            get
            {
                string str = "";

                // If one of these calls throws, the text built so far is still returned without
                // the end marker.
                try
                {
                    str = "---System Information---" + Environment.NewLine;
                    // The local time is passed in, and GetUniversalDateTimeStamp does not convert
                    // it.
                    str += "Timestamp: " + GetUniversalDateTimeStamp(DateTime.Now) + Environment.NewLine;
                    str += "Product: " + AssemblyTitle + Environment.NewLine;
                    str += "Application version: " + RalnotoVersion + Environment.NewLine;
                    str += "Application folder: " + ApplicationFolder + Environment.NewLine;
                    str += "Log folder: " + Constants.LOG_DIR + Environment.NewLine;
                    str += "OS version: " + Environment.OSVersion.VersionString + Environment.NewLine;
                    str += "Machine name: " + Environment.MachineName + Environment.NewLine;
                    str += "System directory: " + Environment.SystemDirectory + Environment.NewLine;
                    str += "User domain name: " + Environment.UserDomainName + Environment.NewLine;
                    str += "User name: " + Environment.UserName + Environment.NewLine;
                    str += "---End of System Information---";
                }
                catch (Exception ex)
                {
                    Logger.Log(LogLevel.ERROR, "Generic", "GetSystemDiagnosticInfo", "Problem with generating diagnostics info. Error: " + ex.ToString());
                }
                return str;
            }
        }

        /// <summary>
        /// String transformation that takes a specified input and creates pseudorandom output
        /// </summary>
        /// <param name="text">
        /// Output is derived from this string
        /// </param>
        /// <param name="lengthOutput">
        /// Length of character string output
        /// </param>
        /// <returns></returns>
        public static string GetRandomOutputFrom(string text, int lengthOutput)
        {
            StringBuilder buffer = new StringBuilder();
            char[] validHashCharacters = "ABCDEFGHKPRSTXYZ123456789".ToCharArray();
            // The salt and the iteration count are fixed, so the same text and length always give
            // the same output. The 90000 iterations make each call deliberately slow.
            Rfc2898DeriveBytes FPO = new Rfc2898DeriveBytes(text, Constants.HMAC_PBKDF_KEY, 90000);

            byte[] baSalt = FPO.GetBytes(lengthOutput);

            foreach (byte baChar in baSalt)
            {
                // Each derived byte picks one of the 25 characters by remainder, so output length
                // always equals lengthOutput. A byte of 200 gives index 0, "A", and 37 gives index
                // 12, "T".
                buffer.Append(validHashCharacters[baChar % validHashCharacters.Length]);
            }

            FPO.Dispose();

            return buffer.ToString();
        }

        /// <summary>
        /// Write out my current Ralnoto application state
        /// I want to know the network configuration of machine at time of call,
        /// We should record what we know about our system state in totality -.plz
        /// </summary>
        /// <param name="path">Where to save my application state debug output</param>
        /// <returns>Sucess or failure</returns>
        public static bool WriteApplicationState(string path)
        {
            bool retVal = false;
            try
            {
                // The second argument false overwrites any earlier dump at this path instead of
                // appending to it.
                using (System.IO.TextWriter tw = new System.IO.StreamWriter(path, false))
                {
                    string line = "";

                    tw.WriteLine("*** Ralnoto Application State ***");
                    tw.WriteLine(SystemDiagnosticInfo);

                    // Retrieve information on currently available NICs. Try catch for in-case we are on a machine without access
                    // To the NetworkInformation api.
                    tw.WriteLine("*** Network Config ***");
                    // This inner try lets a network failure still produce the Config and Log sections.
                    // Any other exception ends the whole dump, returns false, and can leave a partial
                    // file.
                    try
                    {
                        NetworkInterface[] nis = NetworkInterface.GetAllNetworkInterfaces();
                        foreach (var ni in nis)
                        {
                            tw.WriteLine("Interface Info:");
                            tw.WriteLine(" Name: " + ni.Name);
                            tw.WriteLine(" InterfaceType: " + ni.NetworkInterfaceType);
                            tw.WriteLine(" IsInterfaceOperational: " + NetworkConfigHelper.IsInterfaceOperational(ni).ToString());
                            tw.WriteLine(" SupportIPv4: " + ni.Supports(NetworkInterfaceComponent.IPv4).ToString());
                            tw.WriteLine(" SupportIPv6: " + ni.Supports(NetworkInterfaceComponent.IPv6).ToString());

                            IPInterfaceProperties ip = ni.GetIPProperties();
                            if (ip != null)
                            {
                                tw.WriteLine(" UnicastAddresses: " + string.Join(", ", ip.UnicastAddresses.Select(i => i.Address).ToList()));
                                tw.WriteLine(" DhcpServerAddresses: " + string.Join(", ", ip.DhcpServerAddresses));
                                tw.WriteLine(" DnsAddresses: " + string.Join(", ", ip.DnsAddresses));
                                tw.WriteLine(" GatewayAddresses: " + string.Join(", ", ip.GatewayAddresses.Select(i => i.Address).ToList()));
                            }
                        }
                    }
                    catch
                    {
                        tw.WriteLine("*** Error obtaining network config ***");
                    }
                    tw.WriteLine("*** End of network config ***");

                    // Get everything inside Config folder, so no need to save settings or settings.val
                    System.IO.DirectoryInfo dir = new System.IO.DirectoryInfo(System.IO.Path.GetDirectoryName(Constants.SETTINGS_FULL_PATH));
                    if (dir.Exists)
                    {
                        // Every top-level file in the Config folder is copied, including the ".val"
                        // file written by HasWriteAccess. Subfolders are not read.
                        foreach (System.IO.FileInfo f in dir.GetFiles(@"*.*", System.IO.SearchOption.TopDirectoryOnly))
                        {
                            tw.WriteLine("*** File: " + f.FullName + " ***");
                            System.IO.TextReader tr = new System.IO.StreamReader(f.FullName);
                            while ((line = tr.ReadLine()) != null)
                            {
                                tw.WriteLine(line);
                            }
                            tr.Close();
                            tr.Dispose();
                            tw.WriteLine("*** End of File: " + f.FullName + " ***");
                        }
                    }
                    else
                    {
                        tw.WriteLine("*** Directory 'Config' does not exist ***");
                    }

                    // Reading through 'Log' folder
                    dir = new System.IO.DirectoryInfo(Constants.LOG_DIR);
                    if (dir.Exists)
                    {
                        // Only top-level files ending in ".log" are copied from the Log folder.
                        foreach (System.IO.FileInfo f in dir.GetFiles(@"*.log", System.IO.SearchOption.TopDirectoryOnly))
                        {
                            tw.WriteLine("*** File: " + f.FullName + " ***");
                            System.IO.TextReader tr = new System.IO.StreamReader(f.FullName);
                            while ((line = tr.ReadLine()) != null)
                            {
                                tw.WriteLine(line);
                            }
                            tr.Close();
                            tr.Dispose();
                            tw.WriteLine("*** End of File: " + f.FullName + " ***");
                        }
                    }
                    else
                    {
                        tw.WriteLine("*** Directory 'Log' does not exist ***");
                    }

                    tw.Flush();             // Ensure all data gets flushed to our output file
                }
                retVal = true;
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.ERROR, "Generic", "WriteApplicationState", "Problem with writing application state. Error: " + ex.ToString());
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Get Assembly descript from my executing assembly
        /// </summary>
        public static string AssemblyTitle
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
                if (attributes.Length > 0)
                {
                    AssemblyTitleAttribute titleAttribute = (AssemblyTitleAttribute)attributes[0];
                    if (!string.IsNullOrEmpty(titleAttribute.Title))
                    {
                        return titleAttribute.Title;
                    }
                }
                // This fallback is used when the title attribute is absent or empty. CodeBase is a
                // URI, and only its file name without extension is kept.
                return System.IO.Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
            }
        }

        /// <summary>
        /// Generates a compact ISO 8601 string representation of the given time
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static string GetUniversalDateTimeStamp(DateTime dt)
        {
            // The result is 15 characters: year, month, day, a literal T, then 24-hour hours,
            // minutes and seconds, with no time zone.
            return dt.ToString("yyyyMMddTHHmmss");
        }

        /// <summary>
        /// Special function that pulls an Integer value out of an XML doc to make code look cleaner
        /// </summary>
        /// <param name="xdoc">XML Doc to search with</param>
        /// <param name="elem">XML element I want to pull out</param>
        /// <param name="min">Minimum of range</param>
        /// <param name="max">Maximum of range</param>
        /// <param name="def">Default value, convenient if I am unable to parse value within range or decimal</param>
        /// <returns></returns>
        public static int GetIntFromXML(XDocument xdoc, string elem, int min, int max, int def)
        {
            int retVal = 0;
            try
            {
                retVal = int.Parse(xdoc.Root.Element(elem).Value, Format.DefaultFormatProvider);
                // A parsed value outside min..max is clamped to the nearer bound and does not fall
                // back to def. With min 1 and max 10, "25" gives 10. def is returned only for a
                // missing root or element, text that does not parse, or an int overflow.
                return retVal > max ? max : (retVal < min ? min : retVal);
            }
            catch
            {
                return def;
            }
        }

        /// <summary>
        /// Special function that pulls a Double value out of an XML doc to make code look cleaner
        /// </summary>
        /// <param name="xdoc">XML Doc to search with</param>
        /// <param name="elem">XML element I want to pull out</param>
        /// <param name="min">Minimum of range</param>
        /// <param name="max">Maximum of range</param>
        /// <param name="def">Default value, convenient if I am unable to parse value within range or decimal</param>
        /// <returns></returns>
        public static double GetDoubleFromXML(XDocument xdoc, string elem, double min, double max, double def)
        {
            double retVal = 0;
            try
            {
                retVal = double.Parse(xdoc.Root.Element(elem).Value, Format.DefaultFormatProvider);
                // Out-of-range values are clamped as in GetIntFromXML. def is used only when the
                // element is missing or the text does not parse.
                return retVal > max ? max : (retVal < min ? min : retVal);
            }
            catch
            {
                return def;
            }
        }

        /// <summary>
        /// Special function that pulls a Decimal value out of an XML doc to make code look cleaner
        /// </summary>
        /// <param name="xdoc">XML Doc to search with</param>
        /// <param name="elem">XML element I want to pull out</param>
        /// <param name="min">Minimum of range</param>
        /// <param name="max">Maximum of range</param>
        /// <param name="def">Default value, convenient if I am unable to parse value within range or decimal</param>
        /// <returns></returns>
        public static decimal GetDecimalFromXML(XDocument xdoc, string elem, decimal min, decimal max, decimal def)
        {
            decimal retVal = decimal.Zero;
            try
            {
                retVal = decimal.Parse(xdoc.Root.Element(elem).Value, Format.DefaultFormatProvider);
                // Out-of-range values are clamped as in GetIntFromXML. def is used only when the
                // element is missing or the text does not parse.
                return retVal > max ? max : (retVal < min ? min : retVal);
            }
            catch
            {
                return def;
            }
        }

        /// <summary>
        /// Special function that pulls a Boolean value out of an XML doc to make code look cleaner
        /// Clean up in removal to our parser code
        /// </summary>
        /// <param name="xdoc">XML Doc to search with</param>
        /// <param name="elem">XML element I want to pull out</param>
        /// <param name="def">Default value, convenient if I am unable to parse value within range or decimal</param>
        /// <returns>Boolean value or default</returns>
        public static bool GetBoolFromXML(XDocument xdoc, string elem, bool def)
        {
            try
            {
                // bool.Parse accepts only "true" or "false", in any case and with surrounding
                // whitespace. Values such as "1" or "yes" throw and return def.
                return bool.Parse(xdoc.Root.Element(elem).Value);
            }
            catch
            {
                return def;
            }
        }

        /// <summary>
        /// Special function that pulls a String value out of an XML doc to make code look cleaner
        /// </summary>
        /// <param name="xdoc">XML Doc to search with</param>
        /// <param name="elem">XML element I want to pull out</param>
        /// <param name="def">Default value, convenient if I am unable to parse value within range or decimal</param>
        /// <returns>String value or default</returns>
        public static string GetStringFromXML(XDocument xdoc, string elem, string def)
        {
            try
            {
                // An element that is present but empty returns "" and not def. def is returned
                // only when the root or the element is missing.
                return xdoc.Root.Element(elem).Value;
            }
            catch
            {
                return def;
            }
        }

        /// <summary>
        /// Added in, to make sure that our domain name is at least kinda valid
        /// </summary>
        /// <param name="domainName">Domain name to test</param>
        /// <returns>Fail or not...</returns>
        public static bool IsValidDomainName(string domainName)
        {
            // A null argument throws here and is not caught. Any name shorter than 2 characters
            // fails. IP address literals fail too, because CheckHostName reports them as IPv4 or
            // IPv6 and not as Dns.
            return domainName.Length >= 2 && Uri.CheckHostName(domainName) == UriHostNameType.Dns;
        }

        /// <summary>
        /// Added check for an update by doing lookup on Ralnoto hostname
        /// </summary>
        /// <returns>Update Or No...</returns>
        public static bool IsUpdateAvailable()
        {
            int buildVersion = 0;
            try
            {
                // Lets do a DNS lookup
                IPAddress[] addresses = Dns.GetHostAddresses("v16.currentversion.ralnoto.vendor.example");
                if (addresses.Length > 0)
                {
                    buildVersion = (addresses[0].GetAddressBytes()[2] * 256) + addresses[0].GetAddressBytes()[3];
                }

                Logger.Log(LogLevel.TRACE, "Generic", "IsUpdateAvailable", "Latest build number available is " + buildVersion + ". My current build number is " + BuildNumber + ".");
                // This is compared with BuildNumber, which already has the fixed offset removed,
                // so the published number must use that same offset. Lookup failures end in the
                // catch and also report no update.
                return buildVersion > BuildNumber;
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.ERROR, "Generic", "IsUpdateAvailable", "Error getting update availability. Error: " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Starts process with given path and arguments
        /// </summary>
        /// <param name="path">Path of executable</param>
        /// <param name="arguments">Arguments to be passed to executable</param>
        /// <param name="waitForExit">If true, this function will wait for the process to terminate</param>
        public static void StartProcess(string path, string arguments, bool waitForExit)
        {
            try
            {
                Logger.Log(LogLevel.TRACE, "Generic", "StartProcess", "Starting new process. Path=" + path);

                if (waitForExit)
                {
                    // Process.Start relies on shell execution here, which is what lets URLs and
                    // folders open. It can return null when an existing process handles the
                    // request, and the resulting exception lands in the catch.
                    Process.Start(@path, arguments).WaitForExit();
                }
                else
                {
                    Process.Start(@path, arguments);
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged as warnings and never thrown, so callers cannot tell
                // whether anything opened.
                Logger.Log(LogLevel.WARN, "Generic", "StartProcess", "Error starting new process. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Start Ralnoto website so customer can update his product or look at website in verbose.
        /// </summary>
        public static void GotoProductWebsite()
        {
            GenericMethods.StartProcess("https://www.vendor.example/ralnoto/", "", false);
        }

        /// <summary>
        /// Start Ralnoto website so customer can download new update.
        /// </summary>
        public static void GotoProductDownloadUpdate()
        {
            GenericMethods.StartProcess("https://downloads.vendor.example/ralnoto/v16/", "", false);
        }

        /// <summary>
        /// Start Ralnoto help on website
        /// </summary>
        public static void GotoProductHelpWebsite()
        {
            GenericMethods.StartProcess("https://www.vendor.example/ralnoto/help/", "", false);
        }

        /// <summary>
        /// Start Ralnoto EULA on website
        /// </summary>
        public static void GotoProductEULA()
        {
            GenericMethods.StartProcess("https://www.vendor.example/eula/", "", false);
        }

        /// <summary>
        /// Start Ralnoto Report Domain website. Very light copy on text.
        /// </summary>
        public static void GotoProductReportDomainWebsite()
        {
            GenericMethods.StartProcess("https://www.vendor.example/ralnoto/reportdomain/", "", false);
        }

        /// <summary>
        /// Start Ralnoto logging directory
        /// </summary>
        public static void GotoLogFiles()
        {
            // A folder path is handed to the shell, which opens it in a file browser and not as a
            // program.
            GenericMethods.StartProcess(Constants.LOG_DIR, "", false);
        }

        /// <summary>
        /// Start Ralnoto change log
        /// </summary>
        public static void GotoChangeLog()
        {
            // The text file opens in whatever application is associated with .txt.
            GenericMethods.StartProcess(System.IO.Path.Combine(ApplicationFolder, "ChangeLog.txt"), "", false);
        }

        /// <summary>
        /// Check if this process is running as an administrator
        /// </summary>
        /// <returns>Yes | No</returns>
        public static bool IsRunAsAdministrator()
        {
            try
            {
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                // With User Account Control, membership in this role is reported only for an
                // elevated process. Any failure to check counts as not admin.
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch(Exception e)
            {
                Logger.Log(LogLevel.WARN, "Generic", "IsRunAsAdministrator", "Could not determine if user is admin. Error: " + e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Check if the current user has write access to RalnotoSettings.xml (in the Config folder)
        /// Using a file stream to give some validation in the event more work happens to the the RalnotoSettings.xml file
        /// </summary>
        /// <returns>write access yes/no</returns>
        public static bool HasWriteAccess()
        {
            bool retVal = false;
            // When the settings file is missing, write access is reported as false without any
            // attempt to write.
            if (new System.IO.FileInfo(Constants.SETTINGS_FULL_PATH).Exists)
            {
                try
                {
                    // Opening in append mode creates the ".val" file when it is absent and leaves
                    // any existing content untouched. The settings file itself is never opened.
                    System.IO.TextWriter tw = new System.IO.StreamWriter(Constants.SETTINGS_FULL_PATH + ".val", true);
                    tw.Close();
                    retVal = true;
                }
                catch
                {
                    retVal = false;
                }
            }
            else
            {
                return false;
            }

            return retVal;
        }

        /// <summary>
        /// Takes the first letter from each portion of a domain and appends the count of letters that make up the portion.
        /// Example: We call twitter.com t6.c3
        /// </summary>
        /// <param name="originalDomain">Purely the domain... without prefixes and other TLD garbage attached</param>
        /// <returns>Domain Pseudonym</returns>
        public static string GetDomainPseudonym(string originalDomain)
        {
            /* convert to lower case before we do anything crazy */
            string[] domainPortions = originalDomain.ToLower().Split('.');
            for (int i = 0; i < domainPortions.Length; i++)
            {
                if (domainPortions[i].Length > 0)
                {
                    // Empty portions are left empty so the dots are kept. "example.com." becomes
                    // "e7.c3.". The length counts every character of the portion.
                    domainPortions[i] = domainPortions[i][0].ToString() + domainPortions[i].Length.ToString();
                }
            }
            return String.Join(".", domainPortions);
        }

        /// <summary>
        /// Get file SHA 256 hash from file path
        /// </summary>
        /// <param name="filePath">File to hash</param>
        /// <returns>Base 64 string of SHA 256 hash of given file. If cannot get hash, return empty string.</returns>
        public static string GetSHA256FileHash(string filePath)
        {
            try
            {
                using (var fs = System.IO.File.OpenRead(filePath))
                using (var sha256 = new System.Security.Cryptography.SHA256Managed())
                {
                    // A SHA-256 hash is 32 bytes, so the Base64 text is always 44 characters. On
                    // failure the empty string is returned.
                    return Convert.ToBase64String(sha256.ComputeHash(fs));
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.WARN, "Generic", "GetSHA256Hash", "Could not calculate SHA256 hash of file. Error: " + ex.ToString());
                return "";
            }
        }

        /// <summary>
        /// Log all binary files' SHA256 hashes. This is useful for identifying binaries during customer support.
        /// </summary>
        public static void LogBinaryIntegrityHashes()
        {
            System.IO.DirectoryInfo dir = new System.IO.DirectoryInfo(GenericMethods.ApplicationFolder);

            if (dir.Exists)
            {
                // Calculate .exe binary integrity hashes
                foreach (System.IO.FileInfo f in dir.GetFiles(@"*.exe", System.IO.SearchOption.TopDirectoryOnly))
                {
                    // A file that cannot be hashed is still logged, with nothing after the colon.
                    // Only the top folder is read, with .exe files logged before .dll files.
                    Logger.Log(LogLevel.INFO, "Generic", "LogBinaryIntegrityHashes", f.Name + ":" + GetSHA256FileHash(f.FullName));
                }

                // Calculate .dll binary integrity hashes
                foreach (System.IO.FileInfo f in dir.GetFiles(@"*.dll", System.IO.SearchOption.TopDirectoryOnly))
                {
                    Logger.Log(LogLevel.INFO, "Generic", "LogBinaryIntegrityHashes", f.Name + ":" + GetSHA256FileHash(f.FullName));
                }
            }
        }

        #region AssemblyAttributeAccessors

        /// <summary>
        /// Returns the description of the executing assembly
        /// </summary>
        public static string AssemblyDescription
        {
            get
            {
                object[] attributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyDescriptionAttribute), false);
                // Unlike AssemblyTitle, a missing attribute gives "" here and there is no
                // file-name fallback. The same holds for the accessors below.
                if (attributes.Length == 0)
                {
                    return "";
                }
                return ((System.Reflection.AssemblyDescriptionAttribute)attributes[0]).Description;
            }
        }

        /// <summary>
        /// Returns the product of the executing assembly
        /// </summary>
        public static string AssemblyProduct
        {
            get
            {
                object[] attributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyProductAttribute), false);
                if (attributes.Length == 0)
                {
                    return "";
                }
                return ((System.Reflection.AssemblyProductAttribute)attributes[0]).Product;
            }
        }

        /// <summary>
        /// Returns the copyright of the executing assembly
        /// </summary>
        public static string AssemblyCopyright
        {
            get
            {
                object[] attributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyCopyrightAttribute), false);
                if (attributes.Length == 0)
                {
                    return "";
                }
                return ((System.Reflection.AssemblyCopyrightAttribute)attributes[0]).Copyright;
            }
        }

        /// <summary>
        /// Returns the company of the executing assembly
        /// </summary>
        public static string AssemblyCompany
        {
            get
            {
                object[] attributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyCompanyAttribute), false);
                if (attributes.Length == 0)
                {
                    return "";
                }
                return ((System.Reflection.AssemblyCompanyAttribute)attributes[0]).Company;
            }
        }
        #endregion
    }
}
