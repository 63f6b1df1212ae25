/*
 * Collects App-V packages from a store that is either a UNC share or a web server serving HTML
 * directory listings, and records each package's identity from the AppXManifest.xml inside its
 * .appv archive. The constructor picks the source by whether the path begins with two backslashes,
 * and fills pList_AppV straight away. Both sources walk folders recursively: ProcessDI for the
 * file system and ProcessHtmlGroup_AppV for web pages. Each builds one PkgItemUNC_AppV per folder
 * that holds an .appv file and hands the opened manifest stream to ProcessAnAppVFile. A package
 * enters the list only when its manifest parses without an exception.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Xml;

namespace AppV_SelfService
{
    public class List_UNC_AppVPackages
    {
        #region Class_Members

        /// <summary>
        /// Cleared at the start of each collection call. Entries appear in walk order, so a
        /// folder's package comes before those of its subfolders.
        /// </summary>
        public List<PkgItemUNC_AppV> pList_AppV = new List<PkgItemUNC_AppV>();
        /// <summary>
        /// Set by the constructor or SetNewUncPath_AppV and read by both collection methods. It may
        /// hold a UNC path or a URL.
        /// </summary>
        private string _Path_AppV;
        #endregion

        #region Constructor
        public List_UNC_AppVPackages(
            int SessionId,
            string Path_AppV,
            int DebugLevel
            )
        {
            _Path_AppV = Path_AppV;
            // A null or empty path leaves the list empty and issues no request.
            if (_Path_AppV != null && _Path_AppV.Length > 0)
            {
                AppVSelfService.DumpToEventLog(10, AppVSelfService.PrintSessionId(SessionId) + " List_AppVPackages from: " + _Path_AppV);

                // Any other path, including one starting with a drive letter, takes the web
                // branch.
                if (Path_AppV.StartsWith(@"\\"))
                {
                    GetCollection_AppV(SessionId, DebugLevel);
                }
                else
                {
                    GetWebCollection_AppV(SessionId, DebugLevel);
                }
            }
        }
        #endregion

        #region Support_Functions
        /// <summary>
        /// Only stores the path; nothing is reloaded until GetCollection_AppV or
        /// GetWebCollection_AppV is called. The caller must pick the method that matches the path's
        /// form.
        /// </summary>
        public void SetNewUncPath_AppV(string Path_AppV)
        {
            _Path_AppV = Path_AppV;
        }

        /// <summary>
        /// Get App-V pkgs from a URL site
        /// </summary>
        /// <param name="SessionId"></param>
        /// <param name="DebugLevel"></param>
        /// <returns></returns>
        public bool GetWebCollection_AppV(
            int SessionId,
            int DebugLevel
            )
        {
            bool retval = true;

            try
            {
                pList_AppV.Clear();

                // Each pattern captures the link text in the group called name, and that text is
                // later appended to the page URL, so the link text must equal the target's
                // relative name. The directory pattern requires the HTML-escaped dir marker before
                // the anchor, which is how a subfolder line is told apart from a file line.
                string AnchorForDir = @"&lt;dir&gt; <A HREF=\""\S+"">(?<name>\S+)</A>";
                string AnchorForAppV = @"<A HREF=\""\S+.appv"">(?<name>\S+)</A>";
                string AnchorForXml = @"<A HREF=\""\S+.xml"">(?<name>\S+)</A>";

                // ProcessHtmlGroup_AppV catches every exception itself, so failures while walking
                // the site are not reported through this return value.
                ProcessHtmlGroup_AppV(SessionId, _Path_AppV, AnchorForDir, AnchorForAppV, AnchorForXml);
            }
            catch (Exception e)
            {
                AppVSelfService.DumpToEventLog(1, AppVSelfService.PrintSessionId(SessionId) + " GetCollection failure on App-V URL site: " + e.Message);
                retval = false;
            }

            return retval;
        }

        // RECURSIVE FUNCTION
        public void ProcessHtmlGroup_AppV(
            int SessionId,
            string url,
            string RegExExpDir,
            string RegExExpAppV,
            string RegExExpXml
            )
        {
            // Fetches one listing page, reads its .appv and .xml links, loads the package manifest
            // from the web into memory, then recurses into every subfolder link. Any exception for
            // this page, such as an HTTP error, is swallowed without a log entry, so the page and
            // all folders below it are skipped.
            try
            {
                HttpWebRequest httpReq = (HttpWebRequest)WebRequest.Create(url);
                using (HttpWebResponse httpRes = (HttpWebResponse)httpReq.GetResponse())
                using (System.IO.StreamReader sr = new System.IO.StreamReader(httpRes.GetResponseStream()))
                {
                    // The whole page is held as one string, and all three patterns run over it.
                    String results = sr.ReadToEnd();

                    #region Find_AppV_files
                    PkgItemUNC_AppV item = null;
                    System.Text.RegularExpressions.Regex rex_AppV = new System.Text.RegularExpressions.Regex(RegExExpAppV);
                    System.Text.RegularExpressions.MatchCollection mc_AppV = rex_AppV.Matches(results);
                    // The item is created only when the page links at least one .appv file. Every
                    // match, including config-named ones, is passed to AddAppVName, so with
                    // several .appv links the resulting AppV_Filename depends on that method.
                    if (mc_AppV.Count > 0)
                    {
                        item = new PkgItemUNC_AppV(url);
                        foreach (System.Text.RegularExpressions.Match m in mc_AppV)
                        {
                            if (m.Success)
                            {
                                // The group holds the anchor's text, not its HREF value.
                                string fname = m.Groups["name"].ToString();
                                if (fname.Contains("DeploymentConfig"))
                                {
                                    item.AddDepCfgName(fname);
                                }
                                else if (fname.Contains("UserConfig"))
                                {
                                    item.AddUserCfgName(fname);
                                }
                                item.AddAppVName(fname);
                            }
                        }
                    }
                    // XML links are only considered for a folder that has a package; a folder with
                    // only .xml files contributes nothing.
                    if (item != null)
                    {
                        System.Text.RegularExpressions.Regex rex_Xml = new System.Text.RegularExpressions.Regex(RegExExpXml);
                        System.Text.RegularExpressions.MatchCollection mc_Xml = rex_Xml.Matches(results);
                        if (mc_Xml.Count > 0)
                        {
                            foreach (System.Text.RegularExpressions.Match m in mc_Xml)
                            {
                                if (m.Success)
                                {
                                    string fname = m.Groups["name"].ToString();
                                    // Names containing neither marker are ignored, and a name
                                    // containing both counts as a deployment config.
                                    if (fname.Contains("DeploymentConfig"))
                                    {
                                        item.AddDepCfgName(fname);
                                    }
                                    else if (fname.Contains("UserConfig"))
                                    {
                                        item.AddUserCfgName(fname);
                                    }
                                }
                            }
                        }
                    }

                    //  Get and Process XML from the APPV file
                    if (item != null && item.AppV_Filename != null)
                    {
                        // Open archive IN RAM and look for correct file within
                        // this version does not download the APPv file first. It reads it into into RAM
                        string URL = item.UNC_Folder + "/" + item.AppV_Filename;
                        try
                        {
                            using (WebClient wc = new WebClient())
                            {
                                // The package is downloaded whole into a MemoryStream because the
                                // zip reader needs a seekable stream, which a web response is not.
                                // A large package is therefore held fully in memory.
                                System.IO.Stream stIN = wc.OpenRead(URL);
                                using (System.IO.MemoryStream stRAM = new System.IO.MemoryStream())
                                {
                                    byte[] buffer = new byte[4096];
                                    ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(stIN, stRAM, buffer);

                                    using (ICSharpCode.SharpZipLib.Zip.ZipFile zf = new ICSharpCode.SharpZipLib.Zip.ZipFile(stRAM))
                                    {
                                        // GetEntry returns null when the archive has no
                                        // AppXManifest.xml, and the next call then throws. The
                                        // catch below logs that, and the package is left out.
                                        ICSharpCode.SharpZipLib.Zip.ZipEntry ze = zf.GetEntry("AppXManifest.xml");
                                        // An entry that uses a compression method the library
                                        // cannot read is skipped without a log entry.
                                        if (ze.IsCompressionMethodSupported())
                                        {
                                            using (System.IO.Stream xmlIN = zf.GetInputStream(ze))
                                            {
                                                // The item is added only after its manifest has been
                                                // read, so it carries the identity values filled in
                                                // by ProcessAnAppVFile.
                                                if (ProcessAnAppVFile(SessionId, item, xmlIN, URL))
                                                {
                                                    pList_AppV.Add(item);
                                                }
                                            }
                                        }

                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            AppVSelfService.DumpToEventLog(1, AppVSelfService.PrintSessionId(SessionId) + " Error Processing APPV file " +
                                URL + " ERR=" + ex.Message);
                        }
                    }

                    #endregion

                    #region Find_Dir_entries

                    // find all HTML entries that have nested html files
                    System.Text.RegularExpressions.Regex rex = new System.Text.RegularExpressions.Regex(RegExExpDir);
                    System.Text.RegularExpressions.MatchCollection mc = rex.Matches(results);
                    if (mc.Count > 0)
                    {
                        foreach (System.Text.RegularExpressions.Match m in mc)
                        {
                            if (m.Success)
                            {
                                System.Text.RegularExpressions.Group g;
                                g = m.Groups["name"];
                                // Subfolder URLs are built by appending the link text after a
                                // forward slash: a page at .../pkgs with link text App1 is
                                // followed as .../pkgs/App1.
                                string url2 = url + @"/" + g.ToString();
                                ProcessHtmlGroup_AppV(SessionId, url2, RegExExpDir, RegExExpAppV, RegExExpXml);
                            }
                        }
                    }
                    #endregion

                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Parses an incoming AppXManifest.xml stream taken from an App-V package
        /// </summary>
        /// <param name="SessionId"></param>
        /// <param name="item"></param>
        /// <param name="s"></param>
        /// <param name="URI"></param>
        /// <returns></returns>
        private bool ProcessAnAppVFile(
            int SessionId,
            PkgItemUNC_AppV item,
            System.IO.Stream s,
            string URI
            )
        {
            // Stays true unless the reader throws past the per-attribute handlers, for example on
            // malformed XML. Values already copied into item before that point are kept.
            bool retVal = true;

            try
            {
                using (XmlReader rdr = XmlReader.Create(s))
                {
                    // The reader walks every node in document order. Element names are upper-cased
                    // before matching, so case differences in the manifest do not matter, and a
                    // matching element at any depth is handled.
                    while (rdr.Read())
                    {
                        switch (rdr.NodeType)
                        {
                            case System.Xml.XmlNodeType.Element:
                                switch (rdr.Name.ToUpper())
                                {
                                    case "PACKAGE":
                                        break;
                                    case "IDENTITY":
                                        if (rdr.HasAttributes)
                                        {
                                            try
                                            {
                                                // GetAttribute returns null rather than throwing for
                                                // a missing attribute, so a manifest without Version
                                                // leaves PkgInternal_Version null.
                                                item.PkgInternal_Version = rdr.GetAttribute("Version");
                                            }
                                            catch (System.Exception Ex1)
                                            {
                                                AppVSelfService.DumpToEventLog(10, AppVSelfService.PrintSessionId(SessionId) + " AppXManifest:Identity.Version ERR=" + Ex1.Message);
                                            }

                                            try
                                            {
                                                // A prefixed name is matched with its prefix exactly
                                                // as written. The same attribute is therefore looked
                                                // for under appv first, and under auto-ns1 only when
                                                // that gives null or empty.
                                                item.PkgInternal_IDGuid = rdr.GetAttribute("appv:PackageId");
                                            }
                                            catch { }
                                            if (item.PkgInternal_IDGuid == null || item.PkgInternal_IDGuid.Length == 0)
                                            {
                                                try
                                                {
                                                    item.PkgInternal_IDGuid = rdr.GetAttribute("auto-ns1:PackageId");
                                                }
                                                catch (System.Exception Ex2)
                                                {
                                                    AppVSelfService.DumpToEventLog(10, AppVSelfService.PrintSessionId(SessionId) + " AppXManifest:Identity.PackageId ERR=" + Ex2.Message);
                                                }
                                            }

                                            try
                                            {
                                                item.PkgInternal_VersionIDGuid = rdr.GetAttribute("appv:VersionId");
                                            }
                                            catch { }

                                            if (item.PkgInternal_VersionIDGuid == null || item.PkgInternal_VersionIDGuid.Length == 0)
                                            {
                                                try
                                                {
                                                    item.PkgInternal_VersionIDGuid = rdr.GetAttribute("auto-ns1:VersionId");
                                                }
                                                catch (System.Exception Ex3)
                                                {
                                                    AppVSelfService.DumpToEventLog(10, AppVSelfService.PrintSessionId(SessionId) + " AppXManifest:Identiry.VersionId ERR=" + Ex3.Message);
                                                }
                                            }
                                        }
                                        break;
                                    case "DISPLAYNAME":
                                        try
                                        {
                                            // ReadInnerXml returns the element's content as text,
                                            // markup included, and moves the reader past the
                                            // element.
                                            item.PkgInternal_Name = rdr.ReadInnerXml();
                                        }
                                        catch (System.Exception e)
                                        {
                                            AppVSelfService.DumpToEventLog(10, AppVSelfService.PrintSessionId(SessionId) + " AppXManifest:Identity.Name ERR=" + e.Message);
                                        }
                                        break;
                                    case "TARGETOSES": // App-V 5.x
                                    case "APPV:TARGETOSES":
                                        // get the attribute SequencingStationProcessorArchitecture, it should be x64 for the x64 OS prerequisite
                                        try
                                        {
                                            if (rdr.HasAttributes)
                                            {
                                                // The flag is set only on an exact, case-sensitive
                                                // x64 value and is never cleared here, so any other
                                                // value leaves it at whatever the item already held.
                                                string TargetOS_SequenceArch = rdr.GetAttribute("SequencingStationProcessorArchitecture");
                                                if (TargetOS_SequenceArch != null && TargetOS_SequenceArch.Equals("x64"))
                                                {
                                                    item.prerequisites_SequencedOnX64 = true;
                                                }
                                            }
                                        }
                                        catch
                                        {

                                        }
                                        break;


                                    default:
                                        break;

                                }
                                break;
                            case System.Xml.XmlNodeType.Attribute:
                                break;

                            default:
                                break;
                        }
                    }
                    rdr.Close();
                }
            }
            catch (System.Exception e)
            {
                AppVSelfService.DumpToEventLog(1, AppVSelfService.PrintSessionId(SessionId) + " Unexpected error reading manifest: " + e.Message);
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Accepts a UNC directory path
        /// creates a collection of PkgItemUNC_AppV objects, alaos gets the XML from the temporary APPV file
        /// </summary>
        /// <param name="SessionId"></param>
        /// <param name="DebugLevel"></param>
        /// <returns></returns>
        public bool GetCollection_AppV(
            int SessionId,
            int DebugLevel
            )
        {
            // DirectoryInfo is created even for a path that does not exist, so a missing share
            // shows up only as ProcessDI's own log entry and this method still returns true. False
            // comes only from an exception outside ProcessDI, such as an invalid path.
            bool retval = true;
            try
            {
                pList_AppV.Clear();

                // verify UNC path exists
                if (_Path_AppV != null && _Path_AppV.Length > 0)
                {
                    System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(_Path_AppV);
                    if (di != null)
                    {
                        ProcessDI(SessionId, di);
                    }
                    else
                    {
                        AppVSelfService.DumpToEventLog(1, AppVSelfService.PrintSessionId(SessionId) + " App-V UNC Share: " + _Path_AppV + " does not exist.");
                    }
                }
            }
            catch (System.Exception e)
            {
                AppVSelfService.DumpToEventLog(1, AppVSelfService.PrintSessionId(SessionId) + " GetCollection failure on App-V UNC Share: " + e.Message);
                retval = false;
            }

            AppVSelfService.DumpToEventLog(10, AppVSelfService.PrintSessionId(SessionId) + " GetCollection_AppV done.");
            return retval;
        }

        /// <summary>
        /// Process a directory info object, recursively add content to the collection
        /// </summary>
        /// <param name="SessionId"></param>
        /// <param name="folder"></param>
        /// 
        public void ProcessDI(int SessionId, System.IO.DirectoryInfo folder)
        {
            // Each folder is handled on its own: its files decide whether it holds a package, then
            // every subfolder is visited recursively, so packages are listed parent first. An
            // exception anywhere in a folder, such as denied access while enumerating, is logged
            // and skips the rest of that folder and everything below it.
            try
            {
                string DepCfgXmlName = null;
                string UserCfgXmlName = null;
                PkgItemUNC_AppV item = null;

                foreach (System.IO.FileInfo f in folder.EnumerateFiles())
                {
                    // Extension includes the leading dot, and the upper-cased suffix test counts
                    // both .appv and .APPV. When a folder holds several .appv files, each one
                    // replaces the item, so the last one enumerated is kept, and the file system
                    // does not guarantee enumeration order.
                    if (f.Extension.ToUpper().EndsWith("APPV"))
                    {
                        AppVSelfService.DumpToEventLog(11, AppVSelfService.PrintSessionId(SessionId) + " Found App-V File: " + folder.FullName + "\\" + f.Name);
                        item = new PkgItemUNC_AppV(folder.FullName);
                        // The item's folder is the full folder path, which is later joined with a
                        // backslash and the file name to open the archive.
                        item.AddAppVName(f.Name);
                    }
                    else if (f.Extension.ToUpper().EndsWith("XML"))
                    {
                        AppVSelfService.DumpToEventLog(11, AppVSelfService.PrintSessionId(SessionId) + " Found XML File: " + folder.FullName + "\\" + f.Name);
                        // The same last-one-wins rule applies to config files, and a name
                        // containing both markers is recorded as both.
                        if (f.Name.ToUpper().Contains("DEPLOYMENTCONFIG")) { DepCfgXmlName = f.Name; }
                        if (f.Name.ToUpper().Contains("USERCONFIG")) { UserCfgXmlName = f.Name; }
                    }
                }

                // Config names are attached only when the folder also has an .appv file.
                if (item != null && item.AppV_Filename != null)
                {
                    if (DepCfgXmlName != null)
                    {
                        item.AddDepCfgName(DepCfgXmlName);
                    }
                    if (UserCfgXmlName != null)
                    {
                        item.AddUserCfgName(UserCfgXmlName);
                    }

                    // Open archive and look for correct file within
                    string URL = item.UNC_Folder + "\\" + item.AppV_Filename;
                    try
                    {
                        // The archive is opened directly from the share by path, not copied first.
                        // A failure to open it lands in the outer catch. A failure inside it,
                        // including a missing manifest entry that makes GetEntry return null,
                        // lands in the inner one.
                        using (ICSharpCode.SharpZipLib.Zip.ZipFile zf = new ICSharpCode.SharpZipLib.Zip.ZipFile(URL))
                        {
                            AppVSelfService.DumpToEventLog(11, AppVSelfService.PrintSessionId(SessionId) + " ZipDetail:" + zf.UseZip64.ToString() + " comment=" + zf.ZipFileComment);
                            try
                            {
                                ICSharpCode.SharpZipLib.Zip.ZipEntry ze = zf.GetEntry("AppXManifest.xml");
                                if (ze.IsCompressionMethodSupported())
                                {
                                    using (System.IO.Stream s = zf.GetInputStream(ze))
                                    {
                                        try
                                        {
                                            if (ProcessAnAppVFile(SessionId, item, s, URL))
                                            {
                                                // A package whose manifest fails to parse is logged
                                                // by ProcessAnAppVFile and is not listed.
                                                pList_AppV.Add(item);
                                            }

                                        }
                                        catch (Exception e1)
                                        {
                                            AppVSelfService.DumpToEventLog(1, AppVSelfService.PrintSessionId(SessionId) + " Unexpected error reading manifest: " + e1.Message);
                                        }
                                    }
                                }
                            }
                            catch (System.Exception Ex1)
                            {
                                AppVSelfService.DumpToEventLog(2, AppVSelfService.PrintSessionId(SessionId) + " Bad Package " + item.UNC_Folder + "\\" + item.AppV_Filename + " ERR=" + Ex1.Message);
                            }
                        }
                    }
                    catch (System.Exception Ex2)
                    {
                        AppVSelfService.DumpToEventLog(1, AppVSelfService.PrintSessionId(SessionId) + " Error Processing APPV file " +
                            item.UNC_Folder + "\\" + item.AppV_Filename + " ERR=" + Ex2.Message);
                    }
                }

                // Process sub folders
                foreach (System.IO.DirectoryInfo d in folder.EnumerateDirectories())
                {
                    // Each subfolder call has its own try, so one unreadable subfolder does not
                    // stop its siblings.
                    ProcessDI(SessionId, d);
                }
            }
            catch (Exception e2)
            {
                AppVSelfService.DumpToEventLog(1, AppVSelfService.PrintSessionId(SessionId) + " ProcessDI failure: " + e2.Message);
            }
        }
        #endregion
    }
}
