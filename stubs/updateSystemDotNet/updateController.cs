// Stand-in for the program-update controller that the Designer code places on Form1
// (updateSystemDotNet.updateController). It is not the vendor's component: it only has the members
// that Form1 and its Designer code use. It does the check for real against a plain update source:
// the file version.txt under updateUrl (http:// or file://) holds the newest version, e.g. "1.2.0".
// The environment variable VARIO_UPDATE_URL, when set, takes the place of updateUrl, so that a run
// or a test points the check at this machine.
using System;
using System.Net;
using System.Reflection;
using updateSystemDotNet.Controller;

namespace updateSystemDotNet
{
    public delegate void checkForUpdatesCompletedEventHandler(object sender, checkForUpdatesCompletedEventArgs e);
    public delegate void updateFoundEventHandler(object sender, updateFoundEventArgs e);

    public class updateController
    {
        public string applicationLocation { get; set; }
        public string projectId { get; set; }
        public string proxyPassword { get; set; }
        public string proxyUrl { get; set; }
        public string proxyUsername { get; set; }
        public string publicKey { get; set; }
        public bool requestElevation { get; set; }
        public string updateUrl { get; set; }
        public releaseFilter releaseFilter { get; private set; }
        public releaseInfo releaseInfo { get; private set; }

        public event checkForUpdatesCompletedEventHandler checkForUpdatesCompleted;
        public event updateFoundEventHandler updateFound;

        public updateController()
        {
            releaseFilter = new releaseFilter();
            releaseInfo = new releaseInfo();
        }

        /// <summary>
        /// Reads the newest version from the update source and compares it with the program's
        /// version (releaseInfo.Version, or the version of the running program when that is empty).
        /// Raises updateFound for a newer version, then always checkForUpdatesCompleted.
        /// </summary>
        public void checkForUpdates()
        {
            var result = new checkForUpdatesCompletedEventArgs();
            try
            {
                string url = Environment.GetEnvironmentVariable("VARIO_UPDATE_URL");
                if (string.IsNullOrEmpty(url)) url = updateUrl;
                string text;
                using (var client = new WebClient())
                {
                    if (!string.IsNullOrEmpty(proxyUrl))
                        client.Proxy = new WebProxy(proxyUrl) { Credentials = new NetworkCredential(proxyUsername, proxyPassword) };
                    text = client.DownloadString(url.TrimEnd('/') + "/version.txt");
                }
                Version newest = new Version(text.Trim());
                Version current = string.IsNullOrEmpty(releaseInfo.Version)
                    ? (Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly()).GetName().Version
                    : new Version(releaseInfo.Version);
                if (newest > current)
                {
                    result.UpdatesAvailable = true;
                    if (updateFound != null) updateFound(this, new updateFoundEventArgs(newest.ToString()));
                }
            }
            catch (Exception ex)
            {
                result.Error = ex;
            }
            if (checkForUpdatesCompleted != null) checkForUpdatesCompleted(this, result);
        }
    }
}

namespace updateSystemDotNet.Controller
{
    public class releaseFilter
    {
        public bool checkForAlpha { get; set; }
        public bool checkForBeta { get; set; }
        public bool checkForFinal { get; set; }
    }

    public class releaseInfo
    {
        public string Version { get; set; }
    }

    public class updateFoundEventArgs : EventArgs
    {
        public updateFoundEventArgs(string version) { Version = version; }
        public string Version { get; private set; }
    }

    public class checkForUpdatesCompletedEventArgs : EventArgs
    {
        public bool UpdatesAvailable { get; set; }
        public Exception Error { get; set; }
    }
}
