/*
 * Merges Visual Studio 2005/2008 format solution files into collections held in static members of
 * ASolutionFile, and writes one combined solution file from them. ParseSolutionFile reads a file
 * into one string, checks the format version and strips '#' lines, then runs the parse delegate
 * chain. Each parser extracts its section by regex, merges it into the shared collections and
 * deletes it from the string, so only the SolutionProperties block may remain. Parsing several
 * files adds to the same collections, and conflicting duplicates raise BuildException.
 * WriteSolutionFile sorts the collected keys, moves the startup project first, writes the header
 * and then runs the write delegate chain, which ends with the Global block.
 */
using System;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using NAnt.Core.Logging;
using NAnt.Core;
namespace DRASANEX.nantToVSTools {
    public class SolutionFileVs05:ASolutionFile {
        /// <summary>
        /// Multicast delegate chains filled by RegisterMemberFuncs. Their members run in the order
        /// they were added, and both parsing and writing rely on that order.
        /// </summary>
        ASolutionFile.WritingFuncs write;
        ASolutionFile.ParsingFuncs parse;
        /// <summary>
        /// Version tag recorded next to every project configuration this instance parses.
        /// ParseProjectConfigSection compares it with an earlier solution's tag ("2" or "1.x") to
        /// choose the error text for conflicting configurations.
        /// </summary>
        string rwcfgVersion="";
        /// <summary>
        /// Year written after "# Visual Studio" in the output header and used in the
        /// unsupported-section error. The constructor switches it to "2008" for format "10.00".
        /// </summary>
        string vsVersionName="2005";
        /// <summary>
        /// Sorted snapshots of the shared solution configurations, project configurations and
        /// project GUIDs, rebuilt at the start of WriteSolutionFile. The writers walk these lists
        /// instead of the hashtables, so the output order does not depend on hashtable enumeration.
        /// </summary>
        ArrayList sortedSlnConfigListKeys = new ArrayList();
        ArrayList sortedProjConfigListKeys = new ArrayList();
        ArrayList sortedSlnProjListKeys = new ArrayList();

        /// <summary>
        /// The delegates are registered here, so ParseSolutionFile finds a non-null chain on any
        /// instance built through this constructor. For example, version "9.00" keeps the header at
        /// "2005", while "10.00" writes "2008".
        /// </summary>
        public SolutionFileVs05(string version, string solutionPath, string rwconfigVersion) {
            slnVersion = version;
            slnPath = solutionPath;
            rwcfgVersion = rwconfigVersion;
            RegisterMemberFuncs();
            if (slnVersion == "10.00") {
                vsVersionName = "2008";
            }
        }

        /// <summary>
        /// Parsers run in this order. Solution folders must be removed before ParseProjectSections,
        /// because its generic Project pattern would otherwise read them as ordinary projects.
        /// ParseProjectConfigSection must come after ParseProjectSections, since it looks projects
        /// up in slnProjList by GUID to record their buildable configurations.
        /// </summary>
        public override void RegisterMemberFuncs() {
            parse = new ASolutionFile.ParsingFuncs(ParseSolutionItems);

            parse += new ASolutionFile.ParsingFuncs(ParseProjectSections);
            parse += new ASolutionFile.ParsingFuncs(ParseSourceCodeControlSection);
            parse += new ASolutionFile.ParsingFuncs(ParseSolutionConfigSection);
            parse += new ASolutionFile.ParsingFuncs(ParseProjectConfigSection);
            parse += new ASolutionFile.ParsingFuncs(ParseNestedFolders);
            parse += new ASolutionFile.ParsingFuncs(ParseUnitTestSection);

            // Output order is project entries, then solution folder entries, then
            // WriteUnitTestSection (which only copies files and writes nothing to the stream),
            // then the Global block.
            write = new WritingFuncs(WriteProjectSection);
            write += new ASolutionFile.WritingFuncs(WriteSolutionFolderItems);
            write += new ASolutionFile.WritingFuncs(WriteUnitTestSection);
            write += new ASolutionFile.WritingFuncs(WriteGlobalSection);
        }
        /// <summary>
        /// Emits nothing when there are no source control entries. Otherwise it writes the count
        /// and hands each entry a zero-based index, so the indexes follow the hashtable's
        /// enumeration order, not a sorted order.
        /// </summary>
        void WriteSourceCodeControlList(StreamWriter sw) {
            if (srcCodeControlList.Count != 0) {
                sw.WriteLine("\tGlobalSection(SourceCodeControl) = preSolution");
                sw.WriteLine("\t\tSccNumberOfProjects = {0}", srcCodeControlList.Count.ToString());
                int i = 0;
                foreach (ASolutionFile.SccSettingSection item in ASolutionFile.srcCodeControlList.Values) {
                    item.WriteSccSettingSection(sw, i.ToString(), slnVersion);
                    i++;
                }

                sw.WriteLine("\tEndGlobalSection");
            }
        }
        /// <summary>
        /// Only keys are stored for solution configurations, so each line maps a configuration to
        /// itself, e.g. "Debug|Win32 = Debug|Win32".
        /// </summary>
        void WriteSolutionConfigList(StreamWriter sw) {
            sw.WriteLine("\tGlobalSection(SolutionConfigurationPlatforms) = preSolution");
            foreach (string key in sortedSlnConfigListKeys) {
                sw.WriteLine("\t\t{0} = {0}", key);
            }
            sw.WriteLine("\tEndGlobalSection");
        }
        /// <summary>
        /// Keys already hold the whole "{child} = {parent}" text built by ParseNestedFolders, so
        /// they are written unchanged. The section is left out when there are none.
        /// </summary>
        void WriteNestedProjects(StreamWriter sw) {
            if (ASolutionFile.nestedProjects.Count > 0) {
                sw.WriteLine("\tGlobalSection(NestedProjects) = preSolution");
                foreach (string key in ASolutionFile.nestedProjects.Keys) {
                    sw.WriteLine("\t\t{0}", key);
                }
                sw.WriteLine("\tEndGlobalSection");
            }
        }
        /// <summary>
        /// Writes the ActiveCfg and Build.0 lines for each project. A project inherits build
        /// mappings from its parents, which are the projects listing it in their dependencies. If a
        /// parent maps solution configuration C to a different project configuration, that mapping
        /// is copied as buildable. If the parent maps C to itself, it is copied only when this
        /// project has its own ActiveCfg for C, and it is then marked "missed": written with
        /// ActiveCfg but no Build.0. Configurations a project never builds fall back to ActiveCfg =
        /// the solution configuration.
        /// </summary>
        void WriteProjectConfigList(StreamWriter sw) {
            sw.WriteLine("\tGlobalSection(ProjectConfigurationPlatforms) = postSolution");
            /* The following hash table is used to keep track of the projects handled to avoid repeatition */
            Hashtable handledProjConfigs = new Hashtable();

            // Keys look like "{guid}.Debug|Win32". Once a project's first key is handled, every
            // "{guid}.<solution config>" key and each generated combination is recorded, so its
            // later keys naming those are skipped.
            foreach (string key in sortedProjConfigListKeys) {
                if (!handledProjConfigs.Contains(key)) {
                    // The configuration part after the dot may not contain a dot. A key such as
                    // "{A}.Debug.x|Win32" fails here and aborts the build.
                    Match projGuidMatch = Regex.Match(key, @"^{([^\n=]*)}\.([^\.]*)$");
                    string projGuid = "";
                    if (projGuidMatch.Success) {
                        projGuid = projGuidMatch.Groups[1].ToString();
                    } else {
                        string msg = string.Format("ERROR: malformed ActiveCfg line {0}!", key);
                        throw new BuildException(msg);
                    }
                    string parentProjGuids = "";
                    ProjectSection projSection = (ProjectSection)slnProjList[projGuid];

                    // A project that was already resolved as another project's parent through
                    // GatherAllBuildableConfigs keeps its mappings and skips this inheritance
                    // pass.
                    if (!projSection.buildableConfigsCompleted) {
                        // Collects, separated by spaces, the GUIDs of every project whose
                        // dependency list contains this project.
                        foreach (ProjectSection curProjSection in slnProjList.Values) {
                            if (curProjSection.projDepList.Contains(projGuid)) {
                                parentProjGuids += " " + curProjSection.projGuid;
                            }
                        }
                        projSection.missedParentActiveBuildableConfigs = "";
                        foreach (string guid in NantToVSTools.TrimAndSplit(parentProjGuids)) {
                            if (guid.Trim() != string.Empty) {

                                ProjectSection parentProjSection = (ProjectSection)slnProjList[guid];
                                if (!parentProjSection.buildableConfigsCompleted) {
                                    // ProjectSection is a value type, so the recursive call stores
                                    // its result back into slnProjList. The local copy must be
                                    // re-read to see the completed flag and the inherited
                                    // mappings.
                                    GatherAllBuildableConfigs(parentProjSection);
                                    parentProjSection = (ProjectSection)slnProjList[guid];
                                }

                                foreach (string activeConfig in parentProjSection.activeBuildableConfigs.Keys) {
                                    if (!projSection.activeBuildableConfigs.Contains(activeConfig)) {
                                        // A configuration that has ActiveCfg but no Build.0 for
                                        // this project is never inherited, so a project left out
                                        // of a build stays out.
                                        if (!ASolutionFile.projConfigListNoBuild.Contains("{" + projGuid + "}." + activeConfig)) {
                                            string parentActiveConfig = (string)((ProjectSection)slnProjList[guid]).activeBuildableConfigs[activeConfig];
                                            // Example: if the parent maps "Debug|Win32" to
                                            // "Debug|Win32" and this project has an ActiveCfg
                                            // entry for it, " |Debug|Win32|" is appended to the
                                            // missed list and the config is later written without
                                            // Build.0. If the parent maps it to "Release|Win32",
                                            // that mapping is adopted as buildable.
                                            if (activeConfig == parentActiveConfig) {
                                                if (ASolutionFile.projConfigList.Contains("{" + projGuid + "}." + activeConfig)) {
                                                    projSection.missedParentActiveBuildableConfigs = projSection.missedParentActiveBuildableConfigs + " |" + activeConfig + "|";
                                                    projSection.activeBuildableConfigs.Add(activeConfig, parentActiveConfig);
                                                }
                                            } else {
                                                projSection.activeBuildableConfigs.Add(activeConfig, parentActiveConfig);
                                            }
                                        }
                                    } else if (projSection.missedParentActiveBuildableConfigs.IndexOf("|" + activeConfig + "|") != -1) {
                                        string oldBuildConfig = (string)projSection.activeBuildableConfigs[activeConfig];
                                        string newBuildConfig = (string)((ProjectSection)slnProjList[guid]).activeBuildableConfigs[activeConfig];
                                        if (oldBuildConfig != newBuildConfig) {
                                            string msg = string.Format("Error: Project {0} has more than one parent projects that have different config mappings. Parent: {1}. {2}={3}; {2}={4}", projGuid, guid, activeConfig, oldBuildConfig, newBuildConfig);
                                            throw new BuildException(msg);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Every solution configuration gets an ActiveCfg line for this project.
                    // Build.0 is added only for mappings in activeBuildableConfigs that are not on
                    // the missed list.
                    foreach (string slnConfig in sortedSlnConfigListKeys) {
                        if (!projSection.activeBuildableConfigs.Contains(slnConfig)) {
                            sw.WriteLine("\t\t{0}.ActiveCfg = {1}", "{" + projGuid + "}." + slnConfig, slnConfig);
                        } else {
                            if (projSection.missedParentActiveBuildableConfigs.IndexOf("|" + slnConfig + "|") != -1) {
                                sw.WriteLine("\t\t{0}.ActiveCfg = {1}", "{" + projGuid + "}." + slnConfig, projSection.activeBuildableConfigs[slnConfig]);
                            } else {
                                sw.WriteLine("\t\t{0}.ActiveCfg = {1}", "{" + projGuid + "}." + slnConfig, projSection.activeBuildableConfigs[slnConfig]);
                                sw.WriteLine("\t\t{0}.Build.0 = {1}", "{" + projGuid + "}." + slnConfig, projSection.activeBuildableConfigs[slnConfig]);
                            }
                        }
                        // Also emits the cross combinations of configuration names and platforms
                        // that are not themselves solution configurations. Example: with solution
                        // configs "Debug|Win32" and "Release|x64", this project also gets
                        // "Debug|x64" and "Release|Win32" lines mapped to themselves, with
                        // "AnyCPU" written as "Any CPU".
                        int vertical1 = slnConfig.LastIndexOf('|');
                        if (vertical1 > -1) {
                            string leftPart = slnConfig.Substring(0, vertical1);
                            foreach (string rConfig in sortedSlnConfigListKeys) {
                                int vertical2 = rConfig.LastIndexOf('|');
                                if (vertical2 > -1) {
                                    string newKey = leftPart + rConfig.Substring(vertical2);
                                    if (!sortedSlnConfigListKeys.Contains(newKey) && !handledProjConfigs.Contains("{" + projGuid + "}." + newKey)) {
                                        // The key is recorded before the AnyCPU rewrite, so
                                        // duplicates are detected on the unmodified name.
                                        handledProjConfigs.Add("{" + projGuid + "}." + newKey, "");
                                        newKey = newKey.Replace("AnyCPU", "Any CPU");
                                        sw.WriteLine("\t\t{0}.{1}.ActiveCfg = {2}", "{" + projGuid + "}", newKey, newKey);
                                    }
                                }
                            }
                        }

                        handledProjConfigs.Add("{" + projGuid + "}." + slnConfig, "");
                    }
                    // Stored back because the struct held in slnProjList is a separate copy from
                    // this local one.
                    projSection.buildableConfigsCompleted = true;
                    slnProjList[projGuid] = projSection;
                }
            }
            sw.WriteLine("\tEndGlobalSection");
        }
        /// <summary>
        /// Resolves a project's inherited mappings using the same rules as the inline pass in
        /// WriteProjectConfigList. It first recurses into each unresolved parent, so mappings flow
        /// down a chain of dependencies from the topmost project.
        /// </summary>
        void GatherAllBuildableConfigs(ProjectSection projSection) {
            string parentProjGuids = "";
            foreach (ProjectSection curProjSection in slnProjList.Values) {
                if (curProjSection.projDepList.Contains(projSection.projGuid)) {
                    parentProjGuids += " " + curProjSection.projGuid;
                }
            }
            projSection.missedParentActiveBuildableConfigs = "";
            // A project that no other project depends on keeps only the buildable configs read
            // from its own ActiveCfg/Build.0 lines, and is simply marked complete.
            if (parentProjGuids != "") {
                foreach (string guid in NantToVSTools.TrimAndSplit(parentProjGuids)) {
                    if (guid.Trim() != string.Empty) {

                        ProjectSection parentProjSection = (ProjectSection)slnProjList[guid];
                        if (!parentProjSection.buildableConfigsCompleted) {
                            GatherAllBuildableConfigs(parentProjSection);
                            parentProjSection = (ProjectSection)slnProjList[guid];
                        }

                        foreach (string activeConfig in parentProjSection.activeBuildableConfigs.Keys) {
                            if (!projSection.activeBuildableConfigs.Contains(activeConfig)) {
                                if (!ASolutionFile.projConfigListNoBuild.Contains("{" + projSection.projGuid + "}." + activeConfig)) {
                                    string parentActiveConfig = (string)((ProjectSection)slnProjList[guid]).activeBuildableConfigs[activeConfig];
                                    if (activeConfig == parentActiveConfig) {
                                        if (ASolutionFile.projConfigList.Contains("{" + projSection.projGuid + "}." + activeConfig)) {
                                            projSection.missedParentActiveBuildableConfigs = projSection.missedParentActiveBuildableConfigs + " |" + activeConfig + "|";
                                            projSection.activeBuildableConfigs.Add(activeConfig, parentActiveConfig);
                                        }
                                    } else {
                                        projSection.activeBuildableConfigs.Add(activeConfig, parentActiveConfig);
                                    }
                                }
                            } else if (projSection.missedParentActiveBuildableConfigs.IndexOf("|" + activeConfig + "|") != -1) {
                                string oldBuildConfig = (string)projSection.activeBuildableConfigs[activeConfig];
                                string newBuildConfig = (string)((ProjectSection)slnProjList[guid]).activeBuildableConfigs[activeConfig];
                                if (oldBuildConfig != newBuildConfig) {
                                    string msg = string.Format("Error: Project {0} has more than one parent projects that have different config mappings. Parent: {1}. {2}={3}; {2}={4}", projSection.projGuid, guid, activeConfig, oldBuildConfig, newBuildConfig);
                                    throw new BuildException(msg);
                                }
                            }
                        }
                    }
                }
            }
            projSection.buildableConfigsCompleted = true;
            slnProjList[projSection.projGuid] = projSection;
        }
        /// <summary>
        /// Follows the sorted GUID list, in which WriteSolutionFile may have moved the startup
        /// project to the front.
        /// </summary>
        void WriteProjectSection(StreamWriter sw) {
            foreach (string pguid in sortedSlnProjListKeys) {
                ProjectSection projSection = (ProjectSection)slnProjList[pguid];
                projSection.WriteProject(sw);
            }

        }
        /// <summary>
        /// Solution folders are written in the hashtable's enumeration order, and each is given the
        /// output solution path.
        /// </summary>
        void WriteSolutionFolderItems(StreamWriter sw) {
            foreach (SolutionFolderItem solFolderItem in ASolutionFile.solutionFolderItems.Values) {
                solFolderItem.WriteProject(sw, ASolutionFile.finalSolutionFilePath);
            }
        }
        /// <summary>
        /// Copies a unit test file next to the output solution, overwriting any copy already there.
        /// A .vsmdi file is renamed after the solution, e.g. "Game.sln" gives "Game.vsmdi", which
        /// matches the CategoryFile line written by WriteTestCaseManagementSettings. A missing file
        /// only logs a warning.
        /// </summary>
        public void CopyTestFiles(string file, string destPath, string slnName) {
            if (File.Exists(file)) {
                string extension = Path.GetExtension(file);
                string fileName = Path.GetFileName(file);
                if (!string.IsNullOrEmpty(extension) && extension.Equals(".vsmdi")) {
                    fileName = Path.ChangeExtension(slnName, "vsmdi");
                }

                string destFile = Path.Combine(destPath, fileName);
                File.Copy(file, destFile, true);
            } else {
                Log.WriteLine("WARNING: Unit test configuration file {0} is missing", file);
            }
        }
        /// <summary>
        /// Runs in the write chain but writes nothing to the stream. For each test category file
        /// gathered by ParseUnitTestSection, it copies that file and the LocalTestRun.testrunconfig
        /// from the same folder into the output solution's folder.
        /// </summary>
        void WriteUnitTestSection(StreamWriter sw) {
            string destPath = Path.GetDirectoryName(ASolutionFile.finalSolutionFilePath);
            string slnName = Path.GetFileName(ASolutionFile.finalSolutionFilePath);
            
            foreach (string tCFile in unitTestSectionList.Values) {
                CopyTestFiles(tCFile, destPath, slnName);
                string locTestFile = Path.Combine(Path.GetDirectoryName(tCFile), "LocalTestRun.testrunconfig");
                CopyTestFiles(locTestFile, destPath, slnName);
            }   
        }
        /// <summary>
        /// The CategoryFile name comes from the output solution's name, not the parsed one, so it
        /// points at the renamed copy made by CopyTestFiles. Only the first key ending in .vsmdi is
        /// used.
        /// </summary>
        void WriteTestCaseManagementSettings(StreamWriter sw) {
            if (ASolutionFile.unitTestSectionList.Count > 0) {
                string slnName = Path.GetFileName(finalSolutionFilePath);
                sw.WriteLine("\tGlobalSection(TestCaseManagementSettings) = postSolution");
                foreach (string key in ASolutionFile.unitTestSectionList.Keys) {
                    string extension = Path.GetExtension(key);
                    string categoryFile = key;
                    if (!string.IsNullOrEmpty(extension) && extension.Equals(".vsmdi")) {
                        categoryFile = Path.ChangeExtension(slnName, "vsmdi");
                        sw.WriteLine("\t\tCategoryFile = "+categoryFile+"");
                        break;//write only one for the whole solution file
                    }
                }
                sw.WriteLine("\tEndGlobalSection");
            }
        }
        /// <summary>
        /// Sections come out in a fixed order, ending with the SolutionProperties block that
        /// ParseSolutionFile requires as the only leftover when a file is read back.
        /// </summary>
        void WriteGlobalSection(StreamWriter sw) {
            sw.WriteLine("Global");
            WriteTestCaseManagementSettings(sw);
            WriteSourceCodeControlList(sw);
            WriteSolutionConfigList(sw);
            WriteProjectConfigList(sw);
            WriteNestedProjects(sw);
            sw.WriteLine("\tGlobalSection(SolutionProperties) = preSolution");
            sw.WriteLine("\t\tHideSolutionNode = FALSE");
            sw.WriteLine("\tEndGlobalSection");
            sw.WriteLine("EndGlobal");
        }

        /// <summary>
        /// Sorting happens here, after all parsing, so the snapshots hold the merged collections of
        /// every parsed file.
        /// </summary>
        public override void WriteSolutionFile(string startupProjectName) {
            sortedSlnConfigListKeys = ASolutionFile.SortCollection(ASolutionFile.slnConfigList.Keys);
            sortedProjConfigListKeys = ASolutionFile.SortCollection(ASolutionFile.projConfigList.Keys);
            sortedSlnProjListKeys = ASolutionFile.SortCollection(ASolutionFile.slnProjList.Keys);
            if (startupProjectName != null) {
                // Only the text before the first space is compared with project names, e.g. "Game
                // Debug" selects the project named "Game". Its GUID moves to the front because
                // Visual Studio treats the first listed project as the default startup project. A
                // name that matches nothing leaves the sorted order unchanged.
                string[] splits = startupProjectName.Split(' ');
                startupProjectName = splits[0];
                foreach (ProjectSection proj in ASolutionFile.slnProjList.Values) {
                    if (proj.projName == startupProjectName) {
                        sortedSlnProjListKeys.Remove(proj.projGuid);
                        sortedSlnProjListKeys.Insert(0, proj.projGuid);
                        break;
                    }
                }
            }
            

            // Creates or overwrites the output solution file.
            using (StreamWriter sw = new StreamWriter(ASolutionFile.finalSolutionFilePath)) {
                sw.WriteLine("Microsoft Visual Studio Solution File, Format Version {0}", slnVersion);
                sw.WriteLine("# Visual Studio {0}", vsVersionName);
                // Invokes the write delegates in the order RegisterMemberFuncs added them.
                write(sw);
                sw.Close();
            }
        }
        /// <summary>
        /// Each "{child} = {parent}" line is rebuilt with both sides trimmed and added once across
        /// all parsed files. The section is then deleted from the text whether or not it matched.
        /// </summary>
        void ParseNestedFolders(ref string fileString) {
            string nestedProjList = @"GlobalSection\(NestedProjects\)\s*=\s*preSolution[\s|\n|\t|\r\n]*(({[^\n=]*}\s*=\s*{[^\n=]*}[\s|\n|\t|\r\n]*)*)[\s|\n|\t|\r\n]*EndGlobalSection";
            string singleNestedProjPattern = @"({[^\n=]*})\s*=\s*({[^\n=]*)";
            Match match = Regex.Match(fileString, nestedProjList);
            if (match.Success) {
                MatchCollection nestedProjects = Regex.Matches(match.Groups[1].ToString().Trim(), singleNestedProjPattern);
                for (int i = 0; i < nestedProjects.Count; i++) {
                    string nestedPair =string.Format("{0} = {1}", nestedProjects[i].Groups[1].ToString().Trim(), nestedProjects[i].Groups[2].ToString().Trim());
                    if (!ASolutionFile.nestedProjects.Contains(nestedPair)) {
                        ASolutionFile.nestedProjects.Add(nestedPair,null);
                    }
                }
            }
            fileString = Regex.Replace(fileString, nestedProjList, "");
        }
        /// <summary>
        /// The section's text has "CategoryFile =" removed, so "CategoryFile = Tests.vsmdi" yields
        /// the key "Tests.vsmdi", with the value set to that name under the source solution's
        /// folder. A name already seen from an earlier file keeps its first path.
        /// </summary>
        void ParseUnitTestSection(ref string fileString) {
            string testCaseMgtSection = @"GlobalSection\(TestCaseManagementSettings\)\s*=\s*postSolution[\s|\n|\t|\r\n]*(([^\n=]*\s*=\s*[^\n=]*[\s|\n|\t|\r\n]*)*)[\s|\n|\t|\r\n]*EndGlobalSection";
            Match match = Regex.Match(fileString, testCaseMgtSection);
            if (match.Success) {
                string categoryFile = match.Groups[1].ToString().Trim();
                categoryFile = Regex.Replace(categoryFile, "CategoryFile\\s*=", "");
                categoryFile = categoryFile.Trim(new char[] {'\t',' ','\n','\r'});
                if (!ASolutionFile.unitTestSectionList.Contains(categoryFile)) {
                    string path = Path.Combine(Path.GetDirectoryName(slnPath), categoryFile);
                    ASolutionFile.unitTestSectionList.Add(categoryFile, path);
                }
            }
            fileString = Regex.Replace(fileString, testCaseMgtSection, "");
        }
        void ParseSolutionItems(ref string fileString) {
            // Matches only projects with the solution folder type GUID. Group 1 is the folder
            // name, group 3 its GUID without braces, and group 5 the optional SolutionItems body.
            string solItemPattern = @"Project\(""{2150E333-8FDC-42A3-9474-1A3956D46DE8}""\)\s*=\s*""([^""]+)"",\s*""([^""]+)"",\s*""{([^""]+)}""[\s|\n|\t|\r\n]*(ProjectSection\(SolutionItems\)\s*=\s*postProject([^;{}]+)EndProjectSection)?[\s|\n|\t|\r\n]*EndProject";
            MatchCollection matches = Regex.Matches(fileString, solItemPattern);

            for (int i = 0; i < matches.Count; i++) {
                SolutionFolderItem solItem = new SolutionFolderItem();
                solItem.projGuid = matches[i].Groups[3].ToString();
                solItem.name = matches[i].Groups[1].ToString();
                // Each item line reads "path = path". A line whose two sides differ is reported on
                // the console but still used, taking the left side.
                MatchCollection solItemFiles = Regex.Matches(matches[i].Groups[5].ToString().Trim(new char[]{' ', '\n', '\r', '\t'}), @"([^=\n\r\t]+)=([^=\n\r\t]+)");
                for(int j=0;j<solItemFiles.Count;j++){
                    string first = solItemFiles[j].Groups[1].ToString().Trim(new char[]{' ', '\n', '\r', '\t'});
                    string second = solItemFiles[j].Groups[2].ToString().Trim(new char[]{' ', '\n', '\r', '\t'});
                    if (!first.Equals(second)) {
                        //something is wrong either bad solution file or parser error
                        string err = string.Format("ERROR: Unit Test Solution item invalid: {0}", matches[i].Groups[2]);
                        Console.WriteLine(err);
                    }
                    string fileExtension = Path.GetExtension(first);
                    string sourceFilePath = first;
                    if (!string.IsNullOrEmpty(fileExtension)) {
                        // Relative .vsmdi and .testrunconfig paths are made absolute against the
                        // source solution's folder. Other items keep the path as written.
                        if (fileExtension.Equals(".vsmdi") || fileExtension.Equals(".testrunconfig")) {//only changing path for certain files for now
                            if (!Path.IsPathRooted(sourceFilePath)) {//if the path is not full path. full path is because of earlier change
                                sourceFilePath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(slnPath),first));
                            }
                        }
                    }
                    solItem.filePath.Add(sourceFilePath);
                }
                
                // A folder GUID seen in an earlier file has this file's items appended to the
                // existing entry.
                if (!ASolutionFile.solutionFolderItems.Contains(solItem.projGuid)) {
                    ASolutionFile.solutionFolderItems.Add(solItem.projGuid, solItem);
                }
                else {
                    SolutionFolderItem solItemInList = (SolutionFolderItem)ASolutionFile.solutionFolderItems[solItem.projGuid];
                    if (solItemInList != null) {
                    solItemInList.Append(solItem);
                
                    }
                }
            }

            fileString = Regex.Replace(fileString, solItemPattern, "");
        }
        void ParseProjectSections(ref string fileString) {
            // Captures the type GUID (group 1), name (2), project path (3, rebased by
            // GetRelativePathAgainstFinalSolutionPath), GUID (4) and the ProjectDependencies lines
            // (6). A project carrying any other ProjectSection does not match, so it stays in the
            // text and makes ParseSolutionFile reject the file.
            string projPattern = @"Project\(""{([^}]*)}""\)\s*=\s*""([^""]+)"",\s*""([^""]+)"",\s*""{([^""]+)}""[\s|\n|\t|\r\n]*(ProjectSection\(ProjectDependencies\)\s*=\s*postProject[\s|\n|\t|\r\n]*(({([^}=]+)}\s*=\s*{([^}=]+)}[\s|\n|\t|\r\n]*)*)[\s|\n|\t|\r\n]*EndProjectSection)?[\s|\n|\t|\r\n]*EndProject";
            MatchCollection matches = Regex.Matches(fileString, projPattern);

            for (int i = 0; i < matches.Count; i++) {
                ProjectSection projSection = default(ProjectSection);
                projSection.projTypeGuid = matches[i].Groups[1].ToString();
                projSection.projName = matches[i].Groups[2].ToString();
                projSection.projVsProjLocation = GetRelativePathAgainstFinalSolutionPath(slnPath, matches[i].Groups[3].ToString(), false);
                projSection.projGuid = matches[i].Groups[4].ToString();
                projSection.projDepList = new Hashtable();
                projSection.buildableConfigsCompleted = false;
                projSection.activeBuildableConfigs = new Hashtable();

                MatchCollection dependencies = Regex.Matches(matches[i].Groups[6].ToString().Trim(), @"{([^}=]+)}\s*=\s*{([^}=]+)}");

                for (int j = 0; j < dependencies.Count; j++) {
                    // Dependency lines must read "{X} = {X}"; anything else aborts the build.
                    if (!dependencies[j].Groups[1].ToString().Trim().Equals(dependencies[j].Groups[2].ToString().Trim())) {
                        string msg = string.Format("ERROR: Project dependencies invalid for project {0} in {1}",
                            projSection.projName, slnPath);
                        throw new BuildException(msg);
                    }
                    if (!projSection.projDepList.Contains(dependencies[j].Groups[1].ToString().Trim())) {
                        projSection.projDepList.Add(dependencies[j].Groups[1].ToString().Trim(), null);
                    }
                }


                // The same GUID from several solutions must point to the same rebased project
                // path. If it does, only the dependency lists are merged, and the earlier entry's
                // other fields, including its buildable configs, are kept.
                if (!ASolutionFile.slnProjList.Contains(projSection.projGuid)) {
                    ASolutionFile.slnProjList.Add(projSection.projGuid, projSection);
                }
                else {
                    if (!((ProjectSection)ASolutionFile.slnProjList[projSection.projGuid]).projVsProjLocation.Equals(projSection.projVsProjLocation)) {
                        string msg = "\n ERROR: Project {0} found in \n {1} \n has different project file location {2} than the existing project with the same GUID \n {3} while processing \n {4}";
                        msg=string.Format(msg, projSection.projGuid, slnPath, ((ProjectSection)ASolutionFile.slnProjList[projSection.projGuid]).projVsProjLocation, projSection.projVsProjLocation,ASolutionFile.finalSolutionFilePath);
                        throw new BuildException(msg);
                    } else {
                        Hashtable unionDep = CombineHashtable(((ProjectSection)ASolutionFile.slnProjList[projSection.projGuid]).projDepList, projSection.projDepList);
                        ProjectSection tmpSection = (ProjectSection)ASolutionFile.slnProjList[projSection.projGuid];
                        tmpSection.projDepList = unionDep;
                        // Removing and re-adding replaces the boxed struct with the updated copy.
                        ASolutionFile.slnProjList.Remove(projSection.projGuid);
                        ASolutionFile.slnProjList.Add(projSection.projGuid, tmpSection);
                    }
                }
            }
            fileString = Regex.Replace(fileString, projPattern, "");
        }
        void ParseSourceCodeControlSection(ref string fileString) {
            string srcControlSection = @"GlobalSection\(SourceCodeControl\)\s*=\s*preSolution[\s|\n|\t|\r\n]*(([^\n=]*\s*=\s*[^\n=]*[\s|\n|\t|\r\n]*)*)[\s|\n|\t|\r\n]*EndGlobalSection";

            Match match = Regex.Match(fileString, srcControlSection);
            if (match.Success) {

                // Each entry needs its Scc lines in this order, with an optional CanCheckoutShared
                // line before the relativized path. Group 6 is empty when that line is absent.
                // Entries that don't fit the pattern are dropped along with the section.
                MatchCollection projs = Regex.Matches(match.Groups[1].ToString().Trim(), "SccProjectUniqueName\\d+\\s*=\\s*([^\n=]*)[\\s|\n|\t|\r\n]*SccProjectName\\d+\\s*=\\s*([^\n=]*)[\\s|\n|\t|\r\n]*SccLocalPath\\d+\\s*=\\s*([^\n=]*)[\\s|\n|\t|\r\n]*SccProvider\\d+\\s*=\\s*([^\n=]*)[\\s|\n|\t|\r\n]*(CanCheckoutShared\\s*=\\s*([^\n=]*)[\\s|\n|\t|\r\n]*)?SccProjectFilePathRelativizedFromConnection\\d+\\s*=\\s*([^\n=]*)[\\s|\n|\t|\r\n]*");
                for (int i = 0; i < projs.Count; i++) {
                    SccSettingSection sccSetSection = default(SccSettingSection);
                    sccSetSection.sccProjectUniqueName = GetRelativePathAgainstFinalSolutionPath(slnPath, projs[i].Groups[1].ToString().Trim(), false);
                    sccSetSection.sccProjectName = projs[i].Groups[2].ToString().Trim();
                    sccSetSection.sccLocalPath = GetRelativePathAgainstFinalSolutionPath(slnPath, projs[i].Groups[3].ToString().Trim(), true);
                    sccSetSection.sccProvider = projs[i].Groups[4].ToString().Trim();
                    sccSetSection.canCheckoutShared = projs[i].Groups[6].ToString().Trim();
                    sccSetSection.sccProjectFilePathRelativizedFromConnection = GetRelativePathAgainstFinalSolutionPath(slnPath, projs[i].Groups[7].ToString().Trim(), true);
                    // Entries are keyed by the rebased unique name. A repeat from another file
                    // must agree on name, local path, provider and relativized path, but
                    // CanCheckoutShared is not compared.
                    if (!ASolutionFile.srcCodeControlList.Contains(sccSetSection.sccProjectUniqueName)) {
                        ASolutionFile.srcCodeControlList.Add(sccSetSection.sccProjectUniqueName, sccSetSection);
                    }
                    else {
                        SccSettingSection tempSccSetSection = (SccSettingSection)ASolutionFile.srcCodeControlList[sccSetSection.sccProjectUniqueName];
                        if (tempSccSetSection.sccProjectName != sccSetSection.sccProjectName ||
                            tempSccSetSection.sccLocalPath != sccSetSection.sccLocalPath ||
                            tempSccSetSection.sccProvider != sccSetSection.sccProvider ||
                            tempSccSetSection.sccProjectFilePathRelativizedFromConnection != sccSetSection.sccProjectFilePathRelativizedFromConnection) {
                                string msg = string.Format("Error: Project {0} has inconsistent source control settings cross solution files", sccSetSection.sccProjectUniqueName);
                                throw new BuildException(msg);
                        }
                    }
                }

            }
            fileString = Regex.Replace(fileString, srcControlSection, "");
        }
        void ParseSolutionConfigSection(ref string fileString) {
            string solConfigListSection = @"GlobalSection\(SolutionConfigurationPlatforms\)\s*=\s*preSolution[\s|\n|\t|\r\n]*(([^\n=]*\s*=\s*[^\n=]*[\s|\n|\t|\r\n]*)*)[\s|\n|\t|\r\n]*EndGlobalSection";
            Match match = Regex.Match(fileString, solConfigListSection);
            if (match.Success) {
                // Only the trimmed left side of each "X = X" line is kept. A file without this
                // section aborts the build.
                MatchCollection solConfigs = Regex.Matches(match.Groups[1].ToString().Trim(), "([^\n=]*)\\s*=\\s*[^\n=]");
                for (int i = 0; i < solConfigs.Count; i++) {
                    if (!ASolutionFile.slnConfigList.Contains(solConfigs[i].Groups[1].ToString().Trim())) {
                        ASolutionFile.slnConfigList.Add(solConfigs[i].Groups[1].ToString().Trim(), null);
                    }
                }
            }
            else {
                string msg = string.Format("ERROR: {0} is missing SolutionConfiguration Section", slnPath);
                throw new BuildException(msg);
            }
            fileString = Regex.Replace(fileString, solConfigListSection, "");
        }
        void ParseProjectConfigSection(ref string fileString) {
            string projConfigListSection = @"GlobalSection\(ProjectConfigurationPlatforms\)\s*=\s*postSolution[\s|\n|\t|\r\n]*(([^\n=]*\s*=\s*[^\n=]*[\s|\n|\t|\r\n]*)*)[\s|\n|\t|\r\n]*EndGlobalSection";
            Match match = Regex.Match(fileString, projConfigListSection);
            if (match.Success) {
                // An ActiveCfg line "{G}.Debug|Win32.ActiveCfg = Release|Win32" gives the key
                // "{G}.Debug|Win32" and the value "Release|Win32".
                MatchCollection projConfigs = Regex.Matches(match.Groups[1].ToString().Trim(), @"({[^\n=]*}\.[^\.]*)\.ActiveCfg\s*=\s*([^\n=]*)");
                for (int i = 0; i < projConfigs.Count; i++) {
                    // On the first sighting, the key's rwconfig tag and source solution path are
                    // saved under the key and under key + "slnfile" for later error messages, and
                    // the active config is stored.
                    if (!ASolutionFile.projConfigList.Contains(projConfigs[i].Groups[1].ToString().Trim())) {
                        ASolutionFile.projConfigListWithRwconfigVersion.Add(projConfigs[i].Groups[1].ToString().Trim(), rwcfgVersion);
                        ASolutionFile.projConfigListWithRwconfigVersion.Add(projConfigs[i].Groups[1].ToString().Trim() + "slnfile", slnPath);//we don't use a : here so that order does not need to change
                        ASolutionFile.projConfigList.Add(projConfigs[i].Groups[1].ToString().Trim(), projConfigs[i].Groups[2].ToString().Trim());
                        // The search runs over the whole remaining text, which still includes this
                        // section. Without a "{key}.Build.0" line the configuration is recorded as
                        // not built. Otherwise its mapping becomes buildable on the project, which
                        // ParseProjectSections must already have added.
                        if (fileString.IndexOf(projConfigs[i].Groups[1].ToString().Trim() + ".Build.0") == -1) {
                            if (!ASolutionFile.projConfigListNoBuild.Contains(projConfigs[i].Groups[1].ToString().Trim())) {
                                ASolutionFile.projConfigListNoBuild.Add(projConfigs[i].Groups[1].ToString().Trim(), "");
                            }
                        }
                        else {
                            Match projGuidMatch = Regex.Match(projConfigs[i].Groups[1].ToString().Trim(), @"{([^\n=]*)}\.([^\.]*)");
                            ((ProjectSection)ASolutionFile.slnProjList[projGuidMatch.Groups[1].ToString()]).activeBuildableConfigs.Add(projGuidMatch.Groups[2].ToString(), projConfigs[i].Groups[2].ToString().Trim());
                        }
                    }
                    else {
                        // A key seen in an earlier file must map to the same active configuration.
                        // Otherwise the build stops, with a message chosen from the two rwconfig
                        // tags ("2" with "2", or either being "1.x"); other combinations give an
                        // empty message.
                        string activeConfig = (string)ASolutionFile.projConfigList[projConfigs[i].Groups[1].ToString().Trim()];
                        if (!activeConfig.Equals(projConfigs[i].Groups[2].ToString().Trim())) {
                            string rwcfgVersionPrevious = (string)ASolutionFile.projConfigListWithRwconfigVersion[projConfigs[i].Groups[1].ToString().Trim()];
                            string rwconfigFilePrevious = (string)ASolutionFile.projConfigListWithRwconfigVersion[projConfigs[i].Groups[1].ToString().Trim() + "slnfile"];
                            string msg = "";
                            Match projGuidMatch = Regex.Match(projConfigs[i].Groups[1].ToString().Trim(), @"{([^\n=]*)}\.([^\.]*)");
                            string projName = ((ProjectSection)ASolutionFile.slnProjList[projGuidMatch.Groups[1].ToString()]).projName;
                             if (rwcfgVersionPrevious == "2" && rwcfgVersion == "2") {
                                msg = string.Format("\n\nERROR: Conflicting active configurations were found for project '{0}' in\n {1} and \n{2}.", projName,rwconfigFilePrevious, slnPath);
                            } else if (rwcfgVersionPrevious == "1.x") {
                                string previousPackageName = Path.GetFileNameWithoutExtension(rwconfigFilePrevious);
                                msg = string.Format("\n\nError: Conflicting active configurations were found for project '{0}' in \n{1} and \n{2}. \n\nProbable reason: {1} was generated by the old rwconfig1.x target 'generate-sln-all'. \n\nPlease update your '{3}' package to use a version which supports rwconfig-2.x or email Framework Users for help!", projName , rwconfigFilePrevious, slnPath,previousPackageName);
                            } else if (rwcfgVersion == "1.x") {
                                string currentPackageName = Path.GetFileNameWithoutExtension(slnPath);
                                msg = string.Format("\n\nError: Conflicting active configurations were found for project '{0}' in \n{1} and \n{2}. \n\nProbable reason: {2} was generated by the old rwconfig1.x target 'generate-sln-all'. \n\nPlease update your '{3}' package to use a version which supports rwconfig-2.x or email Framework Users for help!", projName , rwconfigFilePrevious, slnPath,currentPackageName);
                            }
                            throw new BuildException(msg);
                        }
                    }
                        
                }
            }
            else {
                string msg = string.Format("ERROR: {0} is missing ProjectConfiguration Section", slnPath);
                throw new BuildException(msg);
            }
            fileString = Regex.Replace(fileString, projConfigListSection, "");
        }
        /// <summary>
        /// Returns null only when no parsers are registered. Otherwise it returns this instance
        /// after its data has been merged into the shared collections.
        /// </summary>
        public override ASolutionFile ParseSolutionFile() {
            if (parse == null) {
                Console.WriteLine("ERROR: SolutionFileVs05 can't find any parsing functions!");
                return null;
            }
            try {
                if (slnPath != null) {
                    StringBuilder sb = new StringBuilder();
                    // Lines are re-joined with AppendLine, so the text uses Environment.NewLine
                    // endings whatever endings the file used.
                    using (StreamReader sr = new StreamReader(slnPath)) {
                        string line;
                        while ((line = sr.ReadLine()) != null) {
                            sb.AppendLine(line);
                        }
                    }
                    string fileString = sb.ToString();

                /*check version number*/
                    Match match=Regex.Match(fileString,@"Microsoft Visual Studio Solution File, Format Version (\d+.\d\d)");
                    // The version read from the header, e.g. "9.00", must equal, as text, the
                    // version given to the constructor. A file without the header yields an empty
                    // group and fails as well.
                    if(!match.Groups[1].ToString().Equals(slnVersion)){
                        string msg=string.Format("Error: Solution version {0} is found in {1} where version {2} is expected!",match.Groups[1].ToString(),slnPath,slnVersion);
                        throw new BuildException(msg);
                    }
                    // After the header is removed, every '#' through the end of its line is
                    // replaced, which also drops the "# Visual Studio" line. The loop ends because
                    // the replacement holds no '#'.
                    fileString=Regex.Replace(fileString,@"Microsoft Visual Studio Solution File, Format Version (\d+.\d\d)","");
                    //remove some strange comments
                    while(Regex.IsMatch(fileString,@"#\s*[^\n]*\n")){
                       fileString=Regex.Replace(fileString,@"#\s*[^\n]*\n",Environment.NewLine);
                    }
                    // Runs every registered parser in order, and each deletes what it consumed
                    // from fileString through the ref parameter.
                    parse(ref fileString);
                    // After parsing, only Global, the SolutionProperties block with
                    // HideSolutionNode = FALSE, and EndGlobal may remain. Any other leftover text
                    // is printed and the file is rejected.
                    if (!Regex.IsMatch(fileString.Trim(), @"^Global[\s|\n|\t|\r\n]*GlobalSection\(SolutionProperties\)[\s|\n|\t|\r\n]*=[\s|\n|\t|\r\n]*preSolution[\s|\n|\t|\r\n]*HideSolutionNode[\s|\n|\t|\r\n]*=[\s|\n|\t|\r\n]*FALSE[\s|\n|\t|\r\n]*EndGlobalSection[\s|\n|\t|\r\n]*EndGlobal")) {
                        string error = string.Format("Exception: Found unsupported section(s) in VS{0} solution file {1}!",vsVersionName,slnPath);
                        Console.WriteLine(fileString);
                        throw (new BuildException(error));
                    }
                }
                else {
                    string error = string.Format("ERROR: Solution file path is null!");
                    throw (new BuildException(error));
                }
            }
            catch (Exception e) {
                // Every failure, including the BuildExceptions thrown above, is wrapped again so
                // the message carries the full exception text and stack trace.
                throw (new BuildException(e.ToString()));
            }
            return this;
        }
    }
}
