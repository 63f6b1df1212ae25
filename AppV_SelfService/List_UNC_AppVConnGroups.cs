/*
 * Builds a list of App-V connection group definitions, the .AppG XML files, from either a UNC
 * folder or a web directory listing. The constructor picks the source by path prefix: a path
 * beginning with two backslashes is read as a folder, anything else is fetched over HTTP. Both
 * collectors clear pList_AppV, open each .AppG file as a stream and hand it to ReadAppVCGXML,
 * which fills the group's attributes and package entries. A file that cannot be opened or
 * downloaded is logged and left out while the rest keep loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AppV_SelfService
{
    public class List_UNC_AppVConnGroups
    {
        /// <summary>
        /// Holds the groups from the most recent collection; each Get method clears it first, so
        /// results from an earlier path do not pile up.
        /// </summary>
        public List<AppVConnGroupUNC> pList_AppV = new List<AppVConnGroupUNC>();
        private string _Path;
        public List_UNC_AppVConnGroups(int SessionId, string Path, int DebugLevel)
        {
            _Path = Path;
            // The source kind is chosen only here, at construction: a UNC path is read from disk,
            // any other path is requested over HTTP.
            if (Path.StartsWith(@"\\"))
            {
                GetCollection(SessionId, DebugLevel);
            }
            else
            {
                GetWebCollection(SessionId, DebugLevel);
            }
        }
        /// <summary>
        /// Only replaces the stored path; nothing reloads until GetCollection or GetWebCollection
        /// is called again, and the caller must pick the one that fits the new path's kind.
        /// </summary>
        public void SetNewUncPath(string Path)
        {
            _Path = Path;
        }
        public bool GetWebCollection(int SessionId, int DebugLevel)
        {
            bool RetVal = true;
            try
            {
                pList_AppV.Clear();
                // Matches anchors in an HTML directory listing whose target ends in AppG and
                // captures the link text as name, e.g. <A HREF="/CGs/Tools.AppG">Tools.AppG</A>
                // gives Tools.AppG; the pattern is case-sensitive, so lowercase tags do not match.
                string RegExpAppG = "<A HREF=\\\"\\S+.AppG\">(?<name>\\S+)</A>";
                ProcessHtmlGroup(SessionId, _Path, RegExpAppG);
            }
            catch (Exception e)
            {
                AppVSelfService.DumpToEventLog(1, AppVSelfService.PrintSessionId(SessionId) + " GetCollection failure on URL site: " + e.Message);
                RetVal = false;
            }
            return RetVal;
        }
        public void ProcessHtmlGroup(int SessionId, string url, string RegExpAppG)
        {
            try
            {
                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse())
                {
                    using (System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream()))
                    {
                        string All = reader.ReadToEnd();
                        System.Text.RegularExpressions.Regex getTAppGs = new System.Text.RegularExpressions.Regex(RegExpAppG);
                        System.Text.RegularExpressions.MatchCollection matches = getTAppGs.Matches(All);
                        if (matches.Count > 0)
                        {
                            foreach (System.Text.RegularExpressions.Match match in matches)
                            {
                                if (match.Success)
                                {
                                    string pkgName = "";
                                    pkgName = match.Groups["name"].ToString();
                                    AppVConnGroupUNC TheItem = new AppVConnGroupUNC(url, pkgName);
                                    // The file address is built from the link text, not the HREF:
                                    // a url ending in /CGs and the name A.AppG give
                                    // .../CGs/A.AppG.
                                    string webpath = url + "/" + pkgName;
                                    // get this sub-web page to check for errors
                                    try
                                    {
                                        using (System.Net.WebClient client = new System.Net.WebClient())
                                        {
                                            using (System.IO.Stream webStream = client.OpenRead(webpath))
                                            using (System.IO.MemoryStream memory = new System.IO.MemoryStream())
                                            {
                                                // The download is buffered in memory and rewound to
                                                // position 0; without the rewind the XmlReader would
                                                // start at the end and read nothing.
                                                webStream.CopyTo(memory);
                                                memory.Position = 0;
                                                ReadAppVCGXML(TheItem, memory);
                                                // The item is added only after the download
                                                // succeeds; a failed download is logged below and
                                                // the file is skipped.
                                                pList_AppV.Add(TheItem);
                                            }
                                        }
                                    }
                                    catch (Exception transferEX)
                                    {
                                        AppVSelfService.DumpToEventLog(1, AppVSelfService.PrintSessionId(SessionId) + " Error Processing APPG file " + webpath + " ERR=" + transferEX.Message);

                                    }

                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }
        public bool GetCollection(int SessionId, int DebugLevel)
        {
            bool RetVal = true;
            try
            {
                pList_AppV.Clear();

                // THIS IS FOR UNC Share pointed to folder

                System.IO.DirectoryInfo appv_dir = new System.IO.DirectoryInfo(_Path);
                if (appv_dir != null)
                {
                    AppVSelfService.DumpToEventLog(5, AppVSelfService.PrintSessionId(SessionId) + " Generate Connection Group File List on " + _Path);
                    int AppGfilecount = appv_dir.EnumerateFileSystemInfos("*.AppG", System.IO.SearchOption.AllDirectories).Count();
                    // Only files directly in the folder are read; subfolders are not walked here.
                    foreach (System.IO.FileInfo fi in appv_dir.EnumerateFiles())
                    {
                        // Upper-casing makes the test case-insensitive, so .appg and .AppG both
                        // qualify.
                        if (fi.Extension.ToUpper().EndsWith("APPG"))
                        {
                            AppVSelfService.DumpToEventLog(6, AppVSelfService.PrintSessionId(SessionId) + " Found file " + _Path + @"\" + fi.Name);
                            AppVConnGroupUNC TheItem = new AppVConnGroupUNC(_Path, fi.Name);

                            // An open failure is caught for each file on its own, so the remaining
                            // files still load.
                            string webpath = _Path + @"\" + fi.Name;
                            try
                            {
                                using (System.IO.FileStream memory = new System.IO.FileStream(webpath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                                {
                                    // ReadAppVCGXML swallows its own errors, so once the file
                                    // opens the item is always added, possibly with only some
                                    // fields filled.
                                    ReadAppVCGXML(TheItem, memory);
                                    pList_AppV.Add(TheItem);
                                    AppVSelfService.DumpToEventLog(6, AppVSelfService.PrintSessionId(SessionId) + " AppG file read, DisplayName=" + TheItem.DisplayName);
                                }
                            }
                            catch (Exception transferEX)
                            {
                                AppVSelfService.DumpToEventLog(1, AppVSelfService.PrintSessionId(SessionId) + " Error Processing APPG file " + _Path + @"\" + fi.Name + " ERR=" + transferEX.Message);

                            }
                        }
                    }

                }
                else
                {
                    AppVSelfService.DumpToEventLog(1, AppVSelfService.PrintSessionId(SessionId) + " App-V folder for CGs " + _Path + " does not exist.");
                }
            }
            catch (Exception e)
            {
                AppVSelfService.DumpToEventLog(1, AppVSelfService.PrintSessionId(SessionId) + " GetCollection failure on UNC Share: " + e.Message);
                RetVal = false;
            }
            return RetVal;
        }
        /// <summary>
        /// Streams the XML once and acts only on elements: AppConnectionGroup sets the group's id,
        /// version, priority and display name, and each Package appends one AppVCGItem. Names are
        /// compared upper-cased on LocalName, so tag case and prefix do not matter.
        /// </summary>
        private void ReadAppVCGXML(AppVConnGroupUNC TheGroup, System.IO.Stream filestream)
        {
            try
            {
                using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(filestream))
                {
                    while (reader.Read())
                    {
                        System.Xml.XmlNodeType nType = reader.NodeType;
                        if (nType == System.Xml.XmlNodeType.Element)
                        {
                            switch (reader.LocalName.ToUpper())
                            {
                                case "APPCONNECTIONGROUP":
                                    // GetAttribute returns null for a missing attribute, so the
                                    // field simply becomes null rather than throwing.
                                    try { TheGroup.AppConnectionGroupId = reader.GetAttribute("AppConnectionGroupId"); } catch { }
                                    try { TheGroup.VersionId = reader.GetAttribute("VersionId"); } catch { }
                                    try { TheGroup.Priority = reader.GetAttribute("Priority"); } catch { }
                                    try { TheGroup.DisplayName = reader.GetAttribute("DisplayName"); } catch { }
                                    break;
                                case "PACKAGE":
                                    AppVCGItem cgPkg = new AppVCGItem();
                                    try { cgPkg.DisplayName = reader.GetAttribute("DisplayName"); }
                                    catch { }
                                    try { cgPkg.PackageId = reader.GetAttribute("PackageId"); } catch { }
                                    // allows use of "best available version"
                                    try
                                    {
                                        // A missing VersionId makes the Equals call throw, and the
                                        // catch absorbs it, leaving IsOptionalPackageVersion
                                        // false.
                                        cgPkg.VersionId = reader.GetAttribute("VersionId");
                                        // APP-V uses "*" as a wildcard
                                        if (cgPkg.VersionId.Equals(@"*"))
                                        {
                                            cgPkg.IsOptionalPackageVersion = true;
                                        }
                                    }
                                    catch { }
                                    try
                                    {
                                        // Only a value equal to true in any case marks the package
                                        // optional; a missing attribute throws on ToUpper and is
                                        // absorbed, leaving the package non-optional.
                                        if (reader.GetAttribute("IsOptional").ToUpper().Equals("TRUE"))
                                        {
                                            cgPkg.IsOptionalPackage = true;
                                        }
                                    }
                                    catch { }
                                    // The package is added even when every attribute was missing,
                                    // so each Package element yields exactly one entry.
                                    TheGroup.Packages.Add(cgPkg);
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }
            }
            catch { }
        }

    }

}
