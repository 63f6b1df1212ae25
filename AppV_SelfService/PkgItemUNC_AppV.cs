/*
 * Holds the share folder, file names and internal identity strings of one App-V package, filled in
 * field by field after construction.
 */
namespace AppV_SelfService
{
    using System.Collections.Generic;

    public class PkgItemUNC_AppV
    {
        public string UNC_Folder;
        public string AppV_Filename;
        public string Msix_Filename;
        public string DepCfg_Filename;
        public string UserCfg_Filename;

        public string PkgInternal_Name;
        public string PkgInternal_Version;
        public string PkgInternal_IDGuid;
        public string PkgInternal_VersionIDGuid;

        /// <summary>
        /// Starts as an empty list, so icons can be added without a null check.
        /// </summary>
        public List<string> Icons = new List<string>();

        public bool prerequisites_SequencedOnX64;

        /// <summary>
        /// Only UNC_Folder is set here. Every other string stays null until it is assigned, and
        /// each Add method simply overwrites its field.
        /// </summary>
        public PkgItemUNC_AppV(string folder)
        {
            UNC_Folder = folder;
        }

        public void AddAppVName(string appvfilename)
        {
            this.AppV_Filename = appvfilename;
        }

        public void AddMsixName(string msixfilename)
        {
            this.Msix_Filename = msixfilename;
        }

        public void AddDepCfgName(string xmlfilename)
        {
            this.DepCfg_Filename = xmlfilename;
        }

        public void AddUserCfgName(string xmlfilename)
        {
            this.UserCfg_Filename = xmlfilename;
        }
    }
}
