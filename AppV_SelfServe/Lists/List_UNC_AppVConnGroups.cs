/*
 * Builds the list of App-V connection groups found in the top folder of a share, reading every
 * .AppG file as XML. A path starting with two backslashes is enumerated as a file folder. Any
 * other path is fetched as an HTML page and scraped for .AppG links. Each file goes through
 * ReadFile, which adds one ConnGroupUNC_AppV per readable file to pList_AppV. A file that fails is
 * logged and skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;

namespace AppV_SelfServe.Lists
{
    /// <summary>
    /// The connection groups (.AppG files) in the top folder of the App-V share, a UNC path or a web site.
    /// </summary>
    public class List_UNC_AppVConnGroups
    {
        /// <summary>
        /// Filled only by ReadFile, in enumeration or link order. It stays empty if the folder or
        /// page can't be read.
        /// </summary>
        public List<ConnGroupUNC_AppV> pList_AppV = new List<ConnGroupUNC_AppV>();

        /// <summary>
        /// DebugLevel is accepted but not read here. Failures are logged rather than thrown, so
        /// callers always get an object and must check the list for content.
        /// </summary>
        public List_UNC_AppVConnGroups(string Path, int DebugLevel)
        {
            try
            {
                // A UNC path such as \\server\share lists files directly. Anything else is treated
                // as a URL whose response is a directory listing page.
                if (Path.StartsWith(@"\\"))
                {
                    foreach (FileInfo fi in new DirectoryInfo(Path).EnumerateFiles("*.AppG"))
                    {
                        // The full path is built with a backslash separator, so Path should not
                        // end in one or the result holds a doubled separator.
                        ReadFile(Path, fi.Name, Path + @"\" + fi.Name);
                    }
                }
                else
                {
                    using (WebClient client = new WebClient())
                    {
                        string listing = client.DownloadString(Path);
                        // The pattern is case-sensitive and expects uppercase A HREF tags with a
                        // quoted href ending in AppG. The captured name is the link text, not the
                        // href, and it is appended to Path with a forward slash.
                        foreach (Match match in new Regex("<A HREF=\\\"\\S+.AppG\">(?<name>\\S+)</A>").Matches(listing))
                        {
                            ReadFile(Path, match.Groups["name"].ToString(), Path + "/" + match.Groups["name"].ToString());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, including one thrown part-way through the loop, stops the scan
                // here. Groups already read stay in the list.
                MainWindow.DumpToEventlog(1, "GetCollection failure on ConnGroup share " + Path + ": " + e.Message);
            }
        }

        /// <summary>
        /// WebClient also serves UNC paths, so the same download code covers both kinds of source.
        /// folder and filename are kept on the group, and path is only the read location.
        /// </summary>
        private void ReadFile(string folder, string filename, string path)
        {
            try
            {
                ConnGroupUNC_AppV TheGroup = new ConnGroupUNC_AppV(folder, filename);
                using (WebClient client = new WebClient())
                using (XmlReader reader = XmlReader.Create(new MemoryStream(client.DownloadData(path))))
                {
                    // The reader walks every node in document order. Only element start tags are
                    // inspected, whatever their nesting depth.
                    while (reader.Read())
                    {
                        if (reader.NodeType != XmlNodeType.Element)
                        {
                            continue;
                        }
                        // Upper-casing makes the element match case-insensitive, for example
                        // appConnectionGroup or Package.
                        switch (reader.LocalName.ToUpper())
                        {
                            case "APPCONNECTIONGROUP":
                                // If more than one AppConnectionGroup element appears, the last
                                // one's attributes win. A missing attribute yields null.
                                TheGroup.AppConnectionGroupId = reader.GetAttribute("AppConnectionGroupId");
                                TheGroup.VersionId = reader.GetAttribute("VersionId");
                                TheGroup.Priority = reader.GetAttribute("Priority");
                                TheGroup.DisplayName = reader.GetAttribute("DisplayName");
                                break;
                            case "PACKAGE":
                                AppVCGItem cgPkg = new AppVCGItem();
                                cgPkg.DisplayName = reader.GetAttribute("DisplayName");
                                cgPkg.PackageId = reader.GetAttribute("PackageId");
                                cgPkg.VersionId = reader.GetAttribute("VersionId");
                                cgPkg.IsOptionalPackageVersion = "*".Equals(cgPkg.VersionId);   // App-V's "best available version"
                                // A missing IsOptional attribute gives null through ?., so the
                                // comparison is false. Only "true" in any case sets the flag.
                                cgPkg.IsOptionalPackage = "TRUE".Equals(reader.GetAttribute("IsOptional")?.ToUpper());
                                TheGroup.Packages.Add(cgPkg);
                                break;
                        }
                    }
                }
                // The group is added only after the whole file has parsed. An XML error jumps to
                // the catch and nothing from that file is kept.
                pList_AppV.Add(TheGroup);
                MainWindow.DumpToEventlog(6, "AppG file read, DisplayName=" + TheGroup.DisplayName);
            }
            catch (Exception ex)
            {
                MainWindow.DumpToEventlog(1, "Error Processing APPG file " + path + " ERR=" + ex.Message);
            }
        }
    }
}
