/*
 * Builds the solution folder tree from properties in two passes: ProcessFolders makes a Folder for
 * each path in package.sln.folders and for each of its parent paths, then ProcessProjects fills
 * each folder with the GUIDs of its packages' projects. ProcessProjects walks only the Folders
 * table, so it finds nothing unless ProcessFolders ran first. Folders keeps every folder by its
 * '/' separated path, and each parent also keeps its direct children.
 */
using System;
using System.Collections;
using NAnt.Core;
using NAnt.Core.Logging;

namespace DRASANEX.nantToVSTools
{
    /// <summary>
    /// The solution folders of a package, read from package.sln.folders:
    /// package.sln.folders.&lt;path&gt;.packages names the packages whose projects go into a folder,
    /// package.sln.folders.&lt;path&gt;.items the files shown as its solution items.
    /// </summary>
    public class SolutionFolders
    {
        public class Folder
        {
            public string Name;
            public string Guid;
            public ArrayList files = new ArrayList();
            public Hashtable children = new Hashtable();
            public ArrayList projects = new ArrayList();
        }

        // Key: folder path, Value: Folder; nested folders too
        public Hashtable Folders = new Hashtable();
        string mLogPrefix;

        public SolutionFolders(string logPrefix)
        {
            mLogPrefix = logPrefix;
        }

        public void ProcessFolders(Project project)
        {
            // Backslashes become '/' and outer slashes are trimmed, so "a\b\" and "/a/b" both give
            // the key "a/b".
            foreach (string path in NantToVSTools.TrimAndSplit(project.Properties["package.sln.folders"]))
                AddFolder(project, path.Replace('\\', '/').Trim('/'));
        }

        Folder AddFolder(Project project, string path)
        {
            Folder folder = (Folder)Folders[path];
            if (folder != null)
                return folder;

            folder = new Folder();
            folder.Name = path.Substring(path.LastIndexOf('/') + 1);
            // Made from the path alone, so a folder keeps the same GUID on each run.
            folder.Guid = NantToVSTools.MakeGUIDfromString(path);
            folder.files.AddRange(NantToVSTools.TrimAndSplit(project.Properties["package.sln.folders." + path + ".items"]));
            Folders[path] = folder;
            // Creates the parents by recursion: "a/b/c" adds "a/b", which adds "a", and each is
            // linked as a child of the one above.
            if (path.IndexOf('/') != -1)
                AddFolder(project, path.Substring(0, path.LastIndexOf('/'))).children[path] = folder;
            return folder;
        }

        public void ProcessProjects(Project project, Hashtable packageToProjectInfo)
        {
            foreach (DictionaryEntry entry in Folders)
            {
                Folder folder = (Folder)entry.Value;
                foreach (string package in NantToVSTools.TrimAndSplit(project.Properties["package.sln.folders." + entry.Key + ".packages"]))
                {
                    ArrayList projectInfos = (ArrayList)packageToProjectInfo[package];
                    if (projectInfos == null)
                    {
                        Log.WriteLine("{0}WARNING: solution folder '{1}' names package '{2}', which has no project in the solution.", mLogPrefix, entry.Key, package);
                        continue;
                    }
                    foreach (ProjectInfo info in projectInfos)
                        folder.projects.Add(info.GUID.Trim('{', '}'));
                }
            }
        }
    }
}
