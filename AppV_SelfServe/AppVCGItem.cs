/*
 * Two plain data holders: AppVCGItem holds one package's name, IDs and optional flags, and
 * ConnGroupUNC_AppV pairs a folder and file name with descriptive strings and a list of such
 * items.
 */
namespace AppV_SelfServe
{
    public class AppVCGItem
    {
        public string DisplayName;
        public string PackageId;
        public string VersionId;
        public bool IsOptionalPackage;
        public bool IsOptionalPackageVersion;
    }

    public class ConnGroupUNC_AppV
    {
        public string FolderName { get; set; }
        public string Filename { get; set; }
        public string DisplayName { get; set; }
        public string AppConnectionGroupId { get; set; }
        public string VersionId { get; set; }
        public string Priority { get; set; }

        /// <summary>
        /// Created empty with each instance, so callers can add items without a null check.
        /// </summary>
        public System.Collections.Generic.List<AppVCGItem> Packages = new System.Collections.Generic.List<AppVCGItem>();

        /// <summary>
        /// Only the folder and file name are set here; the other properties stay null until
        /// assigned.
        /// </summary>
        public ConnGroupUNC_AppV(string urifolder, string filename)
        {
            FolderName = urifolder;
            Filename = filename;
        }
        public int CountOfPackages
        {
            get { return Packages.Count; }
        }

    }

}
