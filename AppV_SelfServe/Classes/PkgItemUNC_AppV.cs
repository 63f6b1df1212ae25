/*
 * Describes one App-V package found in a share folder: the folder, the names of its package and
 * configuration files, fields for its internal name, version and ids, and its icons.
 */
using System.Collections.Generic;

namespace AppV_SelfServe.Classes
{
    public class PkgItemUNC_AppV
    {
        public string UNC_Folder;
        public string AppV_Filename;
        public string DepCfg_Filename;
        public string UserCfg_Filename;

        public string PkgInternal_Name;
        public string PkgInternal_Version;
        public string PkgInternal_IDGuid;
        public string PkgInternal_VersionIDGuid;

        public System.Windows.Media.ImageSource IconImageSource;

        public List<string> Icons = new List<string>();

        public bool prerequisites_SequencedOnX64;

        public PkgItemUNC_AppV(string folder)
        {
            UNC_Folder = folder;
        }

        /// <summary>
        /// Each Add method just stores the given file name and replaces any earlier one, so only
        /// the last call counts.
        /// </summary>
        public void AddAppVName(string appvfilename)
        {
            AppV_Filename = appvfilename;
        }

        public void AddDepCfgName(string xmlfilename)
        {
            DepCfg_Filename = xmlfilename;
        }

        public void AddUserCfgName(string xmlfilename)
        {
            UserCfg_Filename = xmlfilename;
        }
    }
}
