/*
 * One package as seen on this client, with its publishing and loading state, its location and the
 * names of its cached configuration files.
 */
namespace AppV_SelfServe.Classes
{
    public class PkgItem_AppV
    {
        public string Name { get; set; }
        public string PackageId { get; set; }
        public string VersionId { get; set; }
        public string Version { get; set; }
        public bool IsPublishedToUser { get; set; }
        public bool IsPublishedGlobally { get; set; }
        public bool InUse { get; set; }
        public uint PackageSize { get; set; }
        public uint PercentLoaded { get; set; }
        public bool IsLoading { get; set; }
        public bool HasAssetIntelligence { get; set; }
        public string PubState { get; set; }    // "U" and/or "G"

        public bool IsAtClient { get; set; }
        public bool IsInContentStore { get; set; }
        public string UNCPath { get; set; }
        public bool IsInAnyConnGroup { get; set; }

        /// <summary>
        /// These three start as empty strings rather than null, until something assigns them.
        /// </summary>
        public string Cached_DeploymentCfgFileName = "";
        public string Cached_UserCfgFileName_Global = "";
        public string Cached_UserCfgFileName_User = "";
    }
}
