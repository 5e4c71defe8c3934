// Stand-in for NAnt's option sets and file sets (NAnt.Core), written for this project (the real NAnt host is not available).
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

namespace NAnt.Core
{
    public class OptionSet
    {
        OptionDictionary _options = new OptionDictionary();

        public OptionDictionary Options { get { return _options; } }

        /// <summary>Adds the &lt;option name value/&gt; children (value attribute or inner text, expanded).</summary>
        public void Initialize(XmlElement element, Project project)
        {
            foreach (XmlNode node in element.ChildNodes)
            {
                XmlElement option = node as XmlElement;
                if (option == null)
                    continue;
                if (option.Name != "option")
                    throw new BuildException("Unknown element <" + option.Name + "> in <" + element.Name + ">.");
                string name = project.GetAttribute(option, "name");
                if (name == null)
                    throw new BuildException("<option> in <" + element.Name + "> needs a 'name'.");
                string value = project.GetAttribute(option, "value");
                _options[name] = value != null ? value : project.ExpandProperties(option.InnerText);
            }
        }
    }

    public class FileItem
    {
        string _fileName, _fullPath, _optionSetName;
        bool _asIs;

        public FileItem(string fileName, string fullPath, string optionSetName, bool asIs)
        {
            _fileName = fileName;
            _fullPath = fullPath;
            _optionSetName = optionSetName;
            _asIs = asIs;
        }

        /// <summary>The full path, or the name as written for an asis include.</summary>
        public string FileName { get { return _fileName; } }
        public string FullPath { get { return _fullPath; } }
        /// <summary>The include's optionset, or null.</summary>
        public string OptionSetName { get { return _optionSetName; } }
        public bool AsIs { get { return _asIs; } }
    }

    /// <summary>Files given by include and exclude patterns ('*' within a folder, '**' across folders).</summary>
    public class FileSet
    {
        string _baseDirectory;
        bool _failOnMissingFile = true;
        ArrayList _includes = new ArrayList();   // of object[] { pattern, asIs, optionSetName }
        ArrayList _excludes = new ArrayList();   // of string
        ArrayList _fileItems;

        /// <summary>The folder patterns are relative to; the current directory when null.</summary>
        public string BaseDirectory { get { return _baseDirectory; } set { _baseDirectory = value; _fileItems = null; } }
        /// <summary>When true (the default) an include naming a missing file is a BuildException.</summary>
        public bool FailOnMissingFile { get { return _failOnMissingFile; } set { _failOnMissingFile = value; _fileItems = null; } }

        public void Include(string pattern)
        {
            Include(pattern, false, null);
        }

        public void Include(string pattern, bool asIs, string optionSetName)
        {
            _includes.Add(new object[] { pattern, asIs, optionSetName });
            _fileItems = null;
        }

        public void Exclude(string pattern)
        {
            _excludes.Add(pattern);
            _fileItems = null;
        }

        /// <summary>The FileItems, in include order.</summary>
        public ArrayList FileItems
        {
            get
            {
                if (_fileItems == null)
                    _fileItems = Scan();
                return _fileItems;
            }
        }

        /// <summary>Reads basedir, failonmissing, &lt;includes name asis optionset/&gt; and &lt;excludes name/&gt; (expanded).</summary>
        public void Initialize(XmlElement element, Project project)
        {
            string baseDir = project.GetAttribute(element, "basedir");
            BaseDirectory = baseDir == null ? project.BaseDirectory : Path.Combine(project.BaseDirectory, Normalize(baseDir));
            string failOnMissing = project.GetAttribute(element, "failonmissing");
            if (failOnMissing != null)
                FailOnMissingFile = Expression.Evaluate(failOnMissing);
            foreach (XmlNode node in element.ChildNodes)
            {
                XmlElement child = node as XmlElement;
                if (child == null)
                    continue;
                string name = project.GetAttribute(child, "name");
                if (name == null)
                    throw new BuildException("<" + child.Name + "> in <" + element.Name + "> needs a 'name'.");
                if (child.Name == "includes")
                {
                    string asIs = project.GetAttribute(child, "asis");
                    Include(name, asIs != null && Expression.Evaluate(asIs), project.GetAttribute(child, "optionset"));
                }
                else if (child.Name == "excludes")
                    Exclude(name);
                else
                    throw new BuildException("Unknown element <" + child.Name + "> in <" + element.Name + ">.");
            }
        }

        ArrayList Scan()
        {
            Hashtable excluded = new Hashtable();
            foreach (string pattern in _excludes)
            {
                foreach (string path in Match(pattern, false))
                    excluded[path.ToLower()] = true;
            }
            ArrayList items = new ArrayList();
            Hashtable seen = new Hashtable();
            foreach (object[] include in _includes)
            {
                string pattern = (string)include[0];
                bool asIs = (bool)include[1];
                string optionSetName = (string)include[2];
                if (asIs && !HasWildcard(pattern))
                {
                    string fullPath = Path.GetFullPath(Path.Combine(BaseDir(), Normalize(pattern)));
                    if (!excluded.Contains(fullPath.ToLower()))
                        items.Add(new FileItem(pattern, fullPath, optionSetName, true));
                    continue;
                }
                foreach (string path in Match(pattern, _failOnMissingFile))
                {
                    if (excluded.Contains(path.ToLower()) || seen.Contains(path))
                        continue;
                    seen[path] = true;
                    items.Add(new FileItem(path, path, optionSetName, false));
                }
            }
            return items;
        }

        string BaseDir()
        {
            return Path.GetFullPath(_baseDirectory != null ? Normalize(_baseDirectory) : Environment.CurrentDirectory);
        }

        static string Normalize(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        }

        static bool HasWildcard(string pattern)
        {
            return pattern.IndexOf('*') != -1 || pattern.IndexOf('?') != -1;
        }

        /// <summary>The full paths of the files a pattern names, sorted.</summary>
        ArrayList Match(string pattern, bool failOnMissing)
        {
            char sep = Path.DirectorySeparatorChar;
            string full = Path.Combine(BaseDir(), Normalize(pattern));
            ArrayList result = new ArrayList();
            if (!HasWildcard(pattern))
            {
                full = Path.GetFullPath(full);
                if (File.Exists(full))
                    result.Add(full);
                else if (failOnMissing)
                    throw new BuildException("File '" + full + "' of the fileset does not exist.");
                return result;
            }
            // The folders before the first wildcard are the root; the rest is a regex of the paths below it.
            ArrayList parts = new ArrayList(full.Split(sep));
            int first = 0;
            while (!HasWildcard((string)parts[first]))
                first++;
            string root = Path.GetFullPath(string.Join(sep.ToString(), (string[])parts.GetRange(0, first).ToArray(typeof(string))) + sep);
            if (!root.EndsWith(sep.ToString()))
                root += sep;
            parts.RemoveRange(0, first);
            while (parts.Contains("") || parts.Contains("."))
                parts.Remove(parts.Contains("") ? "" : ".");
            string regex = "^";
            for (int i = 0; i < parts.Count; i++)
            {
                bool last = i == parts.Count - 1;
                if ((string)parts[i] == "**")
                    regex += last ? ".*" : "(.*/)?";
                else
                    regex += Regex.Escape((string)parts[i]).Replace(@"\*", "[^/]*").Replace(@"\?", "[^/]") + (last ? "" : "/");
            }
            if (!Directory.Exists(root))
                return result;
            Regex matcher = new Regex(regex + "$", RegexOptions.IgnoreCase);
            bool below = parts.Count > 1 || (string)parts[0] == "**";
            string[] files = Directory.GetFiles(root, "*", below ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                string fullPath = Path.GetFullPath(file);
                if (fullPath.StartsWith(root) && matcher.IsMatch(fullPath.Substring(root.Length).Replace(sep, '/')))
                    result.Add(fullPath);
            }
            return result;
        }
    }
}
