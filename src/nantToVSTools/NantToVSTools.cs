using System;
using System.IO;
using System.Collections;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using NAnt.Core;
using DRASANEX.PackageSystem.PackageCore;

namespace DRASANEX.nantToVSTools
{
    /// <summary>
    /// String and path helpers shared by the nantToVSTools tasks.
    /// </summary>
    public class NantToVSTools
    {
        /// <summary>
        /// Splits a string into its white space separated words; null or blank gives an empty array.
        /// </summary>
        public static string[] TrimAndSplit(string value)
        {
            if (value == null || value.Trim().Length == 0)
                return new string[0];
            return Regex.Split(value.Trim(), @"\s+");
        }

        /// <summary>
        /// Trims white space and double quotes at both ends.
        /// </summary>
        public static string TrimBlanks(string value)
        {
            return value.Trim().Trim('"').Trim();
        }

        /// <summary>
        /// Trims white space at both ends, keeping the quotes.
        /// </summary>
        public static string TrimBlanksKeepQ(string value)
        {
            return value.Trim();
        }

        /// <summary>
        /// Returns the drive letter of a path ("C" for c:\x), or "" for a path without one.
        /// </summary>
        public static string GetDriveLetter(string path)
        {
            if (path != null && path.Length >= 2 && path[1] == ':' && Char.IsLetter(path[0]))
                return path.Substring(0, 1).ToUpper();
            return string.Empty;
        }

        // Splits a path into its folder names, with '.' and '..' resolved
        static ArrayList SplitPath(string path)
        {
            ArrayList parts = new ArrayList();
            foreach (string part in path.Replace('/', '\\').Split('\\'))
            {
                if (part == "." || (part.Length == 0 && parts.Count > 0))
                    continue;
                if (part == ".." && parts.Count > 1 && (string)parts[parts.Count - 1] != "..")
                    parts.RemoveAt(parts.Count - 1);
                else
                    parts.Add(part);
            }
            return parts;
        }

        /// <summary>
        /// Returns the path of file relative to dir, with '\' as separator; a folder, ending in a separator, keeps a trailing '\'.
        /// A file on another drive than dir stays absolute.
        /// </summary>
        public static string GetRelativeFileName(string file, string dir)
        {
            if (GetDriveLetter(file) != GetDriveLetter(dir))
                return file;
            ArrayList fileParts = SplitPath(file);
            ArrayList dirParts = SplitPath(dir);
            int common = 0;
            while (common < fileParts.Count && common < dirParts.Count &&
                String.Compare((string)fileParts[common], (string)dirParts[common], true) == 0)
                common++;
            if (common == 0)
                return file;

            StringBuilder relative = new StringBuilder();
            for (int i = common; i < dirParts.Count; i++)
                relative.Append(@"..\");
            for (int i = common; i < fileParts.Count; i++)
                relative.Append((string)fileParts[i]).Append('\\');
            if (relative.Length == 0)
                relative.Append(@".\");
            if (file.EndsWith(@"\") || file.EndsWith("/"))
                return relative.ToString();
            return relative.ToString(0, relative.Length - 1);
        }

        /// <summary>
        /// Returns the path of file relative to the project root, as a vcproj RelativePath wants it.
        /// </summary>
        public static string GetRelativeToProjectRoot(string file, string projectRoot)
        {
            string relative = GetRelativeFileName(file, projectRoot);
            if (relative.StartsWith("..") || Path.IsPathRooted(relative))
                return relative;
            return @".\" + relative;
        }

        /// <summary>
        /// Makes each rooted path of a separator separated list relative to dir, quoted when toQuote.
        /// </summary>
        public static string GetRelativeFilePaths(string value, string dir, char separator, bool toQuote)
        {
            string[] items = value.Split(separator);
            for (int i = 0; i < items.Length; i++)
            {
                string item = TrimBlanks(items[i]);
                if (item.Length > 0 && Path.IsPathRooted(item))
                {
                    item = GetRelativeFileName(item, dir);
                    items[i] = toQuote ? "\"" + item + "\"" : item;
                }
            }
            return String.Join(separator.ToString(), items);
        }

        /// <summary>
        /// Returns a table from drive letter to the longest common folder, ending in '\', of the paths on that drive.
        /// </summary>
        public static Hashtable CalculateCommonRoots(ICollection paths)
        {
            Hashtable roots = new Hashtable();
            foreach (string path in paths)
            {
                string drive = GetDriveLetter(path);
                string folder = path.Substring(0, path.Replace('/', '\\').LastIndexOf('\\') + 1);
                string root = (string)roots[drive];
                if (root == null)
                {
                    roots[drive] = folder;
                    continue;
                }
                int length = 0;
                for (int i = 0; i < root.Length && i < folder.Length && Char.ToLower(root[i]) == Char.ToLower(folder[i]); i++)
                {
                    if (root[i] == '\\' || root[i] == '/')
                        length = i + 1;
                }
                roots[drive] = root.Substring(0, length);
            }
            return roots;
        }

        /// <summary>
        /// Turns '/' into '\' in the value of a parameter that holds paths.
        /// </summary>
        public static string NormalizeParametersWithPathStrings(string name, string value, string[] names)
        {
            foreach (string pathName in names)
            {
                if (name == pathName || value.IndexOf(pathName) != -1)
                    return value.Replace('/', '\\');
            }
            return value;
        }

        /// <summary>
        /// Makes a GUID, in upper case and in braces, that depends only on the string.
        /// </summary>
        public static string MakeGUIDfromString(string value)
        {
            byte[] hash = new MD5CryptoServiceProvider().ComputeHash(Encoding.UTF8.GetBytes(value));
            return "{" + new Guid(hash).ToString().ToUpper() + "}";
        }

        /// <summary>
        /// Returns the Visual Studio project type GUID for a project file.
        /// </summary>
        public static string GetVSProjectTypeGUID(string path)
        {
            string extension = Path.GetExtension(path).ToLower();
            if (extension == ".vcproj")
                return "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}";
            if (extension == ".csproj")
                return "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}";
            throw new BuildException("Unknown Visual Studio project type: " + path);
        }

        /// <summary>
        /// Returns "7.1", "8.0" or "9.0" from the masterconfig version of package VisualStudio; "8.0" when none is listed.
        /// </summary>
        public static string GetVisualStudioVersion(Project project)
        {
            string version = PackageMap.Instance.GetMasterVersion("VisualStudio", project);
            if (version != null && version.StartsWith("7.1"))
                return "7.1";
            if (version != null && version.StartsWith("9.0"))
                return "9.0";
            return "8.0";
        }

        /// <summary>
        /// Returns the build folder of a config: ${package.builddir}\config.
        /// </summary>
        public static string package_configbuilddir(Project project, string config)
        {
            return project.Properties["package.builddir"] + @"\" + config;
        }

        /// <summary>
        /// True when every config of package.configs is a tool config (pc-vc-tool-debug).
        /// </summary>
        public static bool IsToolConfigBuild(string packageConfigs)
        {
            string[] configs = TrimAndSplit(packageConfigs);
            foreach (string config in configs)
            {
                if (Array.IndexOf(config.Split('-'), "tool") == -1)
                    return false;
            }
            return configs.Length > 0;
        }

        /// <summary>
        /// Writes the Perforce source control attributes on the VisualStudioProject element.
        /// </summary>
        public static void WritePerforceSettings(XmlTextWriter writer, string projectRoot, string packageRoot, string vcprojPath, string version)
        {
            writer.WriteAttributeString("SccProjectName", "Perforce Project");
            writer.WriteAttributeString("SccLocalPath", GetRelativeFileName(packageRoot, Path.GetDirectoryName(vcprojPath)).TrimEnd('\\'));
            writer.WriteAttributeString("SccProvider", "MSSCCI:Perforce SCM");
        }
    }
}
