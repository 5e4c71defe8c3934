// Stand-in for the NAnt console runner, written for this project (the real NAnt host is not available).
// NAnt.exe -buildfile:FILE [-masterconfigfile:FILE] [-D:name=value]...
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Xml;
using NAnt.Core;
using NAnt.Core.Attributes;
using DRASANEX.PackageSystem.PackageCore;

namespace NAnt.Host
{
    /// <summary>Runs the top-level elements of a build file in order.</summary>
    public class Runner
    {
        Project _project = new Project();
        Hashtable _taskTypes = new Hashtable();      // task name -> Type
        Hashtable _commandLineNames = new Hashtable(); // -D: properties, not overwritten by <property>
        string _buildFile;

        public static int Main(string[] args)
        {
            try
            {
                new Runner().Run(args);
                Console.WriteLine("BUILD SUCCEEDED");
                return 0;
            }
            catch (Exception e)
            {
                while (e is TargetInvocationException && e.InnerException != null)
                    e = e.InnerException;
                Console.WriteLine("BUILD FAILED");
                Console.WriteLine(e is BuildException ? e.Message : e.ToString());
                return 1;
            }
        }

        void Run(string[] args)
        {
            foreach (string arg in args)
            {
                if (arg.StartsWith("-buildfile:"))
                    _buildFile = Path.GetFullPath(arg.Substring("-buildfile:".Length));
                else if (arg.StartsWith("-masterconfigfile:"))
                    PackageMap.Init(Path.GetFullPath(arg.Substring("-masterconfigfile:".Length)));
                else if (arg.StartsWith("-D:") && arg.IndexOf('=') > 3)
                {
                    int equals = arg.IndexOf('=');
                    string name = arg.Substring(3, equals - 3);
                    _project.Properties[name] = arg.Substring(equals + 1);
                    _commandLineNames[name] = true;
                }
                else
                    throw new BuildException("Unknown argument '" + arg + "'. Usage: NAnt.exe -buildfile:FILE [-masterconfigfile:FILE] [-D:name=value]...");
            }
            if (_buildFile == null)
                throw new BuildException("No -buildfile:FILE given.");
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.Load(_buildFile);
            }
            catch (Exception e)
            {
                throw new BuildException("Cannot load build file '" + _buildFile + "': " + e.Message);
            }
            if (doc.DocumentElement.Name != "project")
                throw new BuildException("The root element of '" + _buildFile + "' is not <project>.");
            _project.BaseDirectory = Path.GetDirectoryName(_buildFile);
            // Only top-level elements run, in document order. A <target> element is an unknown
            // element here and fails the build, whereas NAnt runs targets, the default or named
            // ones, after the top-level tasks.
            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                XmlElement element = node as XmlElement;
                if (element != null)
                    RunElement(element);
            }
        }

        void RunElement(XmlElement element)
        {
            string name = _project.GetAttribute(element, "name");
            if (element.Name == "property")
            {
                if (name == null)
                    throw new BuildException("<property> needs a 'name'.");
                string value = _project.GetAttribute(element, "value");
                if (!_commandLineNames.Contains(name))
                    _project.Properties[name] = value != null ? value : "";
            }
            else if (element.Name == "loadtasks")
                LoadTasks(_project.GetAttribute(element, "assembly"));
            else if (element.Name == "optionset")
            {
                if (name == null)
                    throw new BuildException("<optionset> needs a 'name'.");
                OptionSet optionSet = new OptionSet();
                optionSet.Initialize(element, _project);
                _project.NamedOptionSets[name] = optionSet;
            }
            else if (element.Name == "fileset")
            {
                if (name == null)
                    throw new BuildException("<fileset> needs a 'name'.");
                FileSet fileSet = new FileSet();
                fileSet.Initialize(element, _project);
                _project.NamedFileSets[name] = fileSet;
            }
            else if (_taskTypes.Contains(element.Name))
            {
                Task task = (Task)Activator.CreateInstance((Type)_taskTypes[element.Name]);
                task.Project = _project;
                task.Location = new Location(_buildFile);
                task.Initialize(element);
                task.Execute();
            }
            else
                throw new BuildException("Unknown element <" + element.Name + "> in '" + _buildFile + "'.");
        }

        void LoadTasks(string assemblyPath)
        {
            if (assemblyPath == null)
                throw new BuildException("<loadtasks> needs an 'assembly'.");
            string path = Path.GetFullPath(Path.Combine(_project.BaseDirectory, assemblyPath));
            Assembly assembly;
            try
            {
                assembly = Assembly.LoadFrom(path);
            }
            catch (Exception e)
            {
                throw new BuildException("Cannot load task assembly '" + path + "': " + e.Message);
            }
            foreach (Type type in assembly.GetTypes())
            {
                TaskNameAttribute taskName = (TaskNameAttribute)Attribute.GetCustomAttribute(type, typeof(TaskNameAttribute));
                if (taskName != null && typeof(Task).IsAssignableFrom(type) && !type.IsAbstract)
                    _taskTypes[taskName.Name] = type;
            }
        }
    }
}
