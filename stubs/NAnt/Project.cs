// Stand-in for NAnt's NAnt.Core project model, written for this project (the real NAnt host is not available).
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

namespace NAnt.Core
{
    /// <summary>The state a build file shares with its tasks.</summary>
    public class Project
    {
        PropertyDictionary _properties = new PropertyDictionary();
        OptionSetDictionary _namedOptionSets = new OptionSetDictionary();
        FileSetDictionary _namedFileSets = new FileSetDictionary();
        string _baseDirectory = Environment.CurrentDirectory;

        public PropertyDictionary Properties { get { return _properties; } }
        public OptionSetDictionary NamedOptionSets { get { return _namedOptionSets; } }
        public FileSetDictionary NamedFileSets { get { return _namedFileSets; } }
        /// <summary>The build file's folder: the default base directory of filesets.</summary>
        public string BaseDirectory { get { return _baseDirectory; } set { _baseDirectory = value; } }

        /// <summary>Replaces each ${name} by the property's value; an undefined name is a BuildException.</summary>
        public string ExpandProperties(string text)
        {
            if (text == null)
                return null;
            return Regex.Replace(text, @"\$\{([^}]*)\}", delegate(Match match)
            {
                string name = match.Groups[1].Value.Trim();
                if (!_properties.Contains(name))
                    throw new BuildException("Property '" + name + "' has not been set.");
                return _properties[name];
            });
        }

        /// <summary>The expanded value of an attribute, null when it is absent.</summary>
        internal string GetAttribute(XmlElement element, string name)
        {
            if (!element.HasAttribute(name))
                return null;
            return ExpandProperties(element.GetAttribute(name));
        }
    }

    /// <summary>String values by name, enumerated as DictionaryEntry in the order first set.</summary>
    public class OptionDictionary : IEnumerable
    {
        Hashtable _values = new Hashtable();
        ArrayList _names = new ArrayList();

        /// <summary>The value, or null when missing.</summary>
        public string this[string name]
        {
            get { return (string)_values[name]; }
            set
            {
                if (!_values.Contains(name))
                    _names.Add(name);
                _values[name] = value;
            }
        }

        public bool Contains(string name)
        {
            return _values.Contains(name);
        }

        public IEnumerator GetEnumerator()
        {
            ArrayList entries = new ArrayList();
            foreach (string name in _names)
                entries.Add(new DictionaryEntry(name, _values[name]));
            return entries.GetEnumerator();
        }
    }

    public class PropertyDictionary : OptionDictionary
    {
    }

    /// <summary>Named sets; the indexers give null when missing.</summary>
    public class NamedSetDictionary
    {
        protected Hashtable _sets = new Hashtable();

        public bool Contains(string name)
        {
            return _sets.Contains(name);
        }
    }

    public class OptionSetDictionary : NamedSetDictionary
    {
        public OptionSet this[string name] { get { return (OptionSet)_sets[name]; } set { _sets[name] = value; } }
    }

    public class FileSetDictionary : NamedSetDictionary
    {
        public FileSet this[string name] { get { return (FileSet)_sets[name]; } set { _sets[name] = value; } }
    }

    /// <summary>Evaluates the 'if' and 'unless' conditions: only true and false.</summary>
    public static class Expression
    {
        public static bool Evaluate(string expression)
        {
            string text = expression == null ? "" : expression.Trim().ToLower();
            if (text == "true")
                return true;
            if (text == "false")
                return false;
            throw new BuildException("Cannot evaluate expression '" + expression + "': only true and false are supported.");
        }
    }

    /// <summary>Where a task is: the build file.</summary>
    public class Location
    {
        string _fileName;

        public Location(string fileName)
        {
            _fileName = fileName;
        }

        public string FileName { get { return _fileName; } }
    }

    /// <summary>A build error: the runner prints its message after BUILD FAILED.</summary>
    public class BuildException : Exception
    {
        Location _location;

        public BuildException(string message) : base(message)
        {
        }

        public BuildException(string message, Location location) : base(message)
        {
            _location = location;
        }

        public Location Location { get { return _location; } }
    }
}
