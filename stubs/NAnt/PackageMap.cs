// Stand-in for the Framework's package system (DRASANEX.PackageSystem.PackageCore), written for this project.
// It knows the packages of a masterconfig file:
// <project><masterversions><package name="..." version="..." buildable="..." autobuildclean="..."/></masterversions></project>
using System;
using System.Collections;
using System.Xml;
using NAnt.Core;

namespace DRASANEX.PackageSystem.PackageCore
{
    public class Release
    {
        string _name, _version, _buildable, _autoBuildClean;

        public Release(string name, string version, string buildable, string autoBuildClean)
        {
            _name = name;
            _version = version;
            _buildable = buildable;
            _autoBuildClean = autoBuildClean;
        }

        public string Name { get { return _name; } }
        public string Version { get { return _version; } }
        /// <summary>The buildable attribute, "true" when absent.</summary>
        public string Buildable { get { return _buildable; } }
        /// <summary>The autobuildclean attribute, "true" when absent.</summary>
        public string AutoBuildClean { get { return _autoBuildClean; } }
    }

    public class ReleaseCollection
    {
        ArrayList _releases = new ArrayList();

        public void Add(Release release)
        {
            _releases.Add(release);
        }

        /// <summary>The release of that name and version, or null.</summary>
        public Release FindByNameAndVersion(string name, string version)
        {
            foreach (Release release in _releases)
            {
                if (release.Name == name && release.Version == version)
                    return release;
            }
            return null;
        }
    }

    /// <summary>The packages of the masterconfig; with no masterconfig it knows no package.</summary>
    public class PackageMap
    {
        static PackageMap _instance = new PackageMap();

        Hashtable _masterVersions = new Hashtable();
        ReleaseCollection _releases = new ReleaseCollection();

        public static PackageMap Instance { get { return _instance; } }

        /// <summary>Loads a masterconfig file; null goes back to no masterconfig.</summary>
        public static void Init(string masterconfigPath)
        {
            PackageMap map = new PackageMap();
            if (masterconfigPath != null)
            {
                XmlDocument doc = new XmlDocument();
                try
                {
                    doc.Load(masterconfigPath);
                }
                catch (Exception e)
                {
                    throw new BuildException("Cannot load masterconfig '" + masterconfigPath + "': " + e.Message);
                }
                foreach (XmlElement package in doc.SelectNodes("/project/masterversions/package"))
                {
                    string name = package.GetAttribute("name");
                    string version = package.GetAttribute("version");
                    map._masterVersions[name] = version;
                    map._releases.Add(new Release(name, version, Flag(package, "buildable"), Flag(package, "autobuildclean")));
                }
            }
            _instance = map;
        }

        static string Flag(XmlElement package, string name)
        {
            return package.HasAttribute(name) ? package.GetAttribute(name) : "true";
        }

        public ReleaseCollection Releases { get { return _releases; } }

        /// <summary>The package's version in the masterconfig, or null when it is not listed.</summary>
        public string GetMasterVersion(string name, Project project)
        {
            return (string)_masterVersions[name];
        }
    }
}
