/*
 * Reads version 8.00 solution files and merges their projects, dependencies, source control
 * settings and configurations into the static tables shared through ASolutionFile. It then writes
 * the merged result to finalSolutionFilePath. ParseSolutionFile loads the text, strips the header
 * and '#' comments, and runs the parse delegate, whose four handlers each remove their own section
 * from one shared string in registration order. Whatever is left must be the bare Global block
 * with empty extensibility sections, or the file is rejected. Because the tables are static,
 * instances parsed in turn build one merged result, and conflicting duplicates raise
 * BuildException.
 */
using System;
using System.IO;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using NAnt.Core;
using NAnt.Core.Attributes;
using NAnt.Core.Types;

namespace DRASANEX.nantToVSTools
{
    public class SolutionFileVs03: ASolutionFile
    {
        #region Private and Protected Members
        /// <summary>
        /// Run once by WriteSolutionFile: project blocks first, then the Global block.
        /// </summary>
        private WritingFuncs write;
        /// <summary>
        /// The handlers share one ref string, and each removes the text it matched. Later handlers
        /// and the final leftover check therefore see only what remains.
        /// </summary>
        private ParsingFuncs parse;
        #endregion

        public SolutionFileVs03(string version, string solutionPath)
        {
            this.slnVersion = version;
            this.slnPath = solutionPath;
            // Registering here means a constructed instance has both delegates set before
            // ParseSolutionFile or WriteSolutionFile runs.
            RegisterMemberFuncs();
        }


        public override void RegisterMemberFuncs()
        {
            // Order matters: ParseProjectConfigSection searches the string left by the earlier
            // handlers for .Build.0 entries, and the leftover check expects every handled section
            // to be gone.
            parse = new ParsingFuncs(this.ParseProjectSections);
            parse += new ParsingFuncs(this.ParseSourceCodeControlSection);
            parse += new ParsingFuncs(this.ParseSolutionConfigSection);
            parse += new ParsingFuncs(this.ParseProjectConfigSection);

            write = new WritingFuncs(this.WriteProjectSection);
            write += new WritingFuncs(this.WriteGlobalSection);
        }

        #region Member Functions For Writing Purpose
        private void WriteSourceCodeControlList(StreamWriter sw)
        {
            // The section is omitted when no parsed solution had source control settings; the
            // parser accepts files without it.
            if (srcCodeControlList.Count != 0)
            {
                sw.WriteLine("\tGlobalSection(SourceCodeControl) = preSolution");
                sw.WriteLine("\t\tSccNumberOfProjects = {0}", srcCodeControlList.Count.ToString());
                // Projects are renumbered in Hashtable enumeration order, so the indices need not
                // match any input file. For example, three entries give SccNumberOfProjects = 3
                // and suffixes 0, 1, 2.
                int i = 0;
                foreach (SccSettingSection section in srcCodeControlList.Values)
                {
                    // Passing "8.00" makes WriteSccSettingSection emit the unindexed
                    // CanCheckoutShared line, which the parser's six-line pattern expects.
                    section.WriteSccSettingSection(sw, i.ToString(), "8.00");
                    i++;
                }

                sw.WriteLine("\tEndGlobalSection");
            }
        }

        private void WriteSolutionConfigList(StreamWriter sw)
        {
            sw.WriteLine("\tGlobalSection(SolutionConfiguration) = preSolution");
            // Parsing kept only configuration names, so each one is written as name = name, for
            // example Debug = Debug. Order follows the Hashtable, not the input.
            foreach (string config in slnConfigList.Keys)
            {
                sw.WriteLine("\t\t{0} = {1}", config, config);
            }
            sw.WriteLine("\tEndGlobalSection");
        }

        private void WriteProjectConfigList(StreamWriter sw)
        {
            sw.WriteLine("\tGlobalSection(ProjectConfiguration) = postSolution");
            foreach (string id in projConfigList.Keys)
            {
                // Keys look like {GUID}.Debug, and the value is the ActiveCfg text stored when the
                // key was first seen.
                string activeCfg = (string)projConfigList[id];
                sw.WriteLine("\t\t{0}.ActiveCfg = {1}", id, activeCfg);
                // Build.0 is written unless the first solution that listed this key had no Build.0
                // entry for it.
                if (!projConfigListNoBuild.Contains(id))
                {
                    sw.WriteLine("\t\t{0}.Build.0 = {1}", id, activeCfg);
                }
            }
            sw.WriteLine("\tEndGlobalSection");
        }


        private void WriteProjectSection(StreamWriter sw)
        {
            foreach (ProjectSection section in slnProjList.Values)
            {
                // WriteProject skips entries missing any of its four identifiers and writes
                // dependencies in SortCollection order.
                section.WriteProject(sw);
            }
        }

        private void WriteGlobalSection(StreamWriter sw)
        {
            // The sections written here are the ones the parse handlers consume, plus exactly the
            // residue ParseSolutionFile accepts.
            sw.WriteLine("Global");
            WriteSourceCodeControlList(sw);

            WriteSolutionConfigList(sw);

            WriteProjectConfigList(sw);

            sw.WriteLine("\tGlobalSection(ExtensibilityGlobals) = postSolution");
            sw.WriteLine("\tEndGlobalSection");
            sw.WriteLine("\tGlobalSection(ExtensibilityAddIns) = postSolution");
            sw.WriteLine("\tEndGlobalSection");
            sw.WriteLine("EndGlobal");
        }
        #endregion

        /// <summary>
        /// Write the Vs2003 solution file based on the merged settings
        /// </summary>
        /// <param name="startupProject">The ID of the startup project</param>
        public override void WriteSolutionFile(string startupProject)
        {
            // Overwrites the merged target. The content comes only from the static tables filled
            // by earlier ParseSolutionFile calls on any instance.
            using (StreamWriter sw = new StreamWriter(finalSolutionFilePath))
            {
                sw.WriteLine("Microsoft Visual Studio Solution File, Format Version 8.00");
                write(sw);

                sw.Close();
            }
        }

        #region Functions for parsing purpose
        private void ParseProjectSections(ref string fileString)
        {
            // Groups: 1 is the project type GUID, 2 the name, 3 the project file path, 4 the
            // project GUID, 5 the optional ProjectDependencies block and 6 its {A} = {B} lines.
            // Braces around the GUIDs are excluded from the captures.
            string projectPattern = @"Project\(""{([^}]*)}""\)\s*=\s*""([^""]+)"",\s*""([^""]+)"",\s*""{([^""]+)}""[\s|\n|\t|\r\n]*"+
				@"(ProjectSection\(ProjectDependencies\)\s*=\s*postProject[\s|\n|\t|\r\n]*(({([^}=]+)}\s*=\s*{([^}=]+)}[\s|\n|\t|\r\n]*)*)" +
				@"[\s|\n|\t|\r\n]*EndProjectSection)?[\s|\n|\t|\r\n]*EndProject";

            MatchCollection mc = Regex.Matches(fileString, projectPattern);
          
            for (int j = 0; j < mc.Count; j++)
            {
                ProjectSection pSection = new ProjectSection();
				pSection.projTypeGuid = mc[j].Groups[1].ToString();
                pSection.projName = mc[j].Groups[2].ToString();
                // Resolved from this solution's folder and then made relative to the final
                // solution's folder. For example, "lib\a.csproj" under a solution in C:\src\app
                // first becomes C:\src\app\lib\a.csproj, so projects from different solutions
                // share one reference point.
                pSection.projVsProjLocation = GetRelativePathAgainstFinalSolutionPath(
                                        this.slnPath,
                                        mc[j].Groups[3].ToString(),
                                        false);                                        
                pSection.projGuid = mc[j].Groups[4].ToString();
                pSection.projDepList = new Hashtable();
                pSection.buildableConfigsCompleted = false;
                pSection.activeBuildableConfigs = new Hashtable();


                MatchCollection depList = Regex.Matches(mc[j].Groups[6].ToString().Trim(), @"{([^}=]+)}\s*=\s*{([^}=]+)}");

                for (int k = 0; k < depList.Count; k++)
                {
                    // Each dependency line must map a GUID to itself; {X} = {Y} with different
                    // GUIDs aborts the parse.
                    if (!depList[k].Groups[1].ToString().Trim().Equals(depList[k].Groups[2].ToString().Trim()))
                    {
                        string message = String.Format("ERROR: Project dependencies invalid for project {0} in {1}", pSection.projName, this.slnPath);
                        throw new BuildException(message);
                    }
                    if (!pSection.projDepList.Contains(depList[k].Groups[1].ToString().Trim()))
                    {
                        // Only keys matter, so repeated dependency lines collapse to one entry.
                        pSection.projDepList.Add(depList[k].Groups[1].ToString().Trim(), null);
                    }
                }
                if (!slnProjList.Contains(pSection.projGuid))
                {
                    slnProjList.Add(pSection.projGuid, pSection);
                }
                else
                {
                    // A GUID already seen in another solution must point at the same relativized
                    // project file, otherwise the merge stops.
                    if (!((ProjectSection)slnProjList[pSection.projGuid]).projVsProjLocation.Equals(pSection.projVsProjLocation))
                    {
                        string message = String.Format("ERROR: Project {0} found in {1} has different project file location {2} than the existing project with the same GUID {3} : {4}",
                            pSection.projGuid, this.slnPath, pSection.projVsProjLocation,
                            ((ProjectSection)slnProjList[pSection.projGuid]).projVsProjLocation,
                            finalSolutionFilePath);
                        throw new BuildException(message);
                    }

                    Hashtable tmpList = ((ProjectSection)slnProjList[pSection.projGuid]).projDepList;

                    // Only new dependency GUIDs are added. For example, existing {A},{B} plus new
                    // {B},{C} gives {A},{B},{C}.
                    tmpList = CombineHashtable(tmpList, pSection.projDepList);
                    // ProjectSection is a struct, so the unboxed copy is updated and stored back
                    // under the same key.
                    ProjectSection tmpPrjSection = (ProjectSection)slnProjList[pSection.projGuid];
                    tmpPrjSection.projDepList = tmpList;
                    slnProjList.Remove(pSection.projGuid);
                    slnProjList.Add(pSection.projGuid, tmpPrjSection);
                }
            }

            // Removing every matched project block leaves the Global block for the following
            // handlers.
            fileString = Regex.Replace(fileString, projectPattern, "");
        }

        private void ParseSourceCodeControlSection(ref string fileString)
        {
            // This section is optional. Group 1 is its body of key = value lines.
            Match match = Regex.Match(fileString, @"GlobalSection\(SourceCodeControl\)\s*=\s*preSolution[\s|\n|\t|\r\n]*"+
				@"(([^\n=]*\s*=\s*[^\n=]*[\s|\n|\t|\r\n]*)*)[\s|\n|\t|\r\n]*EndGlobalSection");

            if (match.Success)
            {
                // Each project must appear as six consecutive lines in this exact order, with
                // CanCheckoutShared carrying no index. A block missing any line is not matched,
                // and the removal below still deletes it.
                MatchCollection mc = Regex.Matches(match.Groups[1].ToString().Trim(),
					@"SccProjectUniqueName\d+\s*=\s*([^\n=]*)[\s|\n|\t|\r\n]*"+
					@"SccProjectName\d+\s*=\s*([^\n=]*)[\s|\n|\t|\r\n]*"+
					@"SccLocalPath\d+\s*=\s*([^\n=]*)[\s|\n|\t|\r\n]*"+
					@"SccProvider\d+\s*=\s*([^\n=]*)[\s|\n|\t|\r\n]*"+
					@"CanCheckoutShared\s*=\s*([^\n=]*)[\s|\n|\t|\r\n]*"+
					@"SccProjectFilePathRelativizedFromConnection\d+\s*=\s*([^\n=]*)[\s|\n|\t|\r\n]*");

                for (int i = 0; i < mc.Count; i++)
                {
                    SccSettingSection sccSection = new SccSettingSection();
                    sccSection.sccProjectUniqueName = GetRelativePathAgainstFinalSolutionPath(
                                                    this.slnPath,
                                                    mc[i].Groups[1].ToString().Trim(),
                                                    false);
                    
                    sccSection.sccProjectName = mc[i].Groups[2].ToString().Trim();

                    // The local path and the relativized-from-connection path get doubled
                    // separators, while the unique name keeps single ones.
                    sccSection.sccLocalPath = GetRelativePathAgainstFinalSolutionPath(this.slnPath, 
                                                                mc[i].Groups[3].ToString().Trim(),
                                                                true);

                    sccSection.sccProvider = mc[i].Groups[4].ToString().Trim();
                    sccSection.canCheckoutShared = mc[i].Groups[5].ToString().Trim();
                    sccSection.sccProjectFilePathRelativizedFromConnection =
                                                    GetRelativePathAgainstFinalSolutionPath(this.slnPath,
                                                                                            mc[i].Groups[6].ToString().Trim(),
                                                                                            true);
                    
                    // Keyed by the relativized unique name, so the same project reached from
                    // several solutions collapses to one entry.
                    if (!srcCodeControlList.Contains(sccSection.sccProjectUniqueName))
                    {
                        srcCodeControlList.Add(sccSection.sccProjectUniqueName, sccSection);
                    }
                    else
                    {
                        SccSettingSection tmp = (SccSettingSection)srcCodeControlList[sccSection.sccProjectUniqueName];
                        // Duplicates must agree on name, local path, provider and relativized
                        // path. CanCheckoutShared is not compared, and the first value is kept.
                        if (tmp.sccProjectName != sccSection.sccProjectName ||
                            tmp.sccLocalPath != sccSection.sccLocalPath ||
                            tmp.sccProvider != sccSection.sccProvider ||
                            tmp.sccProjectFilePathRelativizedFromConnection !=
                            sccSection.sccProjectFilePathRelativizedFromConnection)
                        {
                            string message = String.Format("Error: Project {0} has inconsistent source control settings cross solution files", 
                                                            sccSection.sccProjectUniqueName);
                            throw new BuildException(message);
                        }
                    }
                }
            }
            fileString = Regex.Replace(fileString, @"GlobalSection\(SourceCodeControl\)\s*=\s*preSolution[\s|\n|\t|\r\n]*"+
				@"(([^\n=]*\s*=\s*[^\n=]*[\s|\n|\t|\r\n]*)*)[\s|\n|\t|\r\n]*EndGlobalSection", "");
        }


        private void ParseSolutionConfigSection(ref string fileString)
        {
            Match match = Regex.Match(fileString, @"GlobalSection\(SolutionConfiguration\)\s*=\s*preSolution[\s|\n|\t|\r\n]*"+
				@"(([^\n=]*\s*=\s*[^\n=]*[\s|\n|\t|\r\n]*)*)[\s|\n|\t|\r\n]*EndGlobalSection");

            if (match.Success)
            {
                // Only the left side of each line is captured; for example, "Debug = Debug" yields
                // the key Debug.
                MatchCollection mc = Regex.Matches(match.Groups[1].ToString().Trim(), @"([^\n=]*)\s*=\s*[^\n=]");

                for (int i = 0; i < mc.Count; i++)
                {
                    if (!slnConfigList.Contains(mc[i].Groups[1].ToString().Trim()))
                    {
                        slnConfigList.Add(mc[i].Groups[1].ToString().Trim(), null);
                    }
                }
            }
            else
            {
                // Unlike source control, a missing SolutionConfiguration section is an error.
                string message = String.Format("ERROR: {0} is missing SolutionConfiguration Section", this.slnPath);
                throw new BuildException(message);
            }

            fileString = Regex.Replace(fileString, @"GlobalSection\(SolutionConfiguration\)\s*=\s*preSolution[\s|\n|\t|\r\n]*"+
				@"(([^\n=]*\s*=\s*[^\n=]*[\s|\n|\t|\r\n]*)*)[\s|\n|\t|\r\n]*EndGlobalSection", "");

        }

        private void ParseProjectConfigSection(ref string fileString)
        {
            Match match = Regex.Match(fileString, @"GlobalSection\(ProjectConfiguration\)\s*=\s*postSolution[\s|\n|\t|\r\n]*"+
				@"(([^\n=]*\s*=\s*[^\n=]*[\s|\n|\t|\r\n]*)*)[\s|\n|\t|\r\n]*EndGlobalSection");
            if (match.Success)
            {
                // For example, {GUID}.Debug.ActiveCfg = Debug|.NET gives the key {GUID}.Debug and
                // the value Debug|.NET. The configuration name cannot contain a dot, and Build.0
                // lines are not captured here.
                MatchCollection mc = Regex.Matches(match.Groups[1].ToString().Trim(),
                    @"({[^\n=]*}\.[^\.]*)\.ActiveCfg\s*=\s*([^\n=]*)");

                for (int i = 0; i < mc.Count; i++)
                { 
                    if (!projConfigList.Contains(mc[i].Groups[1].ToString().Trim()))
                    {
                        projConfigList.Add(mc[i].Groups[1].ToString().Trim(), mc[i].Groups[2].ToString().Trim());
                        // This searches the whole remaining string, so it must run before this
                        // section is removed below. A key first seen without Build.0 stays in the
                        // no-build table even if a later solution builds it.
                        if (fileString.IndexOf(mc[i].Groups[1].ToString().Trim() + ".Build.0") == -1 &&
                            !projConfigListNoBuild.Contains(mc[i].Groups[1].ToString().Trim()))
                        {
                            projConfigListNoBuild.Add(mc[i].Groups[1].ToString().Trim(), "");
                        }
                    }
                    else
                    {
                        string tmp = (string)projConfigList[mc[i].Groups[1].ToString().Trim()];
                        // A key already loaded from another solution must have an identical
                        // ActiveCfg value.
                        if (!tmp.Equals(mc[i].Groups[2].ToString().Trim()))
                        {
                            string message =  String.Format("Error: Project configuration {0} in {1} already exists in other solution files where the ActiveCfg is different",
                                                   mc[i].Groups[1].ToString().Trim(),
                                                   this.slnPath);
                            throw new BuildException(message);
                        }
                    }
                }
            }
            else
            {
                // A missing ProjectConfiguration section is also an error.
                string message = String.Format("ERROR: {0} is missing ProjectConfiguration Section", this.slnPath);
                throw new BuildException(message);
            }

            fileString = Regex.Replace(fileString, @"GlobalSection\(ProjectConfiguration\)\s*=\s*postSolution[\s|\n|\t|\r\n]*"+
				@"(([^\n=]*\s*=\s*[^\n=]*[\s|\n|\t|\r\n]*)*)[\s|\n|\t|\r\n]*EndGlobalSection", "");
        }
        #endregion

        /// <summary>
        /// Parse the Vs2003 solution file for solution configurations, project configurations and 
        /// source control settings
        /// </summary>
        /// <returns>A <see cref="SolutionFileVs03"/> object</returns>
        public override ASolutionFile ParseSolutionFile()
        {
            if (parse == null)
            {
                Console.WriteLine("ERROR: SolutionFileVs03 can't find any parsing functions!");
                return null;
            }

            try
            {
                if (slnPath != null)
                {
                    FileInfo fInfo = new FileInfo(slnPath);
                    // The file's byte length serves only as an initial capacity.
                    StringBuilder sb = new StringBuilder((int)fInfo.Length);

                    using (StreamReader sr = new StreamReader(slnPath))
                    {
                        String line;
                        // Read lines from the file until the end of
                        // the file is reached.
                        while ((line = sr.ReadLine()) != null)
                        {
                            // ReadLine drops line endings, and they are rejoined with
                            // Environment.NewLine, so the patterns see uniform endings.
                            sb.Append(line);
                            sb.Append(Environment.NewLine);
                        }
                        sr.Close();
                    }
                    string fileString = sb.ToString();
                    /* removing header information */

                    Match headerMatch = Regex.Match(fileString, @"Microsoft Visual Studio Solution File, Format Version (\d.\d\d)");
                    
                    // A file without this header also fails here, because its group text cannot
                    // equal 8.00.
                    if(!headerMatch.Groups[1].ToString().Equals("8.00"))
                    {
                        string message = String.Format("Error: Solution version {0} is found in {1} where version 8.00 is expected!",
                                     headerMatch.Groups[1].ToString(), this.slnPath);
                        throw new BuildException(message);
                    }

                    //Header is specific to the version of Visual Studio, to avoid trouble, let's remove all of them
                    fileString = Regex.Replace(fileString, @"Microsoft Visual Studio Solution File, Format Version (\d+.\d\d)", "");

                    // Each pass replaces every '#' and the rest of its line with a newline,
                    // wherever the '#' sits. The loop repeats until no match remains.
                    for (; Regex.IsMatch(fileString, @"#\s*[^\n]*\n");
                        fileString = Regex.Replace(fileString, @"#\s*[^\n]*\n", Environment.NewLine))
                    {

                    }

                    // Calls the four handlers in registration order, each one shrinking
                    // fileString.
                    parse(ref fileString);

                    // Only Global with empty ExtensibilityGlobals and ExtensibilityAddIns sections
                    // may remain. Any other section or unmatched project block ends up here and is
                    // printed.
                    if (!Regex.IsMatch(fileString.Trim(), @"^Global[\s|\n|\t|\r\n]*GlobalSection\(ExtensibilityGlobals\)[\s|\n|\t|\r\n]*=[\s|\n|\t|\r\n]*" +
                                                          @"postSolution[\s|\n|\t|\r\n]*EndGlobalSection[\s|\n|\t|\r\n]*GlobalSection\(ExtensibilityAddIns\)" +
                                                          @"[\s|\n|\t|\r\n]*=[\s|\n|\t|\r\n]*postSolution[\s|\n|\t|\r\n]*EndGlobalSection[\s|\n|\t|\r\n]*EndGlobal"))
                    {
                        string message = String.Format("Exception: Found unsupported section(s) in VS2003 solution file {0}!", this.slnPath);
                        Console.WriteLine(fileString);
                        throw new BuildException(message);
                    }
                } 
                else
                {
                    string message = String.Format("ERROR: Solution file path is null!");
                    throw new BuildException(message);
                }
            }
            catch (Exception e)
            {
                // Every failure, including the BuildExceptions thrown above, is printed and
                // becomes a null result. Entries this file already added to the shared tables stay
                // there.
                Console.WriteLine(e.ToString());
                return null;
            }
            return this;
        }
    }

}
