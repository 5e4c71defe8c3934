using System;
using System.IO;
using System.Collections;
using System.Text.RegularExpressions;
using NAnt.Core;
using NAnt.Core.Attributes;
using NAnt.Core.Types;

namespace DRASANEX.nantToVSTools
{
    /// <summary>
    /// The abstract class for a visual studio solution file which includes all basic information
    /// such as project settings and source code control settings.
    /// The actual implementation should be specific to individual visual studio versions.
    /// </summary>
	public abstract class ASolutionFile
    {
        #region Type declarations
        /// <summary>
        /// The delegate for parsing functions
        /// </summary>
        /// <param name="fileContent">The string containing the content of the solution file, it will be updated</param>
        public delegate void ParsingFuncs(ref string fileContent);

        /// <summary>
        /// The delegate for the functions of outputting global sections
        /// </summary>
        /// <param name="myWriter">The output stream to write to</param>
        public delegate void WritingFuncs(StreamWriter myWriter);
 
        /// <summary>
        /// The data structure for project configuration settings
        /// </summary>
        protected struct ProjectSection
        {
            /// <summary>
            /// The project GUID
            /// </summary>
            public string projGuid;
            /// <summary>
            /// The name of the project
            /// </summary>
            public string projName;
            /// <summary>
            /// The file name of the project to build, including the path
            /// </summary>
		    public string projVsProjLocation;
            /// <summary>
            /// The GUID of the project type
            /// </summary>
            public string projTypeGuid;
            /// <summary>
            /// True if all buildable solution config settings for this project have been identified
            /// </summary>
            public bool buildableConfigsCompleted;
            /// <summary>
            /// Identifiers of unknown build settings
            /// </summary>
            public string missedParentActiveBuildableConfigs;
            /// <summary>
            /// Solution configuration settings relevant to this project
            /// </summary>
            public Hashtable activeBuildableConfigs;
            /// <summary>
            /// Dependency project list
            /// </summary>
		    public Hashtable projDepList;

            /// <summary>
            /// Write the project section to the solution file
            /// </summary>
            /// <param name="sw">A StreamWriter object to write to</param>
            public void WriteProject(StreamWriter sw)
            {
                // The project is written only when all four identifying fields are non-empty.
                // projDepList must be non-null, because it is sorted without a check.
                if(projGuid != "" && projName != "" && projVsProjLocation != "" && projTypeGuid != "")
                {
                    // The parser stores GUIDs without braces, so the braces are added back here.
                    // For example, type GUID ABC becomes Project("{ABC}").
                    string projLine = "Project(\"{" + projTypeGuid + "}\") = \"" + projName + "\", \"" +
                        projVsProjLocation + "\", \"{" + projGuid + "}\"";

                    sw.WriteLine(projLine);
                    // The dependency section is always written, even when the list is empty.
                    sw.WriteLine("\tProjectSection(ProjectDependencies) = postProject");
                    ArrayList sortedKeys = ASolutionFile.SortCollection(projDepList.Keys);
                    foreach(string id in sortedKeys)
                    {
                        // Each dependency is written with the same GUID on both sides, which is
                        // the only form the parser accepts.
                        sw.WriteLine("\t\t{" + id + "} = {" + id + "}");
                    }
                    sw.WriteLine("\tEndProjectSection");
                    sw.WriteLine("EndProject");
                }
            }
        }

        /// <summary>
        /// The data structure for source code control setttings
        /// </summary>
        protected struct SccSettingSection
        {
            public string sccProjectUniqueName;
            public string sccProjectName;
            public string sccLocalPath;
            public string sccProvider;
            public string canCheckoutShared;
            public string sccProjectFilePathRelativizedFromConnection;

            /// <summary>
            /// Write source code control setting section
            /// </summary>
            /// <param name="sw">A StreamWriter object to write to</param>
            /// <param name="count">The integer value of SccNumberOfProjects</param>
            /// <param name="version">The version of visual studio solution file</param>
            public void WriteSccSettingSection(StreamWriter sw, string count, string version)
            {
                sw.WriteLine("\t\tSccProjectUniqueName{0} = {1}", count, sccProjectUniqueName);
                sw.WriteLine("\t\tSccProjectName{0} = {1}", count, sccProjectName);
                sw.WriteLine("\t\tSccLocalPath{0} = {1}", count, sccLocalPath);
                sw.WriteLine("\t\tSccProvider{0} = {1}", count, sccProvider);

                // CanCheckoutShared carries no index suffix and is written only for format 8.00.
                // The 8.00 parser expects it between SccProvider and
                // SccProjectFilePathRelativizedFromConnection.
                if(version.Equals("8.00"))
                {
                    sw.WriteLine("\t\tCanCheckoutShared = {0}", canCheckoutShared);
                }

                sw.WriteLine("\t\tSccProjectFilePathRelativizedFromConnection{0} = {1}",
                    count, sccProjectFilePathRelativizedFromConnection);
            }
        }

        /// <summary>
        /// The data structure for solution folder items in .NET2005
        /// </summary>
        protected class SolutionFolderItem
        {
            /// <summary>
            /// Unlike ProjectSection.projTypeGuid, this value already includes its braces, so
            /// WriteProject writes it as is.
            /// </summary>
            public const string projTypeGuid = "{2150E333-8FDC-42A3-9474-1A3956D46DE8}"; 

            /// <summary>
            /// The project GUID
            /// </summary>
            public string projGuid = "";

            /// <summary>
            /// The name of the project
            /// </summary>
            public string name = "";

            /// <summary>
            /// The collection of file names
            /// </summary>
            public ArrayList filePath = new ArrayList();
            /// <summary>
            /// Write the solution folder project section to the solution file
            /// </summary>
            /// <param name="sw">A StreamWriter object to write to</param>
            /// <param name="slnPath">The path of the solution file being written</param>
            public void WriteProject(StreamWriter sw, string slnPath)
            {
                string referencePath = Path.GetDirectoryName(slnPath);
                string slnFileName = Path.GetFileName(slnPath); 
                
                if(this.projGuid != "" && this.name != "")
                {
                    sw.WriteLine("Project(\"" + projTypeGuid + "\") = \"" +
                        this.name + "\", \"" + this.name + "\", \"{" + this.projGuid + "}\"");

                    // With an empty file list, only the Project and EndProject lines are written,
                    // with no SolutionItems section.
                    if(this.filePath.Count > 0)
                    {
                        sw.WriteLine("\tProjectSection(SolutionItems) = postProject");
                        foreach(string fileName in this.filePath)
                        {
                            string tempFileName = fileName;
                            string extension = Path.GetExtension(fileName);
                            
                            // A .vsmdi entry is renamed after the solution being written. For
                            // example, slnPath C:\a\Big.sln gives Big.vsmdi whatever the entry's
                            // own name was.
                            if(!string.IsNullOrEmpty(extension) && extension.Equals(".vsmdi"))
                            {
                                tempFileName = Path.ChangeExtension(slnFileName, "vsmdi");
                            }
                            else if(!string.IsNullOrEmpty(extension) && extension.Equals(".testrunconfig"))
                            {
                                // A .testrunconfig entry keeps only its file name, with no
                                // directory.
                                tempFileName = Path.GetFileName(tempFileName);
                            }
                            else
                            {
                                // All other entries are written relative to the directory of
                                // slnPath.
                                tempFileName = DRASANEX.nantToVSTools.NantToVSTools.GetRelativeFileName(tempFileName, referencePath);
                            }
                           
                            sw.WriteLine("\t\t" + tempFileName + " = " + tempFileName);
                        }

                        sw.WriteLine("\tEndProjectSection");
                    }
                    sw.WriteLine("EndProject");
                }                
                
            }

            /// <summary>
            /// Merge two <see cref="SolutionFolderItem"/> objects containing the same GUID
            /// </summary>
            /// <param name="other">The other <see cref="SolutionFolderItem"/> object which has the same GUID intended to merge</param>
            public void Append(SolutionFolderItem other)
            {
                // A null argument leaves this item unchanged.
                if(other != null)
                {
                    // sorted is a scratch copy used only for the binary search. filePath keeps its
                    // original order.
                    ArrayList sorted = new ArrayList(this.filePath);
                    sorted.Sort(new FilenameSorter());
                    foreach(string path in other.filePath)
                    {
                        //sorted holds the fileNames of filePath in FilenameSorter order for the binary search; filePath keeps its own order
                        int index = sorted.BinarySearch(path, new FilenameSorter());
                        if(index < 0)
                        {
                            // ~index turns BinarySearch's negative result into the insertion
                            // point, e.g. -3 gives 2. This keeps sorted ordered, so a repeated
                            // path later in other is also skipped.
                            sorted.Insert(~index, path);
                            // New paths go to the end of filePath. Duplicates already present in
                            // this.filePath are not removed.
                            this.filePath.Add(path);
                        }
                    }
                }
            }

        }
        #endregion

        #region Private and protected members

        /// <summary>
        /// A table of unit test sections
        /// </summary>
        protected static Hashtable unitTestSectionList = new Hashtable();

        /// <summary>
        /// A table of source code control settings
        /// </summary>
        protected static Hashtable srcCodeControlList = new Hashtable();

        /// <summary>
        /// A table of solution configuration settings
        /// </summary>
	    protected static Hashtable slnConfigList = new Hashtable();

        /// <summary>
        /// A table of project settings
        /// </summary>
	    protected static Hashtable slnProjList = new Hashtable();

        /// <summary>
        /// A table of project configuration settings
        /// </summary>
	    protected static Hashtable projConfigList = new Hashtable();

        /// <summary>
        /// A table of project configuration settings which have not enabled build
        /// </summary>
	    protected static Hashtable projConfigListNoBuild = new Hashtable();

        /// <summary>
        /// A table of project configuration settings with rwconfig versions
        /// </summary>
	    protected static Hashtable projConfigListWithRwconfigVersion = new Hashtable();

        /// <summary>
        /// A table of solution folder items
        /// </summary>
        protected static Hashtable solutionFolderItems = new Hashtable();

        /// <summary>
        /// A table of relation between nested project and its root folder/subfolder
        /// </summary>
        protected static Hashtable nestedProjects = new Hashtable();
 
        /// <summary>
        /// The path of the solution file
        /// </summary>
        protected string slnPath;

        /// <summary>
        /// The version of the solution file
        /// </summary>
		protected string slnVersion;

        /// <summary>
        /// The path to the solution file for merged result
        /// </summary>
        public static string finalSolutionFilePath;

        /// <summary>
        /// The name of the solution
        /// </summary>
        public static string packageName;

        #endregion

        #region Protected Methods
        /// <summary>
        /// Sort a collection
        /// </summary>
        /// <param name="collection">A collection intended to be sorted</param>
        /// <returns>A sorted collection</returns>
        protected static ArrayList SortCollection(ICollection collection)
        {
            // Items are ordered by the numeric value of their string hash codes, not by text. Two
            // items with equal hash codes make Hashtable.Add throw, and a non-string item makes
            // the foreach cast throw.
            ArrayList sorted = new ArrayList();
            ArrayList hashcodeList = new ArrayList();
            Hashtable hashcodeMapping = new Hashtable();

            foreach(string item in collection)
            {
                int hash = item.GetHashCode();
                hashcodeList.Add(hash);
                hashcodeMapping.Add(hash, item);
            }
            
            hashcodeList.Sort();

            foreach(int hash in hashcodeList)
            {
                sorted.Add(hashcodeMapping[hash]);
            }

            return sorted;
        }

        /// <summary>
        /// Get the full path of the file starting with .\ or ..\
        /// </summary>
        /// <param name="basePath">The root path intended to be inserted in front</param>
        /// <param name="fileNamePath">The file name intended to be inserted in the end</param>
        /// <returns>The full path contatenated with basePath/fileNamePath</returns>
        protected string GetFullPath(string basePath, string fileNamePath)
        {
            string slash = Path.DirectorySeparatorChar.ToString();
            string fileName = fileNamePath;
            string path = basePath;

            //Remove leading .\ .\\  ./ .//
            while(Regex.IsMatch(fileName, @"^\." + Regex.Escape(slash)))
            {
                fileName = Regex.Replace(fileName, @"^\." + Regex.Escape(slash), "");
            }

            // Leading .\ prefixes are stripped before ..\ prefixes are counted. A .\ that follows
            // a ..\ stays in fileName.
            int upLevel = 0;

            while (Regex.IsMatch(fileName, @"^\.\." + Regex.Escape(slash)))
            {
                fileName = Regex.Replace(fileName, @"^\.\." + Regex.Escape(slash), "");
                upLevel++;
            }

            // When upLevel exceeds the number of separators in path, the extra passes find no
            // match and leave path unchanged.
            while (upLevel > 0)
            {
                // Each pass removes the last separator and the segment after it. For example,
                // basePath C:\src\sln with ..\..\lib\a.csproj gives upLevel 2, path C:, and the
                // result C:\lib\a.csproj.
                path = Regex.Replace(path, @"\" + slash + @"[^\" + slash + @"]*$", "");
                upLevel--;
            }

            return path + slash + fileName;
        }

        /// <summary>
        /// Relativize the path against the final location of the solution file
        /// </summary>
        /// <param name="currentSlnPath">The current location of the solution file containing the relative path</param>
        /// <param name="currentFileNamePath">The relative path against currentSlnPath</param>
        /// <param name="doubleSlashSeparator">true if directory separator should be repeated</param>
        /// <returns>The path relative to the final location of solution file</returns>
        protected string GetRelativePathAgainstFinalSolutionPath(string currentSlnPath, string currentFileNamePath, bool doubleSlashSeparator)
        {
             // some older platform C# formats indicate backslashes twice
            currentFileNamePath = currentFileNamePath.Replace(@"\\", Path.DirectorySeparatorChar.ToString());
            // Doubled separators are collapsed before single ones are converted, so every
            // separator ends up as one platform separator. On Windows, a\\b/c becomes a\b\c.
            currentFileNamePath = currentFileNamePath.Replace(@"//", Path.DirectorySeparatorChar.ToString());

            currentFileNamePath = currentFileNamePath.Replace(@"\", Path.DirectorySeparatorChar.ToString());
            currentFileNamePath = currentFileNamePath.Replace(@"/", Path.DirectorySeparatorChar.ToString());

            currentSlnPath = currentSlnPath.Replace(@"\\", Path.DirectorySeparatorChar.ToString());
            currentSlnPath = currentSlnPath.Replace(@"//", Path.DirectorySeparatorChar.ToString());

            currentSlnPath = currentSlnPath.Replace(@"\", Path.DirectorySeparatorChar.ToString());
            currentSlnPath = currentSlnPath.Replace(@"/", Path.DirectorySeparatorChar.ToString());

            // A relative entry is first anchored at the directory of the solution it came from.
            // For example, slnPath C:\a\b\x.sln with ..\lib\p.csproj gives C:\a\lib\p.csproj.
            if( !Path.IsPathRooted(currentFileNamePath))
            {
                currentFileNamePath = GetFullPath(Path.GetDirectoryName(
                                        currentSlnPath),
                                        currentFileNamePath);                
            }

            // The result is relative to the directory of the static finalSolutionFilePath, which
            // must be set before any solution is parsed. Because of this, one project referenced
            // from solutions in different folders gets one identical path, and the duplicate
            // checks depend on that.
            string relativePath = DRASANEX.nantToVSTools.NantToVSTools.GetRelativeFileName(
                                    currentFileNamePath, 
                                    Path.GetDirectoryName(finalSolutionFilePath));

            // A path inside the final solution's folder gets a leading .\ so every result starts
            // with . or .., e.g. lib\p.csproj becomes .\lib\p.csproj.
            if(!relativePath.StartsWith(".."))
            {
                relativePath = "." + Path.DirectorySeparatorChar.ToString() + relativePath;
            }

            // SccLocalPath and SccProjectFilePathRelativizedFromConnection are stored with doubled
            // separators, so callers pass true for them. For example, .\lib\x becomes .\\lib\\x.
            if(doubleSlashSeparator)
            {
                relativePath = relativePath.Replace(Path.DirectorySeparatorChar.ToString(),
                                Path.DirectorySeparatorChar.ToString() + Path.DirectorySeparatorChar.ToString());
            }

            return relativePath;
        }

        /// <summary>
        /// Merge new list (e.g. project dependency list, solution folder item list, etc.) to 
        /// an existing list
        /// </summary>
        /// <param name="baseList">The list to be used as the base list</param>
        /// <param name="newList">The new list</param>
        /// <returns>A new list with items from both the supplied list</returns>
        protected Hashtable CombineHashtable(Hashtable baseList, Hashtable newList)
        {
            foreach(object id in newList.Keys)
            {
                // baseList is modified in place and returned. A key already in it keeps its value,
                // so for duplicates the first list wins and the value in newList is dropped.
                if(!baseList.Contains(id))
                {
                    baseList.Add(id, newList[id]);
                }
            }

            return baseList;
        }

        #endregion

        #region Abstract Methods
        /// <summary>
        /// Parse a solution file and return the ASolutionFile object if successful,
        /// otherwise return null.
        /// </summary>
        /// <returns>An ASolutionFile object containing basic file information such as
        /// project configuration and source control setting.
        /// For specific file content(e.g. project dependency list), they will have to
        /// be handled in the derived class.</returns>
        public abstract ASolutionFile ParseSolutionFile();

        /// <summary>
        /// Write the solution file based on the combined configuration settings
        /// </summary>
        /// <param name="startupProject">The identifier of the startup project</param>
        public abstract void WriteSolutionFile(string startupProject);

         /// <summary>
        /// Register handle functions for parsing and writing
        /// </summary>
        public abstract void RegisterMemberFuncs();
        #endregion

        /// <summary>
        /// Initialize collections
        /// </summary>
		public static void Initialize()
		{
            // Every table is static and shared by all instances, so each parsed solution file adds
            // to the same merge. Call this before a new merge, or entries from the previous merge
            // carry over.
            unitTestSectionList.Clear();
			srcCodeControlList.Clear();
			slnConfigList.Clear();
			slnProjList.Clear();
			projConfigList.Clear();
			projConfigListNoBuild.Clear();
			projConfigListWithRwconfigVersion.Clear();
			solutionFolderItems.Clear();
			nestedProjects.Clear();
		}

        /// <summary>
        /// Create an instance of the specific visual studio version and parse the 
        /// solution file
        /// </summary>
        /// <param name="version">The version number of visual studio</param>
        /// <param name="slnFullPath">The path to the solution file</param>
        /// <param name="rwconfigVersion">RWRevision condition for nunit</param>
        /// <returns>An instance of the derived ASolutionFile object</returns>
        public static ASolutionFile CreateInstance(string version, string slnFullPath, string rwconfigVersion)
        {
            // Versions are matched as exact strings, so "8.0" or "11.00" falls through to null.
            if (version.Equals("8.00"))
            {
                return new SolutionFileVs03(version, slnFullPath);
            }
            else if (version.Equals("9.00") || version.Equals("10.00"))
            {
                return new SolutionFileVs05(version, slnFullPath, rwconfigVersion);
            }


            // Callers must check for null when the version is not one of the three handled here.
            return null;
        }
    }
}
