/*
 * Builds a list of MSIX and APPX packages found under one root location, which is either a UNC
 * share or a web folder listing. The constructor picks the source from the form of the path and
 * fills pList_Msix straight away. Both sources are walked folder by folder; each package is opened
 * as a zip archive and its AppXManifest.xml stream is handed to ProcessAnMsixFile, which copies
 * identity, display name and dependency data onto a PkgItemUNC_Msix. An item joins the list only
 * when its manifest is read without an exception, and failures are written to the event log
 * through AppVSelfService without stopping the rest of the walk.
 */
namespace AppV_SelfService
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Text.RegularExpressions;
    using System.Xml;
    using System.IO;
    using ICSharpCode.SharpZipLib.Zip;
    using ICSharpCode.SharpZipLib.Core;

    /// <summary>
    /// Results build up in pList_Msix; each Get...Collection call clears it first, so a second call
    /// replaces the list rather than adding to it.
    /// </summary>
    public class List_UNC_MsixPackages
    {
        /// <summary>
        /// Filled by the loaders with one entry per package whose manifest was read, in the order
        /// the walk reached them.
        /// </summary>
        public List<PkgItemUNC_Msix> pList_Msix = new List<PkgItemUNC_Msix>();

        /// <summary>
        /// Root that the loaders read: a UNC path starting with two backslashes, or a web URL.
        /// </summary>
        private string _Path_Msix;

        /// <summary>
        /// Loading happens inside the constructor, so the object is already filled, or left empty,
        /// when it returns. A null or empty path loads nothing.
        /// </summary>
        public List_UNC_MsixPackages(int SessionId, string Path_Msix, int DebugLevel)
        {
            this._Path_Msix = Path_Msix;

            // try to automatically determine if UNC or HTTP
            if ((this._Path_Msix != null) && (this._Path_Msix.Length > 0))
            {
                // Only the double-backslash prefix selects the share walker; anything else,
                // including a local path such as C:\pkgs, is requested as a URL.
                if (Path_Msix.StartsWith(@"\\"))
                {
                    this.GetCollection_Msix(SessionId, DebugLevel);
                }
                else
                {
                    this.GetWebCollection_Msix(SessionId, DebugLevel);
                }
            }
        }

        /// <summary>
        /// Only stores the new root; the list keeps its old contents until GetCollection_Msix or
        /// GetWebCollection_Msix is called again.
        /// </summary>
        public void SetNewUncPath_Msix(string Path_Msix)
        {
            this._Path_Msix = Path_Msix;
        }

        /// <summary>
        /// Returns false only when an exception escapes to this level; ProcessHtmlGroup_Msix
        /// catches its own errors, so an unreachable site still returns true with an empty list.
        /// </summary>
        public bool GetWebCollection_Msix(int SessionId, int DebugLevel)
        {
            bool result = true;
            try
            {
                // Clearing first means the list holds only what this call finds, even if the walk
                // stops early.
                this.pList_Msix.Clear();

                // The patterns target a server-generated directory listing: folders are anchors
                // preceded by the HTML-escaped "<dir>" marker, and packages are anchors whose href
                // ends in appx or msix. Each captures the link text in the "name" group, which
                // later becomes the folder or file name appended to the URL.
                string RegExExp_Directories = @"&lt;dir&gt; <A HREF=\""\S+"">(?<name>\S+)</A>";
                string RegExExp_Appx = @"<A HREF=\""\S+.appx"">(?<name>\S+)</A>";
                string RegExExp_Msix = @"<A HREF=\""\S+.msix"">(?<name>\S+)</A>";
                this.ProcessHtmlGroup_Msix(SessionId, this._Path_Msix, RegExExp_Directories, RegExExp_Appx, RegExExp_Msix);

            }
            catch (Exception ex)
            {
                AppV_SelfService.AppVSelfService.DumpToEventLog(1, AppV_SelfService.AppVSelfService.PrintSessionId(SessionId) + " GetCollection failure on MSIX URL site: " + ex.Message);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Depth-first walk of one listing page: packages on the page are read first, then each
        /// listed subfolder is walked by appending "/" and its link text to the current URL. Any
        /// exception for this URL, including an HTTP error on the request, ends this page without
        /// logging; the caller's loop then moves on to the next sibling folder.
        /// </summary>
        public void ProcessHtmlGroup_Msix(int SessionId, string url, string RegExExpDir, string RegExExpAppX, string RegExExpMsix)
        {
            // This routine will recursive walk a www url for content
            try
            {
                // The whole page is read into one string so all three patterns scan the same text.
                using (HttpWebResponse response = (HttpWebResponse)System.Net.WebRequest.Create(url).GetResponse())
                using (System.IO.StreamReader sr = new System.IO.StreamReader(response.GetResponseStream()))
                {
                    string responseText = sr.ReadToEnd();

                    // process any MSIX file found in WWW folder
                    PkgItemUNC_Msix newitem = null;
                    Regex r = null;

                    // detect appx files
                    r = new Regex(RegExExpAppX);
                    MatchCollection appxmc = r.Matches(responseText);
                    if (appxmc.Count > 0)
                    {
                        // The item's folder is the page URL itself, so the package URL is rebuilt
                        // below as url + "/" + file name.
                        newitem = new PkgItemUNC_Msix(url);
                        foreach (Match m in appxmc)
                        {
                            if (m.Success)
                            {
                                // The captured link text is used as it appears in the page,
                                // without URL decoding, as the file name.
                                Group g = m.Groups["name"];
                                if (g.ToString() != null)
                                {
                                    string listingFilename = g.ToString();
                                    newitem.AddMsixFileName(listingFilename);
                                    // skip this line for now as we will process these with the ZipInputStream outside the loop
                                }
                            }
                        }
                    }
                    r = new Regex(RegExExpMsix);
                    MatchCollection msixmc = r.Matches(responseText);
                    if (msixmc.Count > 0)
                    {
                        newitem = new PkgItemUNC_Msix(url);
                        foreach (Match m in msixmc)
                        {
                            if (m.Success)
                            {
                                Group g = m.Groups["name"];
                                if (g.ToString() != null)
                                {
                                    string listingFilename = g.ToString();
                                    newitem.AddMsixFileName(listingFilename);
                                    // skip this line for now as we will process these with the ZipInputStream outside the loop
                                }
                            }
                        }
                    }

                    // process an Appx or Msix file now
                    if ((newitem != null) && (newitem.Msix_Filename) != null)
                    {
                        string new_url = newitem.UNC_Folder + "/" + newitem.Msix_Filename;
                        try
                        {
                            using (WebClient client = new WebClient())
                            {
                                // The package is copied fully into memory because ZipFile reads
                                // the archive's central directory at the end of the file and needs
                                // a seekable stream, which a network response stream is not.
                                Stream s = client.OpenRead(new_url);
                                using (MemoryStream ms = new MemoryStream())
                                {
                                    // proviode at least 1024 bytes in the StreamUtils.Copy() bufferSize
                                    byte[] buffer = new byte[4096];
                                    StreamUtils.Copy(s, ms, buffer);

                                    using (ZipFile testFile = new ZipFile(ms))
                                    {
                                        // dare to assume the AppxManifest.xml filename is ok but also the ZipEntry.size
                                        ZipEntry testEntry = testFile.GetEntry("AppXManifest.xml");
                                        // The manifest entry is looked up by its exact name; when
                                        // the library cannot read the entry's compression method,
                                        // the package is left out of the list without a log entry.
                                        if (testEntry.IsCompressionMethodSupported())
                                        {
                                            using (Stream istream = testFile.GetInputStream(testEntry))
                                            {
                                                // The item joins the list only if its manifest was
                                                // read without an XML error.
                                                bool X2 = ProcessAnMsixFile(SessionId, newitem, istream, new_url);
                                                if (X2)
                                                {
                                                    pList_Msix.Add(newitem);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure downloading, opening or reading this one package is
                            // logged here, so the subfolder walk below still runs.
                            AppV_SelfService.AppVSelfService.DumpToEventLog(1, AppV_SelfService.AppVSelfService.PrintSessionId(SessionId) + " Error Processing APPV file " + new_url + " ERR=" + ex.Message);
                        }
                    }

                    // detect more directories
                    r = new Regex(RegExExpDir);
                    // Subfolders are walked after this page's packages, so a parent folder's
                    // packages appear in the list before those of its children.
                    MatchCollection mc = r.Matches(responseText);
                    if (mc.Count > 0)
                    {
                        foreach (Match m in mc)
                        {
                            if (m.Success)
                            {
                                Group g = m.Groups["name"];
                                if (g.ToString() != null)
                                {
                                    string new_url = url + "/" + g.ToString();
                                    ProcessHtmlGroup_Msix(SessionId, new_url, RegExExpDir, RegExExpAppX, RegExExpMsix);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns false only when setting up the walk throws, such as on an invalid path string;
        /// errors inside the folder walk are logged by ProcessDI and leave the result true.
        /// </summary>
        public bool GetCollection_Msix(int SessionId, int DebugLevel)
        {
            bool result = true;
            try
            {
                this.pList_Msix.Clear();
                if ((this._Path_Msix != null) && (this._Path_Msix.Length > 0))
                {
                    // Creating a DirectoryInfo does not check that the folder exists; a missing
                    // share shows up later as an enumeration exception, which ProcessDI logs as a
                    // ProcessDI failure.
                    DirectoryInfo di = new DirectoryInfo(this._Path_Msix);
                    if (di != null)
                    {
                        this.ProcessDI(SessionId, di);
                    }
                    else
                    {
                        AppV_SelfService.AppVSelfService.DumpToEventLog(1, AppV_SelfService.AppVSelfService.PrintSessionId(SessionId) + " MSIX Path " + this._Path_Msix + " does not exist.");
                    }
                }
            }
            catch (Exception ex)
            {
                AppV_SelfService.AppVSelfService.DumpToEventLog(1, AppV_SelfService.AppVSelfService.PrintSessionId(SessionId) + " GetCollection failure on MSIX UNC Share: " + ex.Message);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Recursive walk of a share: every file in the folder is checked first, then each
        /// subfolder is walked with this same method. An exception while enumerating a folder is
        /// logged and abandons the rest of that folder, while the caller's loop carries on with the
        /// next sibling.
        /// </summary>
        public void ProcessDI(int SessionId, DirectoryInfo folder)
        {
            try
            {
                foreach (FileInfo fi in folder.EnumerateFiles())
                {
                    PkgItemUNC_Msix newItem = null;

                    // The check is case-insensitive on the end of the extension, so .msix and
                    // .APPX match while .msixbundle and .appxbundle do not.
                    if (fi.Extension.ToUpper().EndsWith("MSIX") || fi.Extension.ToUpper().EndsWith("APPX"))
                    {
                        // Logged at level 11 for every package file found, before its archive is
                        // opened.
                        AppV_SelfService.AppVSelfService.DumpToEventLog(11, AppV_SelfService.AppVSelfService.PrintSessionId(SessionId) + " Found MSIX File: " + folder.FullName + @"\" + fi.Name);
                        // One item per package file; its folder is the directory's full path, so
                        // the archive path is rebuilt below with a backslash separator.
                        newItem = new PkgItemUNC_Msix(folder.FullName);
                        newItem.AddMsixFileName(fi.Name);
                    }

                    // handle msix files
                    if ((newItem != null) && (newItem.Msix_Filename) != null)
                    {
                        string uncPath = newItem.UNC_Folder + @"\" + newItem.Msix_Filename;
                        try
                        {
                            // The package is opened directly from the share path; if it cannot be
                            // opened as a zip, the outer handler logs the error at level 1.
                            using (ZipFile file = new ZipFile(uncPath))
                            {
                                // This inner handler covers the manifest lookup and stream
                                // opening, and logs at level 2 as a bad package so these cases
                                // stay apart from open failures.
                                try
                                {
                                    // dare to assume the AppxManifest.xml filename is ok but also the ZipEntry.size
                                    ZipEntry manifestEntry = file.GetEntry("AppXManifest.xml");
                                    if (manifestEntry.IsCompressionMethodSupported())
                                    {
                                        using (Stream stream = file.GetInputStream(manifestEntry))
                                        {
                                            // Only exceptions that escape ProcessAnMsixFile reach
                                            // this handler, since that method catches its own
                                            // reading errors.
                                            try
                                            {
                                                bool result = ProcessAnMsixFile(SessionId, newItem, stream, uncPath);
                                                if (result)
                                                {
                                                    pList_Msix.Add(newItem);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                AppV_SelfService.AppVSelfService.DumpToEventLog(1, AppV_SelfService.AppVSelfService.PrintSessionId(SessionId) + " Unexpected error reading manifest: " + ex.Message);
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    AppV_SelfService.AppVSelfService.DumpToEventLog(2, AppV_SelfService.AppVSelfService.PrintSessionId(SessionId) + " Bad Package " + newItem.UNC_Folder + @"\" + newItem.Msix_Filename + " ERR=" + ex.Message);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            AppV_SelfService.AppVSelfService.DumpToEventLog(1, AppV_SelfService.AppVSelfService.PrintSessionId(SessionId) + " Error Processing Msix file " + newItem.UNC_Folder + @"\" + newItem.Msix_Filename + " ERR=" + ex.Message);
                        }
                    }
                }


                // process other msix versions in this folder if possible
                foreach (DirectoryInfo di in folder.EnumerateDirectories())
                {
                    // Recursion depth follows the depth of the folder tree on the share.
                    this.ProcessDI(SessionId, di);
                }
            }
            catch (Exception ex)
            {
                AppV_SelfService.AppVSelfService.DumpToEventLog(1, AppV_SelfService.AppVSelfService.PrintSessionId(SessionId) + " ProcessDI failure: " + ex.Message);
            }
        }

        //	<Identity Name="Contoso.ContosoPDFApp" Publisher="CN=Contoso Software, O=Contoso Corporation, C=US" Version="1.0.0.0" ProcessorArchitecture="x86" />
        private bool ProcessAnMsixFile(int SessionId, PkgItemUNC_Msix item, Stream s, string URI)
        {
            // Reads the manifest forward only and fills item in place. The result starts as true
            // and turns false only when reading throws, for example on malformed XML; a manifest
            // with no Identity element still returns true, with this method setting no name or
            // version on the item.
            bool result = true;
            try
            {
                using (XmlReader reader = XmlReader.Create(s))
                {
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                // Element names are compared upper-cased and include any namespace
                                // prefix as written in the file, so matching depends on the prefix
                                // the manifest uses.
                                switch (reader.Name.ToUpper())
                                {
                                    case "PACKAGE":
                                        break;

                                    // Each Identity attribute is read on its own; GetAttribute
                                    // returns null for a missing attribute, so a package without
                                    // Version, for instance, still gets its other fields filled.
                                    case "IDENTITY":
                                        if (reader.HasAttributes)
                                        {
                                            try
                                            {
                                                item.PkgInternal_Name = reader.GetAttribute("Name");
                                            }
                                            catch (Exception ex)
                                            {
                                                AppV_SelfService.AppVSelfService.DumpToEventLog(10, AppV_SelfService.AppVSelfService.PrintSessionId(SessionId) + "Msix_AppXManifest:Identity.Name ERR=" + ex.Message);
                                            }

                                            try
                                            {
                                                string Publisher = reader.GetAttribute("Publisher");
                                            }
                                            catch (Exception ex)
                                            {
                                                AppV_SelfService.AppVSelfService.DumpToEventLog(10, AppV_SelfService.AppVSelfService.PrintSessionId(SessionId) + "Msix_AppXManifest:Identity.Publisher ERR=" + ex.Message);
                                            }

                                            try
                                            {
                                                item.PkgInternal_Version = reader.GetAttribute("Version");
                                            }
                                            catch (Exception ex)
                                            {
                                                AppV_SelfService.AppVSelfService.DumpToEventLog(10, AppV_SelfService.AppVSelfService.PrintSessionId(SessionId) + "Msix_AppXManifest:Identity.Version ERR=" + ex.Message);
                                            }

                                            try
                                            {
                                                item.PkgInternalArchitecture = reader.GetAttribute("ProcessorArchitecture");
                                            }
                                            catch (Exception ex)
                                            {
                                                AppV_SelfService.AppVSelfService.DumpToEventLog(10, AppV_SelfService.AppVSelfService.PrintSessionId(SessionId) + "Msix_AppXManifest:Identity.PackageId ERR=" + ex.Message);
                                            }
                                        }
                                        break;

                                    // Every element named DisplayName at any depth lands here, so
                                    // a later one overwrites an earlier one on the item.
                                    case "DISPLAYNAME":
                                        try
                                        {
                                            // ReadInnerXml returns the element's content as markup
                                            // and moves the reader past the element's end tag.
                                            item.PkgInternal_DisplayName = reader.ReadInnerXml(); // should be associate to the item.PkgInternal_Name
                                        }
                                        catch (Exception ex)
                                        {
                                            AppV_SelfService.AppVSelfService.DumpToEventLog(10, AppV_SelfService.AppVSelfService.PrintSessionId(SessionId) + " AppXManifest:Identity.Name ERR=" + ex.Message);
                                        }
                                        break;

                                    // support any version of the UAP DependenceType
                                    case "UAP4:MAINPACKAGEDEPENDENCY":
                                    case "UAP5:MAINPACKAGEDEPENDENCY":
                                    case "UAP6:MAINPACKAGEDEPENDENCY":
                                    case "UAP7:MAINPACKAGEDEPENDENCY":
                                    case "UAP8:MAINPACKAGEDEPENDENCY":
                                        // Only the prefixes uap4 to uap8 are recognised; each
                                        // matching element adds one dependency named by its Name
                                        // attribute, in document order, and repeated names are
                                        // kept.
                                        try
                                        {
                                            if (reader.HasAttributes)
                                            {
                                                try
                                                {
                                                    // A missing Name attribute yields null here, and
                                                    // that null is still passed to the dependency
                                                    // constructor.
                                                    string DependenceType = reader.GetAttribute("Name");
                                                    item.Dependencies.Add(new UncItem_RequiredDependency_Msix(DependenceType)); // should be associate to the item.PkgInternal_Name
                                                }
                                                catch { };
                                            }
                                        }
                                        catch { };
                                        break;


                                    default:
                                        break;
                                }
                                break;

                            case XmlNodeType.Attribute:
                                break;

                            default:
                                break;
                        }
                    }

                    reader.Close();
                }
            }
            catch (Exception ex)
            {
                // Fields assigned before the error stay on the item, but the false result keeps
                // the item out of the list.
                AppV_SelfService.AppVSelfService.DumpToEventLog(1, AppV_SelfService.AppVSelfService.PrintSessionId(SessionId) + " Unexpected error reading manifest: " + ex.Message);
                result = false;
            }

            return result;
        }

    }
}
