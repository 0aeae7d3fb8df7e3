/*
 * Serializable result of a version check: the version checked, the latest and the latest eligible
 * versions, whether a newer version exists and whether an upgrade is allowed, and a download
 * location.
 */
using System;

namespace Evdevo.BrisaRa
{
    [Serializable]
    public class VersionTestResult
    {
        public string CheckedVersion { get; set; }        
        public string LatestVersion { get; set; }
        public string LatestEligibleVersion { get; set; }
        public bool NewVersionAvailable { get; set; }
        public bool UpgradeEligible { get; set; }
        public string DownloadLocation { get; set; }
    }
}
