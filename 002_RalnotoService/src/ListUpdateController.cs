/*
 * Downloads an XML index of access lists and then fetches each list file whose local copy is
 * missing or older than the index version. The pro path is used when a valid license or trial
 * period is active, and the free path otherwise. Update copies the caller's Enabled choices onto
 * the index entries and returns them as the new settings, along with a success flag and the next
 * update time. A failed list download is logged and its partial file removed, and the update
 * carries on. A failure while fetching or parsing the index marks the whole update as failed.
 */
using System;
using System.Linq;
using System.Net;
using System.IO;
using System.Xml.Linq;
using BellaVia.Common;
using BellaVia.DomainAccess;
using System.Collections.Generic;

namespace RalnotoService
{
    public static class ListUpdateController
    {
        private const string updateUrl = "https://lists.example/ralnoto/v16/lists/";
        private const string indexFileName = "accesslists.xml";

        /// <summary>
        /// Chooses the pro index whenever a license is valid or the trial is running, and the free
        /// index otherwise.
        /// </summary>
        private static Uri getIndexURL()
        {
            if(LicControl.IsValidLicenseInstalled() || LicControl.IsInTrialPeriod())
            {
                return new Uri(updateUrl + "/pro/" + indexFileName);
            }
            else
            {
                return new Uri(updateUrl + "/free/" + indexFileName);
            }
        }

        private static string getListURL(string listID)
        {
            if (LicControl.IsValidLicenseInstalled() || LicControl.IsInTrialPeriod())
            {
                return updateUrl + "/pro/" + listID + ".list";
            }
            else
            {
                return updateUrl + "/free/" + listID + ".list";
            }
        }

        /// <summary>
        /// Any error is caught here, so one bad list never stops the caller's loop. The local file
        /// is deleted so no partial download stays on disk, and errors from that delete are
        /// ignored.
        /// </summary>
        private static void downloadFile(string url, string localPath)
        {
            try
            {
                using (MyWebClient client = new MyWebClient())
                {
                    client.DownloadFile(url, localPath);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.ERROR, "ListUpdateController", "downloadFile", "Download failed, removing local file. Localpath=" + localPath + ". Error: " + ex.ToString());
                try
                {
                    FileInfo file = new FileInfo(localPath);
                    if (file.Exists)
                        file.Delete();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Asks for gzip or deflate compression so responses can arrive compressed and are unpacked
        /// automatically.
        /// </summary>
        private class MyWebClient : WebClient
        {
            protected override WebRequest GetWebRequest(System.Uri address)
            {
                var httpWebRequest = base.GetWebRequest(address) as HttpWebRequest;
                httpWebRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                return httpWebRequest;
            }
        }

        public static ListUpdateResult Update(List<AccessListInfo> currentAccessListSettings)
        {
            ListUpdateResult result = new ListUpdateResult();
            try
            {
                Logger.Log(LogLevel.INFO, "ListUpdateController", "Update", "Starting update of lists. ProfessionalLicenseInstalled=" + LicControl.IsValidLicenseInstalled().ToString());
                // CreateDirectory does nothing if the lists directory already exists.
                Directory.CreateDirectory(Constants.LISTS_DIR);

                string indexStr;
                using (MyWebClient client = new MyWebClient())
                {
                    indexStr = client.DownloadString(getIndexURL());
                }
                XDocument index = XDocument.Parse(indexStr);

                // Every AccessList element needs ListID, FriendlyName, DefaultEnabled and Version
                // children. If one is missing or fails to parse, the exception reaches the outer
                // catch and the update fails.
                List<AccessListInfo> listIndexFile = index.Root.Descendants("AccessList").Select(i => new AccessListInfo(
                    i.Element("ListID").Value,
                    i.Element("FriendlyName").Value,
                    bool.Parse(i.Element("DefaultEnabled").Value),
                    int.Parse(i.Element("Version").Value))).ToList();

                Logger.Log(LogLevel.DEBUG, "ListUpdateController", "Update", "Downloaded index file with " + listIndexFile.Count + " list references.");
                // An empty index causes no downloads but still counts as a success with an empty
                // settings list.
                if(listIndexFile.Count > 0)
                {
                    // An index entry whose ListID appears in the current settings takes that
                    // Enabled value, and other entries keep the value they were built with. For
                    // example, if list "a" is disabled locally and enabled by default, it stays
                    // disabled.
                    listIndexFile.ForEach(i => i.Enabled = currentAccessListSettings.Any(j => j.ListID.Equals(i.ListID)) ? currentAccessListSettings.Where(j => j.ListID.Equals(i.ListID)).First().Enabled : i.Enabled);

                    foreach (AccessListInfo info in listIndexFile)
                    {
                        AccessList list = new AccessList(info);

                        bool loaded = list.LoadList();
                        // A list is fetched when it cannot be loaded or is older, for example
                        // local version 3 against remote version 4.
                        if (!loaded || list.Version < info.Version)
                        {
                            Logger.Log(LogLevel.DEBUG, "ListUpdateController", "Update", "Downloading " + list.ListID + ". LocalVersion: " + list.Version + " RemoteVersion: " + info.Version);
                            String url = getListURL(list.ListID);
                            downloadFile(url, AccessList.GetListPath(list.ListID));
                        }
                    }
                }

                result.UpdateSuccess = true;
                // The delay in days comes from the index's NextUpdateDelayDays value, read through
                // GetIntFromXML.
                result.NextUpdateAfter = DateTime.Now.AddDays(GenericMethods.GetIntFromXML(index, "NextUpdateDelayDays", 1, 365, 5));
                result.NewAccessListSettings = listIndexFile;
                Logger.Log(LogLevel.INFO, "ListUpdateController", "Update", "Updating lists finished. Next update after " + result.NextUpdateAfter.ToString());
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.ERROR, "ListUpdateController", "Update", "Updating lists failed. Error: " + ex.ToString());
                // On failure, NewAccessListSettings stays null and NextUpdateAfter keeps its
                // default value.
                result.UpdateSuccess = false;
            }
            return result;
        }
    }
}
