/*
 * Asks a remote update feed whether a newer build than the running assembly exists, and returns
 * its download details or null. LookForUpdatesAsync picks the feed addresses, starts one fetch per
 * address at once, and takes the first non-null answer in list order. LookForUpdatesFromUriAsync
 * downloads and parses a single feed. All requests share one lazily created HttpClient, and
 * failures are logged as warnings and yield null rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.ServiceModel.Syndication;
using System.Threading.Tasks;
using System.Xml;
using log4net;
using Microsoft.Win32;

namespace TopologyCheckerUI.Utilities
{
    /// <summary>
    /// Prüft, ob im Internet ein neuere Version des Programms verfügbar ist.
    /// </summary>
    internal static class CheckForUpdates
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// One client serves the whole process. The no-cache and no-store request headers ask
        /// caches along the way not to hand back a stale feed.
        /// </summary>
        private static readonly Lazy<HttpClient> HttpClient = new Lazy<HttpClient>(() => new HttpClient
        {
            DefaultRequestHeaders =
            {
                CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true }
            }
        });

        /// <summary>
        /// Prüft, ob eine neue Version des Programms  verfügbar ist.
        /// </summary>
        /// <returns>
        /// Null, falls keine neue Version verfügbar ist
        /// </returns>
        /// <remarks>
        /// Die URI der Datei mit den Update-Informationen wird zunächst automatisch bestimmt. Zuerst wird
        /// die Registry nach einem Schlüssel UpdateInfoUri unterhalb von HKEY_CURRENT_USER
        /// durchsucht. Dieser Schlüssel kann z.B. durch unseren Installer gesetzt werden, um die URI an das Setup
        /// anzupassen. Falls dieser Schlüssel nicht gefunden wird, wird die Datei anhand der aktuellen Sprach-Kultur
        /// bestimmt bzw. falls diese nicht gefunden wird, wird die neutrale Kultur genommen.
        /// Die URI wird mit dem Präfix der Update-Seite zu einer absoluten
        /// URI ergänzt. 
        /// </remarks>
        public static async Task<UpdateInfo> LookForUpdatesAsync()
        {
            try
            {
                var installedVersion = Assembly.GetExecutingAssembly().GetName().Version;

                string languageName = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

                var uris = new List<string>();
                if (OperatingSystem.IsWindows())
                {
                    // An UpdateInfoUri value under this current-user key replaces the built-in
                    // addresses entirely, so no fallback is tried when it is set.
                    using (var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\IT GmbH\Recorder\1.0"))
                    {
                        if (key != null)
                        {
                            var value = (string)key.GetValue("UpdateInfoUri");
                            if (value != null)
                                uris.Add(value);
                        }
                    }
                }
                if (uris.Count == 0)
                {
                    var prefix = "https://www.lorvinor.example/fileadmin/updateinfo/Recorder10/";
                    // The language-specific feed comes first, then the neutral one. With a German
                    // UI the first name is updateinfo-de.xml.
                    uris.Add(prefix + "updateinfo-" + languageName.ToLowerInvariant() + ".xml");
                    uris.Add(prefix + "updateinfo.xml");
                }

                // ToList starts every request immediately, so they run in parallel, but results
                // are awaited in list order. The language feed therefore wins even when the
                // neutral one answers first. A failed or empty feed only moves on to the next
                // task.
                foreach (var task in uris.Select(uri => LookForUpdatesFromUriAsync(installedVersion, uri)).ToList())
                {
                    try
                    {
                        UpdateInfo updateInfo = await task;
                        if (updateInfo != null)
                            return updateInfo;
                    }
                    catch (Exception exc)
                    {
                        Logger.WarnFormat("Update info request failed: {0}", exc.GetBaseException().Message);
                    }
                }
                return null;
            }
            catch (Exception exc)
            {
                Logger.WarnFormat("LookForUpdates failed: {0}", exc.GetBaseException().Message);
                return null;
            }
        }

        private static async Task<UpdateInfo> LookForUpdatesFromUriAsync(Version installedVersion, string uri)
        {

            var client = HttpClient.Value;
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.UserAgent.ParseAdd("TopologyChecker" + installedVersion.ToString());
            using var response = await client.SendAsync(request);
            // Any status other than 200, including other success codes, counts as no update from
            // this address.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                Logger.InfoFormat("Update info request({0}) failed: {1}", uri, response.StatusCode);
                return null;
            }
            Logger.InfoFormat("Update info request({0}) succeeded", uri);
            SyndicationFeed feed;
            using (XmlReader reader = XmlReader.Create(await response.Content.ReadAsStreamAsync()))
            {
                // Load accepts RSS or Atom. Malformed XML throws here, and the caller logs it.
                feed = SyndicationFeed.Load(reader);
            }

            var updates = new List<UpdateInfo>();
            foreach (var item in feed.Items)
            {
                var info = new UpdateInfo();
                if (item.Content is TextSyndicationContent)
                {
                    info.Content = ((TextSyndicationContent)item.Content).Text;
                }
                // If an item has several enclosure or related links, the last one wins.
                foreach (var link in item.Links)
                {
                    if (string.Equals(link.RelationshipType, "enclosure", StringComparison.Ordinal))
                    {
                        info.Url = link.Uri.AbsoluteUri;
                        info.Size = link.Length;
                    }
                    if (string.Equals(link.RelationshipType, "related", StringComparison.Ordinal))
                    {
                        info.ReleaseNotesUrl = link.Uri.AbsoluteUri;
                    }
                }
                foreach (var ex in item.ElementExtensions)
                {
                    if (string.Equals(ex.OuterNamespace, "http://appsyndication.org/2006/appsyn", StringComparison.Ordinal) &&
                        string.Equals(ex.OuterName, "version", StringComparison.Ordinal))
                    {
                        // A version text that Version cannot parse throws and discards the whole
                        // feed, not just this item.
                        info.Version = new Version(ex.GetObject<string>());
                    }
                }
                // Items missing a download link or a version are dropped.
                if (info.Url != null && info.Version != null)
                    updates.Add(info);
            }
            return updates.Where(u => u.Version > installedVersion).MaxBy(u => u.Version);
        }
    }
}
