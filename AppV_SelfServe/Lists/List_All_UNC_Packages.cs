/*
 * Builds two lists of packages, one for App-V and one for MSIX/AppX, by scanning a folder tree or
 * a web directory listing for each configured root. The constructor chooses the scan for each
 * root. A path that starts with two backslashes is walked as a file share through ProcessDI, and
 * any other value is fetched as HTML pages through ProcessHtmlGroup_AppV or ProcessHtmlGroup_Msix.
 * For each package found, the zip is opened with SharpZipLib and its AppXManifest.xml is parsed by
 * ProcessAnAppVFile or ProcessAnMsixFile. The item is appended to pList_AppV or pList_Msix only
 * when that parse succeeds. Every Get method clears its list before filling it, and errors are
 * caught rather than thrown, so a bad file or folder only drops that entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;
using System.Xml;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using AppV_SelfServe.Classes;
using System.Windows;

namespace AppV_SelfServe.Lists
{
    /// <summary>
    /// Holds the two roots and the lists they produce. One instance runs its scans at once in the
    /// constructor, and the scans can be repeated later through the public Get methods.
    /// </summary>
    public class List_All_UNC_Packages
    {
        /// <summary>
        /// Filled by GetCollection_AppV or GetWebCollection_AppV. Each item carries the folder, the
        /// file names and the manifest data for one App-V package, and is added only after its
        /// manifest parsed without error.
        /// </summary>
        public List<PkgItemUNC_AppV> pList_AppV = new List<PkgItemUNC_AppV>();

        /// <summary>
        /// Root for App-V scans. A value beginning with two backslashes is treated as a file share;
        /// any other non-empty value is treated as the address of a web directory listing.
        /// </summary>
        private string _Path_AppV;
        /// <summary>
        /// Receives both .msix and .appx packages. In a folder scan each matching file becomes its
        /// own item; in a web scan one item is built per listing page.
        /// </summary>
        public List<PkgItemUNC_Msix> pList_Msix = new List<PkgItemUNC_Msix>();
        private string _Path_Msix;

        /// <summary>
        /// Scans run immediately, App-V first and MSIX second. A null or empty path skips that kind
        /// and leaves its list empty. DebugLevel is passed unchanged to whichever Get method runs.
        /// </summary>
        public List_All_UNC_Packages(string Path_AppV, string Path_Msix, int DebugLevel)
        {
            _Path_AppV = Path_AppV;
            _Path_Msix = Path_Msix;

            // AppV detect
            if (Path_AppV != null && Path_AppV.Length > 0)
            {
                // Check if Path begins with UNC char or not.  If not, assume URL.
                if (Path_AppV.StartsWith("\\\\"))
                {
                    // UNC Processing
                    GetCollection_AppV(DebugLevel);
                }
                else
                {
                    // Any value that is not in UNC form is crawled as a web directory listing,
                    // starting at the given address and descending through its subfolder links.
                    GetWebCollection_AppV(DebugLevel);
                }
            }
            
            // Msix detect
            if (Path_Msix != null && Path_Msix.Length > 0)
            {
                // Check if Path begins with UNC char or not.  If not, assume URL.
                if (Path_Msix.StartsWith("\\\\"))
                {
                    // UNC Processing
                    GetCollection_Msix(DebugLevel);
                }
                else
                {
                    // Same choice for the MSIX root: UNC form means a folder walk, anything else
                    // means a web listing crawl.
                    GetWebCollection_Msix(DebugLevel);
                }
            }
        }

        /// <summary>
        /// Only stores the new root. The list keeps its current contents until GetCollection_AppV
        /// or GetWebCollection_AppV runs again and rebuilds it from this path.
        /// </summary>
        public void SetNewUncPath_AppV(string Path_AppV)
        {
            _Path_AppV = Path_AppV;
        }

        /// <summary>
        /// Only stores the new root. pList_Msix is unchanged until GetCollection_Msix or
        /// GetWebCollection_Msix runs again.
        /// </summary>
        public void SetNewUncPath_Msix(string Path_Msix)
        {
            _Path_Msix = Path_Msix;
        }

        /// <summary>
        /// Clears the list and crawls the listing at the stored root. The result becomes false only
        /// when an exception reaches this catch. ProcessHtmlGroup_AppV catches its own fetch and
        /// parse errors, so those do not reach it.
        /// </summary>
        public bool GetWebCollection_AppV(int DebugLevel)
        {
            bool bResults = true;

            try
            {
                pList_AppV.Clear();

                // Subfolder links are recognised by the escaped &lt;dir&gt; text that precedes
                // them in the page source. The link text is captured as name and later appended to
                // the current address to descend one level.
                string RegExExpDir = "&lt;dir&gt; <A HREF=\\\"\\S+\">(?<name>\\S+)</A>";

                // Package and XML links are matched by the end of their href. The captured link
                // text, not the href, becomes the file name stored on the item.
                string RegExExpAppV =   "<A HREF=\\\"\\S+.appv\">(?<name>\\S+)</A>";
                string RegExExpXml  =   "<A HREF=\\\"\\S+.xml\">(?<name>\\S+)</A>";

                ProcessHtmlGroup_AppV(_Path_AppV, RegExExpDir, RegExExpAppV, RegExExpXml);
            }
            catch(Exception e)
            {
                MainWindow.DumpToEventlog(1, "GetCollection failure on App-V URL site: " + e.Message);
                bResults = false;
            }

            return bResults;
        }

        /// <summary>
        /// Same crawl as GetWebCollection_AppV, but for MSIX. The local variables keep their App-V
        /// names but hold the appx and msix link patterns, which fill the second and third pattern
        /// parameters of ProcessHtmlGroup_Msix.
        /// </summary>
        public bool GetWebCollection_Msix(int DebugLevel)
        {
            bool bResults = true;

            try
            {
                pList_Msix.Clear();

                string RegExExpDir = "&lt;dir&gt; <A HREF=\\\"\\S+\">(?<name>\\S+)</A>";
                string RegExExpAppV = "<A HREF=\\\"\\S+.appx\">(?<name>\\S+)</A>";
                string RegExExpXml = "<A HREF=\\\"\\S+.msix\">(?<name>\\S+)</A>";

                ProcessHtmlGroup_Msix(_Path_Msix, RegExExpDir, RegExExpAppV, RegExExpXml);
            }
            catch (Exception e)
            {
                MainWindow.DumpToEventlog(1, "GetCollection failure on Msix URL site: " + e.Message);
                bResults = false;
            }

            return bResults;
        }

        /// <summary>
        /// Fetches one listing page and collects all .appv links on it into a single item for that
        /// address. It attaches any config XML names, downloads the package to read its manifest
        /// and first icon, and then recurses into each subfolder link. The current page is finished
        /// before its children. Because each call has its own catch, a subfolder that fails to load
        /// does not stop its siblings.
        /// </summary>
        public void ProcessHtmlGroup_AppV(string url, string RegExExpDir, string RegExExpAppV, string RegExExpXml)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        // The whole page is read as text once, so the package, XML and directory
                        // patterns can each scan the same string.
                        string htmlFile = reader.ReadToEnd();

                        PkgItemUNC_AppV pAppV = null;

                        // Get all AppV files at current level.
                        Regex rAppV = new Regex(RegExExpAppV);
                        MatchCollection mcAppV = rAppV.Matches(htmlFile);
                        // An item exists for this page only when at least one package link was
                        // found. Without one, the config and download steps below are skipped, and
                        // only the subfolders are crawled.
                        if (mcAppV.Count > 0)
                        {
                            pAppV = new PkgItemUNC_AppV(url);

                            foreach (Match match in mcAppV)
                            {
                                if (match.Success)
                                {
                                    string sAppVFile = match.Groups["name"].ToString();
                                    pAppV.AddAppVName(sAppVFile);
                                    // Echoes each found name to the console; this output does not
                                    // affect the list.
                                    Console.WriteLine(match.Groups["name"]);
                                }
                            }
                        }
                        
                        // Check for Xml files at current level
                        if (pAppV != null)
                        { 
                            // Config files are examined only on pages that already have a package.
                            // Link text containing DeploymentConfig is filed as the deployment
                            // config and link text containing UserConfig as the user config. Other
                            // XML links are ignored, and the substring checks are case sensitive.
                            Regex rXml = new Regex(RegExExpXml);
                            MatchCollection mcXml = rXml.Matches(htmlFile);
                            if (mcXml.Count > 0)
                            {
                                foreach (Match match in mcXml)
                                {
                                    if (match.Success)
                                    {
                                        string sXmlFile = match.Groups["name"].ToString();
                                        if (sXmlFile.Contains("DeploymentConfig"))
                                        {
                                            pAppV.AddDepCfgName(sXmlFile);
                                        }
                                        else if (sXmlFile.Contains("UserConfig"))
                                        {
                                            pAppV.AddUserCfgName(sXmlFile);
                                        }
                                    }
                                }
                            }
                        }

                        // At this point, there is a .appv xml Collection at this level.  
                        // Crack open the .appv file and see if there is an icon in the manifest.
                        if (pAppV != null && pAppV.AppV_Filename != null)
                        {
                            // The download address is the page address, a slash and the stored
                            // package name. Subfolder addresses are built the same way further
                            // down.
                            string DL = pAppV.UNC_Folder + "/" + pAppV.AppV_Filename;

                            try
                            {
                                using (WebClient wc = new WebClient())
                                {
                                    // The package is copied fully into memory before ZipFile opens
                                    // it, because ZipFile needs a seekable stream to read the
                                    // archive directory and a web response stream cannot seek.
                                    Stream myStream = wc.OpenRead(DL);
                                    using (MemoryStream memStream = new MemoryStream())
                                    {
                                        byte[] buffer = new byte[4096];
                                        StreamUtils.Copy(myStream, memStream, buffer);

                                        using (ZipFile file = new ZipFile(memStream))
                                        {
                                            // The manifest is looked up by its exact entry name at
                                            // the root of the archive. Whether its parse succeeds
                                            // decides whether the item is added.
                                            ZipEntry entry = file.GetEntry("AppXManifest.xml");

                                            if (entry.IsCompressionMethodSupported())
                                            {
                                                using (Stream inStream = file.GetInputStream(entry))
                                                {
                                                    // Process XmlStream
                                                    if (ProcessAnAppVFile(pAppV, inStream, DL))
                                                    {
                                                        #region Pull Icon image

                                                        // Grab Icon
                                                        if (pAppV.Icons.Count > 0)
                                                        {
                                                            // Icon errors are caught here, so a package with a
                                                            // missing or unreadable icon is still listed, only
                                                            // without an image. Only the first icon path from
                                                            // the manifest is tried.
                                                            try
                                                            {
                                                                MainWindow.DumpToEventlog(7, "Try to find icon " + pAppV.Icons[0]);

                                                                ZipEntry pInEntry = null;

                                                                // The path built by ProcessAnAppVFile, with forward
                                                                // slashes and percent-encoded braces and spaces, is
                                                                // tried as an entry name first. The loop below
                                                                // compares each entry's Name with the same string.
                                                                pInEntry = file.GetEntry(pAppV.Icons[0]);

                                                                if (pInEntry == null)
                                                                {
                                                                    // Now must iterate and look for ending match.
                                                                    foreach (ZipEntry ze in file)
                                                                    {
                                                                        MainWindow.DumpToEventlog(7, "filename=" + ze.Name);

                                                                        if (ze.Name.Equals(pAppV.Icons[0]))
                                                                        {
                                                                            pInEntry = ze;
                                                                            MainWindow.DumpToEventlog(7, "icon match");
                                                                            break;
                                                                        }
                                                                    }
                                                                }

                                                                MainWindow.DumpToEventlog(7, "post match check");

                                                                if (pInEntry.IsCompressionMethodSupported())
                                                                {
                                                                    MainWindow.DumpToEventlog(7, "Try to stream icon");
                                                                    using (Stream inStream2 = file.GetInputStream(pInEntry))
                                                                    {
                                                                        MainWindow.DumpToEventlog(7, "Try to create memory icon");
                                                                        // OnLoad makes the decoder read every frame now,
                                                                        // while inStream2 and the archive are still open.
                                                                        // Both are disposed when their using blocks end,
                                                                        // before the bitmap is shown.
                                                                        IconBitmapDecoder ibd = new IconBitmapDecoder(inStream2, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);

                                                                        // Keeps the tallest frame no taller than 48. For
                                                                        // frames of height 16, 32, 48 and 256 the loop
                                                                        // settles on index 2. If every frame is taller than
                                                                        // 48, idxHiRes stays 0 and the first frame is used.
                                                                        int idxHiRes = 0;
                                                                        double maxResX = 0;
                                                                        for (int idx = 0; idx < ibd.Frames.Count; idx++)
                                                                        {
                                                                            double ResX = ibd.Frames[idx].Height;

                                                                            if (ResX > maxResX)
                                                                            {
                                                                                if (ResX <= 48)
                                                                                {
                                                                                    maxResX = ResX;
                                                                                    idxHiRes = idx;
                                                                                }
                                                                            }
                                                                        }

                                                                        BitmapSource bisource = ibd.Frames[idxHiRes];

                                                                        // The chosen frame is stored on the item as its
                                                                        // image source for display.
                                                                        pAppV.IconImageSource = bisource;
                                                                    }
                                                                }
                                                            }
                                                            catch (Exception e)
                                                            {
                                                                MainWindow.DumpToEventlog(5, "ERROR reading icon.  Name=" + pAppV.Icons[0] + " ERR=" + e.Message);
                                                            }
                                                        }
                                                        #endregion

                                                        // The item is added after the icon attempt whatever
                                                        // its outcome, because its manifest has already
                                                        // parsed.
                                                        pList_AppV.Add(pAppV);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            catch(Exception e)
                            {
                                MainWindow.DumpToEventlog(1, "Error Processing APPV file " + DL + " ERR=" + e.Message);
                            }
                        }

                        // Now, go get any sub directory AppV files.
                        Regex rDir = new Regex(RegExExpDir);
                        // Each directory link leads to a recursive fetch of the current address, a
                        // slash and the link text. This method sets no depth limit, so the crawl
                        // follows the listing as deep as it goes.
                        MatchCollection mcDir = rDir.Matches(htmlFile);
                        if (mcDir.Count > 0)
                        {
                            foreach (Match match in mcDir)
                            {
                                if (match.Success)
                                {
                                    Group g = match.Groups["name"];
                                    string url2 = url + "/" + g.ToString();
                                    ProcessHtmlGroup_AppV(url2, RegExExpDir, RegExExpAppV, RegExExpXml);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                string DebugHere = "XX = " + e.Message;
            }
        }

        /// <summary>
        /// Runs the same page crawl as ProcessHtmlGroup_AppV, but for MSIX, and without config
        /// files or icon extraction. Appx and msix links name the package for the page, the
        /// downloaded package's manifest decides whether it is listed, and subfolders are then
        /// crawled the same way.
        /// </summary>
        public void ProcessHtmlGroup_Msix(string url, string RegExExpDir, string RegExExpAppX, string RegExExpMsix)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        string htmlFile = reader.ReadToEnd();

                        PkgItemUNC_Msix pMsix = null;

                        // Get all Appx files at current level.
                        Regex rAppV = new Regex(RegExExpAppX);
                        MatchCollection mcAppV = rAppV.Matches(htmlFile);
                        // An item for this page address is created when any appx link is present,
                        // and every appx name found is added to it.
                        if (mcAppV.Count > 0)
                        {
                            pMsix = new PkgItemUNC_Msix(url);

                            foreach (Match match in mcAppV)
                            {
                                if (match.Success)
                                {
                                    string x = match.Groups["name"].ToString();
                                    pMsix.AddMsixFileName(x);
                                }
                            }
                        }

                        // Get all Msix files at current level.
                        Regex rMsix = new Regex(RegExExpMsix);
                        MatchCollection mcMsix = rMsix.Matches(htmlFile);
                        if (mcMsix.Count > 0)
                        {
                            pMsix = new PkgItemUNC_Msix(url);

                            foreach (Match match in mcMsix)
                            {
                                if (match.Success)
                                {
                                    string x = match.Groups["name"].ToString();
                                    pMsix.AddMsixFileName(x);
                                }
                            }
                        }

                        // At this point, there is a Msix xml Collection at this level.  
                        // Crack open the Msix file and see if there is an icon in the manifest.
                        if (pMsix != null && pMsix.Msix_Filename != null)
                        {
                            // As in the App-V crawl, the download address is the page address, a
                            // slash and the stored file name. The package is buffered in memory
                            // before ZipFile reads it.
                            string DL = pMsix.UNC_Folder + "/" + pMsix.Msix_Filename;

                            try
                            {
                                using (WebClient wc = new WebClient())
                                {
                                    Stream myStream = wc.OpenRead(DL);
                                    using (MemoryStream memStream = new MemoryStream())
                                    {
                                        byte[] buffer = new byte[4096];
                                        StreamUtils.Copy(myStream, memStream, buffer);

                                        using (ZipFile file = new ZipFile(memStream))
                                        {
                                            ZipEntry entry = file.GetEntry("AppXManifest.xml");

                                            if (entry.IsCompressionMethodSupported())
                                            {
                                                using (Stream inStream = file.GetInputStream(entry))
                                                {
                                                    // Process XmlStream
                                                    if (ProcessAnMsixFile(pMsix, inStream, DL))
                                                    {
                                                        // Only a manifest that parses without error puts the
                                                        // item in the list. The Logo paths collected from
                                                        // the manifest are stored but not read here.
                                                        pList_Msix.Add(pMsix);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                MainWindow.DumpToEventlog(1, "Error Processing Msix file " + DL + " ERR=" + e.Message);
                            }
                        }

                        // Now, go get any sub directory Msix files.
                        Regex rDir = new Regex(RegExExpDir);
                        // Subfolder links are followed recursively with the same three patterns,
                        // so each deeper page is scanned under the same rules.
                        MatchCollection mcDir = rDir.Matches(htmlFile);
                        if (mcDir.Count > 0)
                        {
                            foreach (Match match in mcDir)
                            {
                                if (match.Success)
                                {
                                    Group g = match.Groups["name"];
                                    string url2 = url + "/" + g.ToString();
                                    ProcessHtmlGroup_Msix(url2, RegExExpDir, RegExExpAppX, RegExExpMsix);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                string DebugHere = "XX = " + e.Message;
            }
        }

        /// <summary>
        /// Clears the list and walks the share tree from the stored root with only App-V matching
        /// turned on. Errors that escape the walk are logged at this level.
        /// </summary>
        public bool GetCollection_AppV(int DebugLevel)
        {
            bool bResults = true;
            
            try
            {
                pList_AppV.Clear();

                if (_Path_AppV != null && _Path_AppV.Length > 0)
                {
                    // Constructing a DirectoryInfo does not check that the folder exists. A
                    // missing or unreachable share shows up as an exception when ProcessDI
                    // enumerates it, and ProcessDI logs it.
                    DirectoryInfo di = new DirectoryInfo(_Path_AppV);

                    if (di != null)
                    {
                        ProcessDI(di, true, false);
                    }
                    else
                    {
                        MainWindow.DumpToEventlog(1, " AppV UNC Share: " + _Path_AppV + " does not exist.");
                    }
                }
            }
            catch (Exception e)
            {
                MainWindow.DumpToEventlog(1, "GetCollection failure on App-V UNC Share: " + e.Message);
            }
            
            return bResults;
        }

        /// <summary>
        /// Clears the MSIX list and walks the share tree from its root with only MSIX matching
        /// turned on. Failures are logged the same way as for App-V.
        /// </summary>
        public bool GetCollection_Msix(int DebugLevel)
        {
            bool bResults = true;
            
            try
            {
                pList_Msix.Clear();

                if (_Path_Msix != null && _Path_Msix.Length > 0)
                {
                    DirectoryInfo di = new DirectoryInfo(_Path_Msix);

                    if (di != null)
                    {
                        // The two flags select which kinds ProcessDI matches. Each Get method
                        // turns on just one kind, so the App-V list and the MSIX list are filled
                        // by separate walks.
                        ProcessDI(di, false, true);
                    }
                    else
                    {
                        MainWindow.DumpToEventlog(1, " Msix UNC Share: " + _Path_Msix + " does not exist.");
                    }
                }
            }
            catch (Exception e)
            {
                MainWindow.DumpToEventlog(1, "GetCollection failure on Msix UNC Share: " + e.Message);
            }
            
            return bResults;
        }

        /// <summary>
        /// Walks one folder: each file is checked against the enabled kinds, then each subfolder is
        /// processed recursively with the same flags. Unlike the web crawl, every matching file
        /// becomes its own item. An exception while enumerating this folder is logged once and
        /// skips the rest of it, including subfolders not yet visited. An error inside a single
        /// package is logged, and the walk continues with the next file.
        /// </summary>
        public void ProcessDI(DirectoryInfo folder, bool Look4AppV, bool Look4Msix)
        {
            try
            {
                foreach (FileInfo fi in folder.EnumerateFiles())
                {
                    if(Look4AppV)
                    {
                        PkgItemUNC_AppV pAppV = null;

                        // The extension is uppercased before the comparison, so .appv, .APPV and
                        // .AppV all match.
                        if (fi.Extension.ToUpper().EndsWith("APPV"))
                        {
                            pAppV = new PkgItemUNC_AppV(folder.FullName);

                            // Add App-V filename to list
                            pAppV.AddAppVName(fi.Name);
                        }

                        // At this point, there is a .appv xml Collection at this level.  
                        // Crack open the .appv file and see if there is an icon in the manifest.
                        if (pAppV != null && pAppV.AppV_Filename != null)
                        {
                            string sAppV_UNC_path = pAppV.UNC_Folder + "\\" + pAppV.AppV_Filename;
                            // Config files are looked for beside the package under its own base
                            // name. For App.appv the checks are for App_DeploymentConfig.xml and
                            // App_UserConfig.xml in the same folder. Unlike the web crawl, the
                            // full path is stored, not just the name.
                            string sDepCfgXmlFilename_UNC_Chk = sAppV_UNC_path.Substring(0, sAppV_UNC_path.LastIndexOf('.')) + "_DeploymentConfig.xml";
                            if (File.Exists(sDepCfgXmlFilename_UNC_Chk))
                            {
                                pAppV.AddDepCfgName(sDepCfgXmlFilename_UNC_Chk);
                            }

                            string sUserCfgXmlFilename_UNC_Chk = sAppV_UNC_path.Substring(0, sAppV_UNC_path.LastIndexOf('.')) + "_UserConfig.xml";
                            if (File.Exists(sUserCfgXmlFilename_UNC_Chk))
                            {
                                pAppV.AddUserCfgName(sUserCfgXmlFilename_UNC_Chk);
                            }

                            try
                            {
                                // ZipFile opens the share file directly. A file stream can already
                                // seek, so no in-memory copy is needed, and disposing releases the
                                // file handle.
                                using (ZipFile file = new ZipFile(sAppV_UNC_path))
                                {
                                    // AppXManifest.xml
                                    ZipEntry entry = file.GetEntry("AppXManifest.xml");

                                    if (entry.IsCompressionMethodSupported())
                                    {
                                        using (Stream inStream = file.GetInputStream(entry))
                                        {
                                            // Process XmlStream
                                            if (ProcessAnAppVFile(pAppV, inStream, sAppV_UNC_path))
                                            {
                                                // Logged only after a successful parse, together
                                                // with the config names found beside the package.
                                                MainWindow.DumpToEventlog(8, "AppV detected: " + pAppV.AppV_Filename + " dep=" + pAppV.DepCfg_Filename +
                                                    " user=" + pAppV.UserCfg_Filename);
                                                pList_AppV.Add(pAppV);
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                MainWindow.DumpToEventlog(1, "Error Processing APPV file " + sAppV_UNC_path + " ERR=" + e.Message);
                            }
                        }
                    }

                    if (Look4Msix)
                    {
                        PkgItemUNC_Msix pMsix = null;

                        // Both .msix and .appx files are accepted, case-insensitively, and both
                        // are parsed by the same MSIX manifest reader.
                        if (fi.Extension.ToUpper().EndsWith("MSIX") || fi.Extension.ToUpper().EndsWith("APPX"))
                        {
                            pMsix = new PkgItemUNC_Msix(folder.FullName);
                            pMsix.AddMsixFileName(fi.Name);
                        }

                        if (pMsix != null && pMsix.Msix_Filename != null)
                        {
                            // The full package path is built from the folder and the file name.
                            // That path is used both to open the archive and to name it in any
                            // error log.
                            string sMsix_UNC_path = pMsix.UNC_Folder + "\\" + pMsix.Msix_Filename;

                            try
                            {
                                using (ZipFile file = new ZipFile(sMsix_UNC_path))
                                {
                                    // AppXManifest.xml
                                    ZipEntry entry = file.GetEntry("AppXManifest.xml");

                                    if (entry.IsCompressionMethodSupported())
                                    {
                                        using (Stream inStream = file.GetInputStream(entry))
                                        {
                                            // Process XmlStream
                                            if (ProcessAnMsixFile(pMsix, inStream, sMsix_UNC_path))
                                            {
                                                pList_Msix.Add(pMsix);
                                            }
                                        }
                                    }
                                }
                            }
                            catch(Exception e)
                            {
                                MainWindow.DumpToEventlog(1, "Error Processing MSIX file " + sMsix_UNC_path + " ERR=" + e.Message);
                            }
                        }
                    }
                }

                // Now, go get any sub directory files.
                foreach (DirectoryInfo di1 in folder.EnumerateDirectories())
                {
                    // Subfolders are visited after all files of this folder, depth first. Each
                    // call catches its own errors, so one bad subfolder does not stop the others.
                    ProcessDI(di1, Look4AppV, Look4Msix);
                }
            }
            catch(Exception e)
            {
                MainWindow.DumpToEventlog(1, "ProcessDI failure: " + e.Message);
            }
        }

        /// <summary>
        /// Reads the manifest one node at a time and copies identity data, display name, icon paths
        /// and the sequencing architecture flag onto the item. Element names are compared in upper
        /// case with their prefix, so Icon and appv:Icon both match, but the same element under any
        /// other prefix would not. Returns false only when reading the XML itself fails; a single
        /// bad value is logged or ignored, and reading goes on.
        /// </summary>
        private bool ProcessAnAppVFile(PkgItemUNC_AppV item, Stream s, string URI)
        {
            bool bResult = true;

            try
            {
                using (XmlReader xr = XmlReader.Create(s))
                {
                    while (xr.Read())
                    {
                        switch (xr.NodeType)
                        {
                            case XmlNodeType.Element:   // The node is an element.
                                switch (xr.Name.ToUpper())
                                {
                                    case "PACKAGE":
                                        break;
                                    case "IDENTITY":
                                        if (xr.HasAttributes)
                                        {
                                            try
                                            {
                                                // Version comes from the Identity element;
                                                // GetAttribute gives null when the attribute is
                                                // absent.
                                                item.PkgInternal_Version = xr.GetAttribute("Version");
                                            }
                                            catch (Exception e)
                                            {
                                                MainWindow.DumpToEventlog(10, "AppXManifest:Identity.Version ERR=" + e.Message);
                                            }
                                            
                                            // appv:PackageId
                                            try { item.PkgInternal_IDGuid = xr.GetAttribute("appv:PackageId"); }catch { }
                                            // The package id can carry a different prefix than
                                            // appv. A missing or empty value therefore leads to a
                                            // second lookup under the auto-ns1 prefix.
                                            if (item.PkgInternal_IDGuid == null || item.PkgInternal_IDGuid.Length == 0)
                                            {
                                                try
                                                {
                                                    item.PkgInternal_IDGuid = xr.GetAttribute("auto-ns1:PackageId");
                                                }
                                                catch (Exception e)
                                                {
                                                    MainWindow.DumpToEventlog(10, "AppXManifest:Identity.PackageId ERR=" + e.Message);
                                                }
                                            }

                                            // appv:VersionId
                                            try { item.PkgInternal_VersionIDGuid = xr.GetAttribute("appv:VersionId"); } catch { }
                                            // The version id uses the same fallback: if nothing is
                                            // found under appv, the auto-ns1 prefix is tried.
                                            if (item.PkgInternal_VersionIDGuid == null || item.PkgInternal_VersionIDGuid.Length == 0)
                                            {
                                                try
                                                {
                                                    item.PkgInternal_VersionIDGuid = xr.GetAttribute("auto-ns1:VersionId");
                                                }
                                                catch (Exception e)
                                                {
                                                    MainWindow.DumpToEventlog(10, "AppXManifest:Identiry.VersionId ERR=" + e.Message);
                                                }
                                            }
                                        }
                                        break;
                                    case "DISPLAYNAME":
                                        try
                                        {
                                            // ReadInnerXml returns the element's content as markup
                                            // text and moves the reader past its end tag.
                                            item.PkgInternal_Name = xr.ReadInnerXml();
                                        }
                                        catch (Exception e)
                                        {
                                            MainWindow.DumpToEventlog(10, "AppXManifest:Identity.Name ERR=" + e.Message);
                                        }
                                        break;
                                    case "ICON":
                                    case "APPV:ICON":
                                        try
                                        {
                                            // Turn the manifest icon path into the matching entry name inside the package.
                                            string IconPath = xr.ReadInnerXml();
                                            // Quotes are removed first, so a quoted path is
                                            // rewritten the same way as an unquoted one.
                                            IconPath = IconPath.Replace("\"", "");
                                            if (IconPath.StartsWith("[{AppVPackageRoot}]"))
                                            {
                                                // The 19 characters of the [{AppVPackageRoot}] token
                                                // are replaced with Root. For example,
                                                // [{AppVPackageRoot}]\app.ico becomes Root\app.ico,
                                                // and later Root/app.ico.
                                                IconPath = "Root" + IconPath.Substring(19);
                                            }
                                            else
                                            {
                                                // Any other token is assumed to be bracketed in the
                                                // same way and moved under Root/VFS. The first two
                                                // characters are dropped, then the first closing
                                                // brace and the first closing bracket are removed.
                                                // For example, [{Folder}]\My App\a.ico becomes
                                                // Root/VFS/Folder\My App\a.ico.
                                                IconPath = "Root/VFS/" + IconPath.Substring(2);
                                                int idxBrace = IconPath.IndexOf("}");
                                                IconPath = IconPath.Substring(0, idxBrace) + IconPath.Substring(idxBrace + 1);
                                                int idxBracket = IconPath.IndexOf("]");
                                                IconPath = IconPath.Substring(0, idxBracket) + IconPath.Substring(idxBracket + 1);
                                            }
                                            // The path is rewritten with forward slashes, with
                                            // braces as %7B and %7D and spaces as %20. This is the
                                            // form the icon code then looks up as a zip entry
                                            // name. The example above ends as
                                            // Root/VFS/Folder/My%20App/a.ico.
                                            IconPath = IconPath.Replace('\\', '/');
                                            IconPath = IconPath.Replace("{", "%7B");
                                            IconPath = IconPath.Replace("}", "%7D");
                                            IconPath = IconPath.Replace(" ", "%20");
                                            // A trailing slash is removed, so the result names an
                                            // entry and not a folder.
                                            if (IconPath.EndsWith("/"))
                                            {
                                                IconPath = IconPath.Substring(0, IconPath.Length - 1);
                                            }
                                            // Each Icon element adds one path, but
                                            // ProcessHtmlGroup_AppV only ever reads Icons[0]. If a
                                            // path cannot be rewritten, the exception is swallowed
                                            // and no icon is added for that element.
                                            item.Icons.Add(IconPath);
                                        }
                                        catch { }
                                        break;
                                    case "TARGETOSES":
                                    case "APPV:TARGETOSES":
                                        // This denotes if the package was Sequenced on x64 platform (which is 90% of time).
                                        // prerequisites_SequencedOnX64
                                        try
                                        {
                                            if (xr.HasAttributes)
                                            {
                                                // Only the exact value x64, compared
                                                // case-sensitively, sets the flag. Any other value,
                                                // or a missing one, leaves the flag as it was.
                                                string TargetPlatform = xr.GetAttribute("SequencingStationProcessorArchitecture");
                                                if (TargetPlatform != null && TargetPlatform.Equals("x64"))
                                                {
                                                    item.prerequisites_SequencedOnX64 = true;
                                                }
                                            }
                                        }
                                        catch { }
                                        break;
                                } // End Switch xr.name
                                break;
                            case XmlNodeType.Attribute:
                                break;
                        } // End case node type
                    }

                    xr.Close();
                }
            }
            catch (Exception e)
            {
                // Malformed XML or a stream error ends up here, and the false result makes every
                // caller skip the package.
                MainWindow.DumpToEventlog(1, "Unexpected error reading manifest: " + e.Message);
                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// Reads an MSIX or AppX manifest one node at a time. It fills name, publisher, version,
        /// architecture flag, display names, logo paths and main package dependencies on the item.
        /// As in the App-V reader, names are matched in upper case with their prefix. Returns false
        /// only when reading the XML fails, and the caller then leaves the package out.
        /// </summary>
        private bool ProcessAnMsixFile(PkgItemUNC_Msix item, Stream s, string URI)
        {
            bool bResult = true;

            try
            {
                using (XmlReader xr = XmlReader.Create(s))
                {
                    while (xr.Read())
                    {
                        switch (xr.NodeType)
                        {
                            case XmlNodeType.Element:   // The node is an element.
                                switch (xr.Name.ToUpper())
                                {
                                    case "PACKAGE":
                                        break;
                                    case "IDENTITY":
                                        if (xr.HasAttributes)
                                        {
                                            try
                                            {
                                                // The Identity Name is stored as the internal name.
                                                // A failed read falls back to an empty string.
                                                item.PkgInternal_Name = xr.GetAttribute("Name");
                                            }
                                            catch
                                            {
                                                item.PkgInternal_Name = "";
                                            }

                                            try
                                            {
                                                item.PkgInternal_Publisher = xr.GetAttribute("Publisher");
                                            }
                                            catch (Exception e)
                                            {
                                                MainWindow.DumpToEventlog(10, "AppXManifest:Identity.Publisher ERR=" + e.Message);
                                            }

                                            try
                                            {
                                                item.PkgInternal_Version = xr.GetAttribute("Version");
                                            }
                                            catch (Exception e)
                                            {
                                                MainWindow.DumpToEventlog(10, "AppXManifest:Identity.Version ERR=" + e.Message);
                                            }

                                            try
                                            {
                                                // The flag is reset before the check. A missing
                                                // ProcessorArchitecture gives null, which makes
                                                // ToUpper throw into the catch, so the flag stays
                                                // false. The value X64 sets it in any letter case.
                                                item.prerequisites_SequencedOnX64 = false;
                                                if (xr.GetAttribute("ProcessorArchitecture").ToUpper().Equals("X64"))
                                                {
                                                    item.prerequisites_SequencedOnX64 = true;
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                MainWindow.DumpToEventlog(10, "AppXManifest:Identity.Version ERR=" + e.Message);
                                            }

                                            try
                                            {
                                                // The Identity Name also serves as the display name
                                                // until a later DisplayName element replaces it.
                                                item.PkgInternal_DisplayName = xr.GetAttribute("Name");
                                            }
                                            catch (Exception e)
                                            {
                                                MainWindow.DumpToEventlog(10, "AppXManifest:Identity.Version ERR=" + e.Message);
                                            }

                                        }
                                        break;
                                    case "DISPLAYNAME":
                                        try
                                        {
                                            // The DisplayName text is stored as the display name
                                            // and also passed to AddDisplayName for the item's own
                                            // record.
                                            item.PkgInternal_DisplayName = xr.ReadInnerXml();
                                            item.AddDisplayName(item.PkgInternal_DisplayName);
                                        }
                                        catch (Exception e)
                                        {
                                            MainWindow.DumpToEventlog(10, " AppXManifest:Identity.Name ERR=" + e.Message);
                                        }
                                        break;
                                    case "PUBLISHERDISPLAYNAME":
                                        try
                                        {
                                            // PublisherDisplayName is copied as raw inner content.
                                            // Any error is ignored, and the field keeps its
                                            // previous value.
                                            item.PkgInternal_PublisherDisplayName = xr.ReadInnerXml();
                                        }
                                        catch { }
                                        break;
                                    case "LOGO":
                                        try
                                        {
                                            // Logo paths only have backslashes changed to forward
                                            // slashes, with none of the token rewriting used for
                                            // App-V icons, before they are stored in Icons.
                                            string LogoPath = xr.ReadInnerXml();
                                            LogoPath = LogoPath.Replace('\\', '/');
                                            item.Icons.Add(LogoPath);
                                        }
                                        catch { }
                                        break;
                                    // Main package dependency elements under the uap4 to uap8
                                    // prefixes each add a required dependency built from their
                                    // Name attribute. The same element under any other prefix is
                                    // not matched and adds nothing.
                                    case "UAP4:MAINPACKAGEDEPENDENCY":
                                    case "UAP5:MAINPACKAGEDEPENDENCY":
                                    case "UAP6:MAINPACKAGEDEPENDENCY":
                                    case "UAP7:MAINPACKAGEDEPENDENCY":
                                    case "UAP8:MAINPACKAGEDEPENDENCY":
                                        try
                                        {
                                            if (xr.HasAttributes)
                                            {
                                                try
                                                {
                                                    string DepPkgFamName = xr.GetAttribute("Name");
                                                    item.Dependencies.Add(new UncItem_RequiredDependency_Msix(DepPkgFamName));
                                                }
                                                catch { }
                                            }
                                        }
                                        catch { }
                                        break;
                                } // End Switch xr.name
                                break;
                            case XmlNodeType.Attribute:
                                break;
                        } // End case node type
                    }

                    xr.Close();
                }
            }
            catch (Exception e)
            {
                // A read failure here makes the caller drop the package. Values already copied
                // onto the item before the failure stay on it.
                MainWindow.DumpToEventlog(1, "Unexpected error reading manifest: " + e.Message);
                bResult = false;
            }
            
            return bResult;
        }
    }
}
