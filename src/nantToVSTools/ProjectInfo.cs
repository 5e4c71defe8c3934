/*
 * Reads a Visual Studio project file once, in the constructor, and keeps what a solution file
 * needs: the project GUID, its configuration|platform names and its source control local path. The
 * format is told apart by the root: a VisualStudioProject root with no CSHARP child is read as a
 * .vcproj, a CSHARP child of the root as a VS2003 C# project, and anything else as an
 * MSBuild-style project whose elements are found by local name. When every package config is a
 * tool config, the "-tools" twin of the file is read, while FileName keeps the name passed in.
 */
using System;
using System.IO;
using System.Collections;
using System.Text.RegularExpressions;
using System.Xml;
using NAnt.Core;

namespace DRASANEX.nantToVSTools
{
    /// <summary>
    /// What the solution needs to know of a .vcproj or .csproj file: its GUID, configurations and source control path.
    /// </summary>
    public class ProjectInfo
    {
        public string GUID;
        public string FileName;
        public string SlnRelFilePath;
        public string SccPath = "";
        public string SccProvider;
        public string SccProjectName;
        // Key: "config|platform"
        public Hashtable Configs = new Hashtable();
        // File names of the projects this one depends on
        public ArrayList Depends = new ArrayList();
        public bool IsEASharp;
        public bool IsCSharpUnitTest;

        public ProjectInfo(string fileName, string slnRelFilePath, string sccProvider, string sccProjectName, string version, string packageConfigs)
        {
            FileName = fileName;
            SlnRelFilePath = slnRelFilePath;
            SccProvider = sccProvider;
            SccProjectName = sccProjectName;

            string projectFile = fileName;
            // For example, proj\a.vcproj is read from proj\a-tools.vcproj; the file must exist or
            // Load throws.
            if (NantToVSTools.IsToolConfigBuild(packageConfigs))
                projectFile = Path.Combine(Path.GetDirectoryName(fileName), Path.GetFileNameWithoutExtension(fileName) + "-tools" + Path.GetExtension(fileName));

            XmlDocument doc = new XmlDocument();
            doc.Load(projectFile);
            XmlElement root = doc.DocumentElement;
            XmlNode csharp = root.SelectSingleNode("CSHARP");
            if (root.Name == "VisualStudioProject" && csharp == null)
            {
                // .vcproj
                GUID = root.GetAttribute("ProjectGUID");
                SccPath = root.GetAttribute("SccLocalPath");
                foreach (XmlElement config in root.SelectNodes("Configurations/Configuration"))
                    Configs[config.GetAttribute("Name")] = "";
            }
            else if (csharp != null)
            {
                // VS2003 .csproj
                GUID = ((XmlElement)csharp).GetAttribute("ProjectGuid");
                SccPath = ((XmlElement)csharp).GetAttribute("SccLocalPath");
                // VS2003 configs carry no platform, so a config named "Debug" is stored as
                // "Debug|.NET" to match the other formats' "config|platform" keys.
                foreach (XmlElement config in csharp.SelectNodes("Build/Settings/Config"))
                    Configs[config.GetAttribute("Name") + "|.NET"] = "";
            }
            else
            {
                // VS2005 .csproj
                XmlNode node = root.SelectSingleNode("//*[local-name()='ProjectGuid']");
                GUID = node == null ? "" : node.InnerText;
                node = root.SelectSingleNode("//*[local-name()='SccLocalPath']");
                SccPath = node == null ? "" : node.InnerText;
                foreach (XmlElement group in root.SelectNodes("*[local-name()='PropertyGroup'][@Condition]"))
                {
                    // From a condition such as " '$(Configuration)|$(Platform)' == 'Debug|AnyCPU'
                    // " the quoted text after == is kept, giving "Debug|AnyCPU"; groups without a
                    // '|' in that text add no config.
                    Match match = Regex.Match(group.GetAttribute("Condition"), @"==\s*'([^']*\|[^']*)'");
                    if (match.Success)
                        Configs[match.Groups[1].Value.Trim()] = "";
                }
            }
            // GUID is never null here, since GetAttribute and the node checks give "" when the
            // value is missing.
            if (GUID.Length == 0)
                throw new BuildException("Project file " + projectFile + " has no project GUID.");
        }
    }
}
