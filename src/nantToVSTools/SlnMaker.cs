/*
 * Generates a Visual Studio solution file from a NAnt <slnmaker> element. InitializeTask validates
 * the element, reads <configmap> prefixes into mConfigBestMatchMap, and for each enabled <project>
 * builds project-file paths with GetProjectFileName. It registers those projects with
 * AddNewProjectInfo and links their dependencies with AddNewDependency. Both methods fill
 * ProjectInfos (project path to ProjectInfo) and PackageToProjectInfo (package name to its
 * ProjectInfo list), and the latter is handed to solutionFolders. ExecuteTask then walks
 * ProjectInfos to write the header, projects, folders and Global sections, deleting the partial
 * file if writing throws. InitializeTask must run first, since mRootPath and both tables are
 * filled only there.
 */
using System;
using System.IO;
using System.Collections;
using System.Xml;
using System.Xml.XPath;
using NAnt.Core;
using NAnt.Core.Logging;
using NAnt.Core.Attributes;
using DRASANEX.PackageSystem.PackageCore;

namespace DRASANEX.nantToVSTools {
    /// <summary>
    /// Registers the class under the element name slnmaker, so each &lt;slnmaker&gt; element in a
    /// build file creates an instance whose XML attributes are mapped onto the TaskAttribute
    /// properties below.
    /// </summary>
    [TaskName ("slnmaker")]
    public class SlnMaker : Task
    {		
        #region Private Members
        /// <summary>
        /// Created at the start of InitializeTask and filled by ProcessFolders and ProcessProjects
        /// at its very end; ExecuteTask reads its Folders table to write folder entries and the
        /// NestedProjects section.
        /// </summary>
        SolutionFolders solutionFolders;
        /// <summary>
        /// Key is the project file path exactly as passed to AddNewProjectInfo, and value is its
        /// ProjectInfo. For path= entries the key is absolute; otherwise it is the string
        /// GetProjectFileName built. Every solution entry, dependency check and configuration line
        /// in ExecuteTask is driven from this table.
        /// </summary>
        Hashtable ProjectInfos = new Hashtable();
        // Key: PackageName, Value: Arraylist of ProjectInfo objects
        Hashtable PackageToProjectInfo = new Hashtable();
		/// <summary>
		/// Maps a &lt;config prefix=...&gt; value to its bestmatch value. When a project lacks a
		/// solution configuration, ExecuteTask rewrites the prefix and searches again. Example:
		/// prefix 'pc-' with bestmatch 'pc-vc-' turns 'pc-debug' into 'pc-vc-debug'.
		/// </summary>
		Hashtable mConfigBestMatchMap = new Hashtable();
		/// <summary>
		/// Chooses the source-control strings given to every new ProjectInfo. When false, both
		/// strings are empty, so none of those projects is counted in the SourceCodeControl
		/// section.
		/// </summary>
		bool mIsUsingPerforce;
        /// <summary>
        /// Read only in ExecuteTask, which logs a deprecation notice when the attribute was given.
        /// </summary>
        string mMatchConfig;  //left here for backwards compatibility
        /// <summary>
        /// Null until the output attribute sets it or InitializeTask derives a default; the Output
        /// property reads and normalises it.
        /// </summary>
        string mOutput;
        string mModule;
        /// <summary>
        /// Directory that holds the .sln. Every project's solution-relative path is computed
        /// against it, and ExecuteTask creates it when it does not exist.
        /// </summary>
        string mRootPath;
        /// <summary>
        /// Static, so its entries persist across every SlnMaker instance in the process. Once a
        /// designer-mode key is cached, later calls use the cached directory instead of reading the
        /// property again.
        /// </summary>
        static Hashtable sProjectRootDirs = new Hashtable();
        #endregion Private Members
        #region Public Properties

        [TaskAttribute("perforce", Required=false)]
        public bool IsUsingPerforce
		{
			get{return mIsUsingPerforce;}
			set{mIsUsingPerforce = value;}
		}
		
		/// <summary>
		/// When the property package.nantToVSTools.slnmaker.default.output is defined, it overrides
		/// both the attribute value and any earlier value, in the getter as well as the setter. The
		/// getter always returns Path.GetFullPath of the stored value, so a relative path resolves
		/// against the process's current directory.
		/// </summary>
		[TaskAttribute("output", Required=false)]
		public string Output
		{
            get {
                if (Project.Properties.Contains("package.nantToVSTools.slnmaker.default.output"))
                {
                    mOutput = Project.Properties["package.nantToVSTools.slnmaker.default.output"];
                }
                return Path.GetFullPath(mOutput);
            }
            set {
                if (Project.Properties.Contains("package.nantToVSTools.slnmaker.default.output"))
                {
                    mOutput = Project.Properties["package.nantToVSTools.slnmaker.default.output"];
                }
                else
                {
                    mOutput = value;
                }
            }
		}
		
		//left here for backwards compatibility
		 [TaskAttribute("matchconfig", Required=false)]
        public string MatchConfig
        {
            set{mMatchConfig = value;}
        }
		
		/// <summary>
		/// Affects only the default solution name chosen in InitializeTask: with no output
		/// attribute, the file is &lt;module&gt;.sln instead of &lt;package.name&gt;.sln.
		/// </summary>
		[TaskAttribute("module", Required=false)]
		public string Module
		{
			get{return mModule;}
			set
			{
				mModule = value;
			}
		}
		/// <summary>
		/// Computed from the project on every read. ExecuteTask compares it with '7.1', '8.0' and
		/// '9.0' to choose header lines, section names and the 'Any CPU' spelling; any other value
		/// gets the default header.
		/// </summary>
		public string Version
		{
			get{return NantToVSTools.GetVisualStudioVersion(Project);}
		}
		#endregion Public Properties

		// Returns the number of common starting characters in str1 and str2.
		protected int GetCommonStartChars(string str1, string str2) 
		{			
			int commonIndex = 0;
			while (commonIndex < str1.Length && commonIndex < str2.Length && str1[commonIndex] == str2[commonIndex])
				commonIndex++;
			return commonIndex;
		}
		
		/// <summary>
		/// Splits on both separator characters and rebuilds the path with the platform separator.
		/// On Windows, 'a/./b\..\c' becomes 'a\c': 'a' is kept, '.' is dropped, 'b' is removed by
		/// '..', and 'c' is added.
		/// </summary>
		protected string CleanRelativePath(string path) 
		{
			// Eliminate duplicate separator chars, dot and dot-dot dirs
			string[] pathNodes = path.Split(new char[] {Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar});
			ArrayList cleanNodes = new ArrayList();
			for (int i = 0; i < pathNodes.Length; i++)
			{
				switch(pathNodes[i])
				{
					// A leading '..', or one that follows another '..', cannot cancel a directory,
					// so it is kept; '..\..\x' stays as is.
					case "..":
						if (cleanNodes.Count == 0 || (string)cleanNodes[cleanNodes.Count - 1] == "..")
							cleanNodes.Add("..");
						else
							cleanNodes.RemoveAt(cleanNodes.Count - 1);
						break;
					// A lone '.' is the only case kept, so the input '.' still returns '.' rather
					// than falling to the empty-path default.
					case ".":
						if (pathNodes.Length == 1)
							cleanNodes.Add(".");
						break;
					// Empty segments come from doubled separators. They are kept only at the very
					// start or end, so '\a\\b\' becomes '\a\b\', which preserves a leading root
					// and a trailing separator.
					case "":
						if (i == 0 || i == pathNodes.Length - 1)
							cleanNodes.Add("");
						break;
					default:
						cleanNodes.Add(pathNodes[i]);
						break;
				}
			}
			string cleanPath = "";
			for (int i = 0; i < cleanNodes.Count; i++)
			{
				if (i > 0)
					cleanPath += Path.DirectorySeparatorChar;
				cleanPath += (string)cleanNodes[i];
			}
			// When every node cancels out, e.g. 'a\..', the result falls back to '.\' so callers
			// never get an empty path.
			if  (cleanPath.Length == 0)
				cleanPath = ".\\";
			return cleanPath;
		}
		
		/// <summary>
		/// Builds the path of a generated project file for one module. It first settles the
		/// extension (vcproj unless a property or the type attribute says csproj), then picks a
		/// layout. csproj files sit in a per-module folder, builddir\module\module.csproj, while
		/// vcproj files sit directly in builddir, builddir\module.vcproj. Example: builddir 'C:\b'
		/// and module 'core' give 'C:\b\core.vcproj', or 'C:\b\core\core.csproj' when the type is
		/// csproj.
		/// </summary>
		protected string GetProjectFileName(string builddir,string group,string project,string module,bool cross,XmlAttribute type)
		{
			string buildtypeproperty=string.Empty;
            // vcproj is the result whenever no rule below selects csproj.
            string projecttype="vcproj";
			// For the package being built (project equals package.name), the type comes from this
			// package's own properties. Any other package relies on its exported
			// package.<project>.<group>.<module>.vsprojtype property.
			if(Project.Properties["package.name"].Equals(project))
			{
				if (type==null)
				{	string vsprojtypeproperty="";
					// When the group defines <group>.buildmodules, each module has its own
					// buildtype and vsprojtype properties. Otherwise the group-level buildtype and
					// a vsprojtype keyed by the project name are used. Example: group 'runtime'
					// with module 'core' reads 'runtime.core.buildtype' instead of
					// 'runtime.buildtype'.
					if(Project.Properties.Contains(group+".buildmodules"))
					{
						buildtypeproperty=string.Format("{0}.{1}.buildtype",group,module);
						vsprojtypeproperty="package."+project+"."+group+"."+module+".vsprojtype";
					}
					else
					{
						buildtypeproperty=string.Format("{0}.buildtype",group);
						vsprojtypeproperty="package."+project+"."+group+"."+project+".vsprojtype";
					}
					// The type is examined only when the buildtype property exists. An explicit
					// vsprojtype property wins, and any value other than 'csproj' means vcproj.
					// Without that property, IsCSharp decides from the build type's build.tasks
					// option.
					if(Project.Properties.Contains(buildtypeproperty))
					{	string buildType=Project.Properties[buildtypeproperty];
						
						if(Project.Properties.Contains(vsprojtypeproperty))
						{
							if(Project.Properties[vsprojtypeproperty]=="csproj")
							{
								projecttype="csproj";
							}
							else
							{
								projecttype="vcproj";
							}							                         
						}
						else if(IsCSharp(buildType))
						{
						    projecttype="csproj";
						}	
					}
				}
				//if project type define in settings.xml, we use that information as high priority
				else
				{
					// A type attribute overrides every property and must expand to exactly
					// 'vcproj' or 'csproj', otherwise ProjectTypeCheck throws.
					projecttype=ProjectTypeCheck(Project.ExpandProperties(type.InnerText));
				}				                
			}
			else
			{				                                     
				if (type==null)
				{
					// The exported property value is taken as is, without ProjectTypeCheck. Any
					// value other than 'csproj' therefore goes to the vcproj layout below, with
					// that value as the file extension.
					string dependsvsprojtypeproperty="package."+project+"."+group+"."+module+".vsprojtype";
					//we try to get Vs project type define in other settings.xml
					if(Project.Properties.Contains(dependsvsprojtypeproperty))
						projecttype=Project.Properties[dependsvsprojtypeproperty];
				}
				else
				{
					projecttype=ProjectTypeCheck(Project.ExpandProperties(type.InnerText));
				}
				                
			}	
			// csproj layout: when cross is true, or the module already starts with 'cross-', both
			// the folder and the file carry exactly one 'cross-' prefix. A
			// <project>.<module>.vcproj-name-cross property forces the prefix for non-cross
			// callers as well. Example: cross module 'tool' gives
			// builddir\cross-tool\cross-tool.csproj, and module 'cross-tool' gives the same path.
			if (projecttype==@"csproj")
			{
				if (cross)
				{
					if (module.StartsWith("cross-"))
					{
						return string.Format(@"{0}\{1}\{1}.{2}",builddir,module,projecttype);
					}
					return string.Format(@"{0}\cross-{1}\cross-{1}.{2}",builddir,module,projecttype);
				}
				else if (module.StartsWith("cross-"))
				{
					return string.Format(@"{0}\{1}\{1}.{2}",builddir,module,projecttype);
				}
				else if (Project.Properties.Contains(project + "." + module + ".vcproj-name-cross"))
				{					
					return string.Format(@"{0}\cross-{1}\cross-{1}.{2}",builddir,module,projecttype);
				}
                else if (Project.Properties["package." + project + ".designermode"]!=null && Project.Properties["package." + project + ".designermode"]=="true")
                {
                    string dir;
                    // Only the first lookup for a given project and module reads the property; the
                    // static cache answers every later call, in this instance and in others.
                    if (sProjectRootDirs.Contains("___private_" + project + "." + module + ".csproj_projroot"))
                    {
                        dir = (string)(sProjectRootDirs["___private_" + project + "." + module + ".csproj_projroot"]);
                    }
                    else
                    {
                        dir = Project.Properties["___private_" + project + "." + module + ".csproj_projroot"];
                        sProjectRootDirs.Add("___private_" + project + "." + module + ".csproj_projroot", dir);
                    }
                    return string.Format(@"{0}\{1}.{2}",dir,module,projecttype);
                }
				else 
				{
					return string.Format(@"{0}\{1}\{1}.{2}",builddir,module,projecttype);
				}
			}
			else
			{
				string projectFullPath = "";

				// Packages flagged <project>.is-using-rwconfig1x keep their project under a
				// per-config build directory. Example: builddir 'C:\b', config 'pc-debug' and
				// module 'core' give 'C:\b\pc-debug\build\core.vcproj'. The cross rules match the
				// default vcproj layout further below.
				if (Project.Properties.Contains(project + ".is-using-rwconfig1x"))
				{
					//For multi-configurations, generate by redefining builddir.
					string configBuilddirPath = builddir + "\\" + Project.Properties["config"] + "\\build";
					if (cross)
					{
						if (module.StartsWith("cross-"))
						{
							projectFullPath = string.Format(@"{0}\{1}.{2}",configBuilddirPath,module,projecttype);
						}
						else
						{
							projectFullPath = string.Format(@"{0}\cross-{1}.{2}",configBuilddirPath,module,projecttype);	
						}
					}
					else if (module.StartsWith("cross-"))
					{
						projectFullPath = string.Format(@"{0}\{1}.{2}",configBuilddirPath ,module,projecttype);
					}
					else if (Project.Properties.Contains(project + "." + module + ".vcproj-name-cross"))
					{					
						projectFullPath = string.Format(@"{0}\cross-{1}.{2}",configBuilddirPath,module,projecttype);
					}
					else 
					{
						projectFullPath = string.Format(@"{0}\{1}.{2}",configBuilddirPath,module,projecttype);
					}
                    //Check if target is not a single config generation
                    if (!Project.Properties.Contains("generate-single-config"))
                    {
                        //Copy to corresponding root path.
                        string tmpProjectFullPath = projectFullPath.Replace(configBuilddirPath, builddir);

						//Save tools specific projects in different file names
						if(NantToVSTools.IsToolConfigBuild(this.Project.Properties["package.configs"]))
						{
							string ext = Path.GetExtension(tmpProjectFullPath);						
							if ( ext == ".vcproj" || ext == ".csproj" )
							{							
								string filename = Path.GetFileNameWithoutExtension(tmpProjectFullPath);
								string basedir = Path.GetDirectoryName (tmpProjectFullPath);
								tmpProjectFullPath = Path.Combine(basedir,filename+"-tools"+ext);
							}
						}

                        File.Copy(projectFullPath, tmpProjectFullPath, true);
                    }
				}
				
                // Single-config generation returns early. rwconfig1x packages use the per-config
                // path just built. Other packages use the location exported in
                // <project>.<module>.vcprojlocation, or in the <project>.cross-<module> variant
                // when vcproj-name-cross is set.
                if (Project.Properties.Contains("generate-single-config"))
                {
                    //For single config generation, get projects from default configuration(but not force rwcite1.x style setting).
                    if (Project.Properties.Contains(project + ".is-using-rwconfig1x"))
                        return projectFullPath;
                    
					if (Project.Properties.Contains(project + "." + module + ".vcproj-name-cross"))
                    {
						return Project.Properties[project + ".cross-" + module + ".vcprojlocation"];
                        
                    }
                    return Project.Properties[project + "." + module + ".vcprojlocation"];
                }

				// Default vcproj layout: the cross rules are the same as for csproj but without a
				// module folder. A cross request or vcproj-name-cross gives
				// builddir\cross-<module>.vcproj, and a module already starting with 'cross-'
				// keeps its name.
				if (cross)
				{
					if (module.StartsWith("cross-"))
					{
						return string.Format(@"{0}\{1}.{2}",builddir,module,projecttype);
					}
					return string.Format(@"{0}\cross-{1}.{2}",builddir,module,projecttype);
				}
				else if (module.StartsWith("cross-"))
				{
					return string.Format(@"{0}\{1}.{2}",builddir,module,projecttype);
				}
				else if (Project.Properties.Contains(project + "." + module + ".vcproj-name-cross"))
				{					
					return string.Format(@"{0}\cross-{1}.{2}",builddir,module,projecttype);
				}
				else 
				{
					return string.Format(@"{0}\{1}.{2}",builddir,module,projecttype);
				}			
			}


		}
		
		/// <summary>
		/// Runs five XPath checks over the task element before any project is processed. For the
		/// first failing level it throws a BuildException naming every offending element or
		/// attribute there. Allowed children are: under &lt;slnmaker&gt;, project, configmap,
		/// module, matchconfig, perforce, if and unless; under &lt;configmap&gt;, config, if and
		/// unless; under &lt;project&gt;, depends, if, unless and failonmissing.
		/// </summary>
		void CheckSlnMakerSyntax(XmlNode node)
		{
			//check if there are invalid nodes
			XmlNodeList invalidNodes=node.SelectNodes("./*[not(local-name()='project') and not(local-name()='configmap') and not(local-name()='unless') and not(local-name()='if') and not(local-name()='perforce') and not(local-name()='module') and not(local-name()='matchconfig')]");
			// Names are joined with a leading space and TrimStart removes it for the message, so
			// stray <foo/> and <bar/> are reported as 'foo bar'. An empty string means the level
			// passed.
			string invalidinfo="";
			for(int i=0;i<invalidNodes.Count;i++)
				invalidinfo+=" "+invalidNodes.Item(i).LocalName;
			if (invalidinfo!="")
				throw new BuildException("Error: Invalid node(s) '"+invalidinfo.TrimStart()+"' are found under <slnmaker> in package '"+Project.Properties["package.name"]+"'!");
			
			invalidNodes=node.SelectNodes("./configmap/*[not(local-name()='config') and not(local-name()='unless') and not(local-name()='if')]");
			invalidinfo="";			
			for(int i=0;i<invalidNodes.Count;i++)
				invalidinfo+=" "+invalidNodes.Item(i).LocalName;
			if (invalidinfo!="")
				throw new BuildException("Error: Invalid node(s) '"+invalidinfo.TrimStart()+"' are found under <configmap> in package '"+Project.Properties["package.name"]+"'!");
			
			invalidNodes=node.SelectNodes("./project/*[not(local-name()='depends') and not(local-name()='unless') and not(local-name()='if') and not(local-name()='failonmissing')]");
			invalidinfo="";
			for(int i=0;i<invalidNodes.Count;i++)
				invalidinfo+=" "+invalidNodes.Item(i).LocalName;
			if (invalidinfo!="")
				throw new BuildException("Error: Invalid node(s) '"+invalidinfo.TrimStart()+"' are found under <project> in package '"+Project.Properties["package.name"]+"'!");
			
			
			// Attributes are checked separately from child elements. <project> accepts name,
			// modules, type, path, group, buildmodules, if, unless and failonmissing. <depends>
			// accepts the same set without group and buildmodules.
			invalidNodes=node.SelectNodes ("./project/@*[not(local-name()='name') and not(local-name()='modules') and not(local-name()='type') and not(local-name()='path') and not(local-name()='group') and not(local-name()='buildmodules') and not(local-name()='unless') and not(local-name()='if') and not(local-name()='failonmissing')]");
			invalidinfo="";
			for(int i=0;i<invalidNodes.Count;i++)
				invalidinfo+=" "+invalidNodes.Item(i).LocalName;
			if (invalidinfo!="")
				throw new BuildException("Error: Invalid attribute(s) '"+invalidinfo.TrimStart()+"' are found inside <project> in package '"+Project.Properties["package.name"]+"'!");
			
			invalidNodes=node.SelectNodes("./project/depends/@*[not(local-name()='name') and not(local-name()='modules') and not(local-name()='type') and not(local-name()='path') and not(local-name()='unless') and not(local-name()='if') and not(local-name()='failonmissing')]");
			invalidinfo="";
			for(int i=0;i<invalidNodes.Count;i++)
				invalidinfo+=" "+invalidNodes.Item(i).LocalName;
			if (invalidinfo!="")
				throw new BuildException("Error: Invalid attribute(s) '"+invalidinfo.TrimStart()+"' are found inside <depends> in package '"+Project.Properties["package.name"]+"'!");
		}
		
		/// <summary>
		/// Looks up the named option set for the build type and returns true when its build.tasks
		/// option contains the substring 'csc'. A missing option set or a missing option gives
		/// false.
		/// </summary>
		protected bool IsCSharp(string buildType)
		{
			bool result = false;
			
			OptionSet buildTypeOptions = Project.NamedOptionSets[buildType];
			if (buildTypeOptions != null)
			{
				string buildTasks = buildTypeOptions.Options["build.tasks"];
				if (buildTasks != null)
				{
					if (buildTasks.IndexOf("csc") != -1)
						result = true;
				}
			}
			return result;
		}

		/// <summary>
		/// True only when the build type's option set has an 'easharp' option that bool.Parse reads
		/// as true; bool.Parse ignores letter case, so 'True' also counts. Values such as 'yes'
		/// make bool.Parse throw, which is caught and gives false.
		/// </summary>
		protected bool IsEASharp(string buildType)
		{
			bool result = false;
			
			OptionSet buildTypeOptions = Project.NamedOptionSets[buildType];
			if (buildTypeOptions != null)
			{
				string isEasharpString = buildTypeOptions.Options["easharp"];
				try
				{
					if (isEasharpString != null)
					{	
						if (bool.Parse(isEasharpString))
						{
							result = true;
						}
					}
				} catch(Exception)
				{
					// skip when easharp is not set or true or false.
				}
			}
			return result;
		}

		/// <summary>
		/// The property name depends on whether the module is the group itself. With group 'test'
		/// and module 'test' it reads 'test.csproj.unittest'; with module 'unit' it reads
		/// 'test.unit.csproj.unittest'. The value must parse as boolean true; an absent, empty or
		/// unparsable value gives false.
		/// </summary>
		protected bool IsCSharpUnitTest(string group, string module)
		{
			bool result = false;
			
			string cSharpUnitTestProperty = string.Empty;
			
			if (group == module)
			{
				cSharpUnitTestProperty = string.Format("{0}.csproj.unittest",group);
			}
			else
			{
				cSharpUnitTestProperty = string.Format (
					"{0}.{1}.csproj.unittest",group,module);
			}
			
			if (Project.Properties.Contains(cSharpUnitTestProperty))
			{
				string isUnitTestString = Project.Properties[cSharpUnitTestProperty];
				try
				{
					if (!String.IsNullOrEmpty(isUnitTestString))
					{	
						if (bool.Parse(isUnitTestString))
						{
							result = true;
						}
					}
				} catch(Exception)
				{
					// skip when csproj.unittest is not set or true or false.
				}
			}
			return result;
		}
		
        // Called by NAnt
        protected override void InitializeTask(XmlNode taskNode)
        {
              
            // Created before anything else so the folder processing at the end of this method has
            // an instance. Next comes the output default: without an output attribute, the .sln
            // goes into package.builddir as <package.name>.sln, or as <module>.sln when module is
            // set. mRootPath is then taken from the directory of the resolved Output path.
            solutionFolders = new SolutionFolders(LogPrefix);

            
            // Set Defaults for the 'output' element if it wasn't specified
            if (mOutput == null)
            {
                // Always put it in 'package.builddir'
                mOutput = Project.Properties["package.builddir"] + Path.DirectorySeparatorChar;
                // The name (and path) should be 'package.builddir'\if(module==null)<package.name>.sln else <module>.sln

                if (mModule == null)
                    mOutput += Project.Properties["package.name"] + ".sln";
                else
                    mOutput += mModule + ".sln";
            }
            else
                mOutput = Path.GetFullPath(mOutput);
			
			// The root path is the directory that holds the sln.
			mRootPath = Path.GetDirectoryName(Output);
            // These locals are reused for every <project> and <depends> element below, and each
            // iteration reassigns them before reading them.
            XmlAttribute projectNameAttribute;
            XmlAttribute projectPathAttribute;
			XmlAttribute projectModulesAttribute;
			XmlAttribute projectGroupAttribute; // if you are specifying this then it means that you want the group's module that all get generated.
			XmlAttribute projectBuildModulesAttribute; // If you want to grab these modules, instead of the default module names
			XmlAttribute projectTypeAttribute;

            XmlAttribute dependsPathAttribute;
            XmlAttribute dependsNameAttribute;
			XmlAttribute dependsModulesAttribute;
			XmlAttribute dependsTypeAttribute;

            // Remembers the last <project modules=...> whose expanded list had exactly one entry,
            // and it keeps that value across <project> elements. The <depends> branch reads it to
            // decide whether a dependency's exported modules resolve to cross projects.
            XmlAttribute defaultModulesAttribute=null;

            string fileName;
            string dependsFileName;
			
			// Validation runs before any attribute is read, so a misspelt element or attribute
			// stops the build instead of being ignored.
			CheckSlnMakerSyntax(taskNode);			

            // Every <config> under every <configmap> must carry both prefix and bestmatch. A
            // prefix given twice anywhere makes Hashtable.Add throw an ArgumentException.
            foreach (XmlNode node in taskNode.SelectNodes("./configmap")) {
                foreach (XmlNode config in node.SelectNodes ("./config")) {
                    XmlAttribute configName = config.Attributes ["prefix"];
                    XmlAttribute bestmatch = config.Attributes ["bestmatch"];
                    if (configName == null || bestmatch == null) {
                        throw new BuildException ("ERROR: Must specify both 'name' or 'bestmatch' attribute for <config> XML element.");
                    }
                    mConfigBestMatchMap.Add (configName.Value, bestmatch.Value);
                }
            }

            // Each <project> must use exactly one addressing form: name (optionally with modules),
            // modules alone (meaning this package), group (optionally with buildmodules), or path
            // (without type). The nested checks below throw for every other combination.
            foreach (XmlNode node in taskNode.SelectNodes("./project")) {
                projectPathAttribute = node.Attributes ["path"];
                projectNameAttribute = node.Attributes ["name"];
                projectModulesAttribute = node.Attributes ["modules"];
                projectGroupAttribute = node.Attributes ["group"];
                projectBuildModulesAttribute = node.Attributes ["buildmodules"];
				projectTypeAttribute = node.Attributes ["type"];

                // The values set here select the branch below: a non-empty projectName takes the
                // name branch, otherwise a non-empty projectGroup takes the group branch, and
                // anything else takes the path branch.
                string projectName=String.Empty;
				string projectModulesString=String.Empty;
				string projectGroup=String.Empty;

                if (projectNameAttribute == null) {
                    if (projectPathAttribute == null) {
                        if (projectModulesAttribute == null) {
                            if (projectGroupAttribute == null) {
                                throw new BuildException ("ERROR: Must have a 'path', 'name', 'modules' or 'group' attribute for each <project> XML element.");
                            } else {
                                projectGroup = projectGroupAttribute.InnerText;
                            }
                        } else if (projectGroupAttribute == null) {
                            // modules without name refers to modules of the package being built,
                            // so the current package.name becomes the project name.
                            projectName = Project.Properties ["package.name"];
                            projectModulesString = projectName;
                        } else {
                            throw new BuildException ("ERROR: Cannot specify 'modules' and 'group' attributes for the same <project> XML element.");
                        }
                    } else if (projectModulesAttribute == null) {
                        if (projectGroupAttribute == null) {
                            if (projectTypeAttribute != null) {
                                throw new BuildException ("ERROR: Cannot specify 'path' and 'type' attributes for the same <project> XML element.");
                            }

                        } else {
                            throw new BuildException ("ERROR: Cannot specify 'path' and 'group' attributes for the same <project> XML element.");
                        }
                    } else {
                        throw new BuildException ("ERROR: Cannot specify 'path' and 'modules' attributes for the same <project> XML element.");
                    }
                } else {
                    if (projectPathAttribute != null) {
                        throw new BuildException ("ERROR: Cannot specify 'path' and 'name' attributes for the same <project> XML element.");
                    } else if (projectGroupAttribute == null) {
                        projectName = projectNameAttribute.InnerText;
                        projectModulesString = projectName;
                    } else {
                        throw new BuildException ("ERROR: Cannot specify 'name' and 'group' attributes for the same <project> XML element.");
                    }
                }

                // Process Project 'if' and 'unless' attributes
                if (GetConditionAttribute (node, "project"))
                {
                    //process 'failonmissing' attribute
                    bool projectFailOnMissing=GetFailOnMissingAttribute(node,"project");
                    // Fetched before the branches so that the multi-name branch and the group
                    // branch can reject <depends> children before anything is added.
                    XmlNodeList dependNodes = node.SelectNodes("./depends");
                    // Ends up holding the result of the last AddNewProjectInfo call for this
                    // <project>. It is null when that file was missing and failonmissing is false,
                    // and <depends> children attach to it.
                    ProjectInfo pi = null;
                    // builddir of the last named project. It is used later to rebuild module paths
                    // when a dependency has to be attached to several modules.
                    string outputDir = null;
                    string firstProjectName = null;
                    // Becomes true once a second module from a modules= list has been added. After
                    // that, each <depends> is attached to every added module instead of only to
                    // pi.
                    bool outputAsSolutionItem = false;

                    if (projectName != string.Empty) {
						// Called only for its check: a type attribute other than vcproj or csproj
						// throws here, before any path is built.
						GetProjectType(node.Attributes ["type"]);
						// Names are expanded and then split. With several names, modules= and
						// <depends> are rejected because they could not be tied to a single
						// project.
						string[] projectNames = NantToVSTools.TrimAndSplit (Project.ExpandProperties (projectName));
						if (projectNames.Length > 1) {
							if (projectModulesAttribute != null) {
								string err = string.Format ("Multiple '<project names' specified, 'modules=' is ambiguous - what project do they refer to?\n{0}", projectName);
								throw new BuildException (err);
							}
							if (dependNodes.Count > 0) {
								string err = string.Format ("Multiple '<project names' specified, '<depends>' is ambiguous - what project does it refer to?\n{0}", projectName);
								throw new BuildException (err);
							}
						}
						firstProjectName = projectNames[0];
						// These dependencies are for all packages, run through each.
						foreach (string aProjectName in projectNames) {
							if (aProjectName != string.Empty) {
								// GetBuilddirForProject throws when package.<name>.builddir is
								// undefined, so an unknown project name fails here.
								string projectBuilddir = GetBuilddirForProject (aProjectName);
								outputDir = GetBuilddirForProject (aProjectName);
								// With modules=, each listed module becomes its own project under
								// the runtime group. Without it, the project is assumed to have a
								// single module named like the project itself.
								if (projectModulesAttribute != null) {
									string ModulesString = Project.ExpandProperties (projectModulesAttribute.InnerText);
									string[] Modules = NantToVSTools.TrimAndSplit (ModulesString);
									if (Modules.Length == 1) {
										defaultModulesAttribute = projectModulesAttribute;
									}
									int count = 0;
									foreach (string projectModulesName in Modules) {
										if (projectModulesName != string.Empty) {
											fileName = GetProjectFileName (projectBuilddir,
											                         "runtime", aProjectName,
											                         projectModulesName, false,
											                         node.Attributes ["type"]);

											// A missing file returns null when failonmissing is
											// false, so count only grows for modules that were
											// actually added.
											pi = AddNewProjectInfo (fileName, projectFailOnMissing,
											                        Project.Properties["package.name"]);
											if (pi != null) {
												count++;
												outputAsSolutionItem = count > 1;
											}
										}
									}
								} else {
									fileName = GetProjectFileName (projectBuilddir,
									                               "runtime", aProjectName,
									                               aProjectName, false,
									                               node.Attributes ["type"]);
									pi = AddNewProjectInfo (fileName, projectFailOnMissing,
									                        Project.Properties["package.name"]);
								}
							}
						}
					}
					else if (projectGroup != string.Empty) {
						// The module list is taken, in order of priority, from the buildmodules
						// attribute, then the <group>.buildmodules property, then a lone module
						// named after the group when <group>.buildtype exists. A group with none
						// of these is skipped entirely by continue.
						string[] projectModules;
                        bool runtimeOnly = false;
						if (projectBuildModulesAttribute!=null)
						{	string ModulesString=Project.ExpandProperties(projectBuildModulesAttribute.InnerText);
							projectModules=NantToVSTools.TrimAndSplit(ModulesString);
						}
						else if (Project.Properties.Contains(projectGroup + ".buildmodules"))
						{	string ModulesString=Project.Properties[projectGroup + ".buildmodules"];										
							projectModules=NantToVSTools.TrimAndSplit(ModulesString);
						}
						else
						{
							if (Project.Properties.Contains(projectGroup + ".buildtype")) 
							{
								projectModules = new String[] {projectGroup};
								// Marks the single-module form. It changes which
								// moduledependencies properties are read and which run types are
								// scanned further below.
								runtimeOnly = true;
							} 
							else
							{
								continue;
							}
						}
                        // Process <depends> under a <project group="xxx">
                        if (dependNodes.Count > 0) {
                            string error = string.Format("ERROR: Cannot specify <depends> sub-elements for <project group='{0}'>.", projectGroup);
                            throw new BuildException(error);
                        }
                        foreach (string moduleName in projectModules)
						{
							// Empty entries are skipped, and so are modules excluded by
							// IsModuleNeeded through the <package>.<group>.buildmodules property.
							if (moduleName != string.Empty && IsModuleNeeded(moduleName, projectGroup))
							{
								// Group modules always belong to the current package, so their
								// project files are located under its own builddir.
								string projectBuilddir = Project.Properties["package.builddir"];

								string buildTypeName;

								// The naming rule matches GetProjectFileName: a per-module
								// buildtype when the group defines buildmodules, otherwise
								// <module>.buildtype.
								if (Project.Properties.Contains(projectGroup + ".buildmodules"))
								{
									buildTypeName = string.Format("{0}.{1}.buildtype", projectGroup, moduleName);
								}
								else
								{
									buildTypeName = string.Format("{0}.buildtype", moduleName);
								}

								string buildmodulesSuffix, otherBuildmodulesSuffix;
								buildmodulesSuffix = "";
								otherBuildmodulesSuffix = "";

								string platBuilddependenciesName;
								string config_system = Project.Properties["config-system"];
								string cc = Project.Properties["cc"];
								string buildType = Project.Properties[buildTypeName];
								// Translating here, is a pain, it means that we can't just use the myBuildType when combining build.tasks etc.
								
								if (buildType == "Library")
									buildType = "StdLibrary";
								else if (buildType == "Program")
									buildType = "StdProgram";

								// For the 'ps3' config-system, the build type's cc (or the global
								// cc) is compared with the cc of the ps3spu option set. When they
								// are equal, dependency module lists are read with the '.spu'
								// suffix and the unsuffixed lists become the 'other' lists;
								// otherwise it is the reverse. Example: matching compilers make
								// the lookup use package.<dep>.runtime.buildmodules.spu.
								if (config_system == "ps3" && Project.NamedOptionSets.Contains(buildType))
								{
									if (Project.NamedOptionSets[buildType].Options.Contains("cc"))
									{
										cc = Project.NamedOptionSets[buildType].Options["cc"];
									}

									string spucc = Project.NamedOptionSets["ps3spu"].Options["cc"];
									if (cc.Equals(spucc))
									{
										buildmodulesSuffix = ".spu";
										otherBuildmodulesSuffix = "";
									}
									else
									{
										otherBuildmodulesSuffix = ".spu";
										buildmodulesSuffix = "";
									}
								}
								
								// A missing buildtype is fatal only when the modules came from
								// group properties; with a buildmodules attribute, the module is
								// processed without it.
								if (!Project.Properties.Contains(buildTypeName)) 
								{
									if (projectBuildModulesAttribute == null)
										throw new BuildException(string.Format("ERROR: {0} is not defined, so we don't know what this module is!", buildTypeName));
								}
								
								// The file name follows three rules. A module distinct from the
								// group uses its own name. The runtime group's own module is named
								// after the package. Any other group's own module is
								// '<group>-<package>'. Example: package 'foo' and group 'test'
								// without buildmodules give builddir\test-foo.vcproj.
								if(projectGroup!=moduleName)
								{
									fileName=GetProjectFileName(projectBuilddir,projectGroup,Project.Properties["package.name"],moduleName,false,null);
								}
								else 
								{
									if(projectGroup=="runtime")
									{
										fileName=GetProjectFileName(projectBuilddir,projectGroup,Project.Properties["package.name"],Project.Properties["package.name"],false,null);
									}
									else
									{											
										fileName=GetProjectFileName(projectBuilddir,projectGroup,Project.Properties["package.name"],projectGroup+"-"+Project.Properties["package.name"],false,null);
									}
								}

                                // When this returns null (missing file, failonmissing false), the
                                // continue below skips the whole dependency scan for this module.
                                pi=AddNewProjectInfo(fileName,projectFailOnMissing,Project.Properties["package.name"]);
                                // set up the csharp variable
                                if (pi != null)
								{
									// IsEASharp receives the remapped name, so a build type of
									// Library is checked against the StdLibrary option set.
									pi.IsEASharp = IsEASharp(buildType);
									pi.IsCSharpUnitTest = IsCSharpUnitTest(projectGroup,moduleName);
								}
								else
									continue;
								// Check for buildmodule specific dependencies first
								if (Project.Properties.Contains(projectGroup + ".buildmodules"))
								{
									// builddependencies lists other packages. The common property
									// and the config-system-specific property are concatenated, so
									// 'runtime.core.builddependencies'='a' together with
									// 'runtime.core.builddependencies.pc'='b' gives 'a b'.
									buildTypeName = string.Format("{0}.{1}.builddependencies", projectGroup, moduleName);
									platBuilddependenciesName = string.Format("{0}.{1}.builddependencies.{2}",projectGroup, moduleName,Project.Properties["config-system"]);
								}
								else
								{
									buildTypeName = string.Format("{0}.builddependencies", moduleName);
									platBuilddependenciesName = string.Format("{0}.builddependencies.{1}", moduleName, Project.Properties["config-system"]);
								}
								string builddependencies = string.Empty;
								
								if (Project.Properties.Contains(buildTypeName))
								{
									builddependencies = Project.Properties[buildTypeName];
								}

								if (Project.Properties.Contains(platBuilddependenciesName))
								{
									builddependencies = builddependencies + " " +
										Project.Properties[platBuilddependenciesName];
								}

								if (builddependencies != string.Empty)
								{
									string [] depends = NantToVSTools.TrimAndSplit(builddependencies);
									foreach (string depend in depends)
									{
										// A dependency package is linked only when its
										// masterconfig release is auto-buildable and it is not a
										// zero-module package for this module. IsAutoBuildable
										// throws when no master version is listed.
										if (depend != string.Empty && IsAutoBuildable (depend) && !IsZeroModulePackage (projectGroup, moduleName, depend))
										{
                                            string otherBuildmodulesName, platBuildmodulesName, otherPlatBuildmodulesName;
                                            otherBuildmodulesName = "";
											platBuildmodulesName = "";
											otherPlatBuildmodulesName = "";
											string moduleBuildmodulesName, buildmodulesName;
											buildmodulesName = "";
											// Checks for a per-module override of which modules of
											// the dependency to use:
											// '<group>.<module>.<dep>.runtime.buildmodules', or
											// '<group>.<dep>.runtime.buildmodules' when the module
											// is the group. A non-blank override becomes the
											// property name to read. A blank or absent one falls
											// back to the dependency's exported
											// package.<dep>.runtime.buildmodules with the suffix
											// chosen above.
											moduleBuildmodulesName = string.Format("{3}.{2}.{0}.{1}.buildmodules", depend, "runtime", moduleName,projectGroup);
											string moduleBuildmodulesPlatName = string.Format("{4}.{3}.{0}.{1}.buildmodules.{2}",depend,"runtime",Project.Properties["config-system"],moduleName,projectGroup);
											if (moduleName == projectGroup)
											{
												moduleBuildmodulesName = string.Format("{2}.{0}.{1}.buildmodules", depend, "runtime", projectGroup);
												moduleBuildmodulesPlatName = string.Format("{3}.{0}.{1}.buildmodules.{2}", depend, "runtime", Project.Properties["config-system"],projectGroup);
											}
											if (Project.Properties.Contains(moduleBuildmodulesName))
											{
											    	buildmodulesName = NantToVSTools.TrimBlanks(Project.Properties[moduleBuildmodulesName]);

											    	if (buildmodulesName == "")
											    	{

												        buildmodulesName = string.Format("package.{0}.runtime.buildmodules{1}", depend, buildmodulesSuffix);
													        otherBuildmodulesName = string.Format("package.{0}.runtime.buildmodules{1}", depend, otherBuildmodulesSuffix);
											        }
											        else
											        {
											        	buildmodulesName = moduleBuildmodulesName;
											        }
											}
											else
											{
												buildmodulesName = string.Format("package.{0}.runtime.buildmodules{1}", depend, buildmodulesSuffix);
												otherBuildmodulesName = string.Format("package.{0}.runtime.buildmodules{1}", depend, otherBuildmodulesSuffix);
											}

                                            // The same override-or-fallback choice is made for the
                                            // config-system-specific list. Example: the fallback
                                            // name for a '.spu' module on 'ps3' is
                                            // package.<dep>.runtime.buildmodules.spu.ps3.
                                            if (Project.Properties.Contains(moduleBuildmodulesPlatName))
					                        {
					                            platBuildmodulesName = NantToVSTools.TrimBlanks(Project.Properties[moduleBuildmodulesPlatName]);
					                            if (platBuildmodulesName == "")
						                        {
					                                platBuildmodulesName = string.Format("package.{0}.runtime.buildmodules{2}.{1}", depend, Project.Properties["config-system"], buildmodulesSuffix);
					                                otherPlatBuildmodulesName = string.Format("package.{0}.runtime.buildmodules{2}.{1}", depend, Project.Properties["config-system"], otherBuildmodulesSuffix);
						                        }
						                        else
						                        {
                                                    platBuildmodulesName = moduleBuildmodulesPlatName;
						                        }
                                            }
					                        else
                                            {
												platBuildmodulesName = string.Format("package.{0}.runtime.buildmodules{2}.{1}", depend, Project.Properties["config-system"], buildmodulesSuffix);
												otherPlatBuildmodulesName = string.Format("package.{0}.runtime.buildmodules{2}.{1}", depend, Project.Properties["config-system"], otherBuildmodulesSuffix);
                                            }

											// When either chosen list exists, each module it names
											// becomes a dependency project. When neither it nor
											// the 'other'-suffix lists exist, the dependency is
											// treated as a single module named after the package.
											// When only the other-suffix lists exist, nothing is
											// added.
											if (Project.Properties.Contains(buildmodulesName) || Project.Properties.Contains(platBuildmodulesName))
											{
												// Dependency project paths are built under the
												// dependency package's own builddir.
												projectBuilddir=Project.Properties[string.Format("package.{0}.builddir",depend)];

												if (Project.Properties.Contains(buildmodulesName))
												{
													string fileTypedBuilddependencies=Project.Properties[buildmodulesName];
													// On 'ps3', a list without the '.spu' suffix is
													// filtered against the other list. Modules found in
													// both are dropped when the dependency defines
													// package.<dep>.<module>.islibrary, and all others
													// are kept. Example: list 'a b', other list 'b' and
													// b.islibrary defined give ' a'.
													if (Project.Properties["config-system"] == "ps3" && !buildmodulesName.EndsWith(".spu"))
													{
														string fileBuilddependencies = "";
														string filteredModules = "";
														if(Project.Properties.Contains(otherBuildmodulesName))
														    fileBuilddependencies = Project.Properties[otherBuildmodulesName];
														string[] dependModules = NantToVSTools.TrimAndSplit(fileTypedBuilddependencies);
														foreach (string filedepend in dependModules)
														{
															if ( !ListContainsString(fileBuilddependencies,filedepend))
															{
																filteredModules += " " + filedepend;
															}
															else if (!Project.Properties.Contains("package." + depend + "." +filedepend + ".islibrary"))
																filteredModules += " " + filedepend;
														}
														fileTypedBuilddependencies = filteredModules;
													}
                                                    foreach (string filedepend in NantToVSTools.TrimAndSplit(fileTypedBuilddependencies))
													{
														if (filedepend != string.Empty)
														{
														    // A module whose name starts with 'cross' requests
														    // the cross-named project of each dependency module.
														    if (moduleName.StartsWith("cross"))
                                                                fileName=GetProjectFileName(projectBuilddir,"runtime",depend,filedepend,true,null);
                                                            else
                                                                fileName=GetProjectFileName(projectBuilddir,"runtime",depend,filedepend,false,null);
															AddNewDependency(pi,fileName,projectFailOnMissing,depend);
														}
													}
												}
												if (Project.Properties.Contains(platBuildmodulesName))
												{
													string platFileTypedBuilddependencies = Project.Properties[platBuildmodulesName];
													// The same filter applies to the platform list,
													// where '.spu.' inside the property name marks the
													// suffixed variant.
													if (Project.Properties["config-system"] == "ps3" && platBuildmodulesName.IndexOf(".spu.") == -1)
													{
														string fileBuilddependencies = "";
														string filteredModules = "";
														if(Project.Properties.Contains(otherPlatBuildmodulesName))
														    fileBuilddependencies = Project.Properties[otherPlatBuildmodulesName];
														string[] dependModules = NantToVSTools.TrimAndSplit(platFileTypedBuilddependencies);
														foreach (string filedepend in dependModules)
														{
															if (!ListContainsString(fileBuilddependencies,filedepend))
															{
																filteredModules += " " + filedepend;
															}
															else if(!Project.Properties.Contains("package." + depend + "." +filedepend + ".islibrary"))
																filteredModules += " " + filedepend;
														}
														platFileTypedBuilddependencies = filteredModules;
													}
                                                    foreach (string filedepend in NantToVSTools.TrimAndSplit(platFileTypedBuilddependencies))
													{
														if (filedepend != string.Empty)
														{
															if (moduleName.StartsWith("cross"))
                                                                fileName=GetProjectFileName(projectBuilddir,"runtime",depend,filedepend,true,null);
                                                            else
                                                                fileName=GetProjectFileName(projectBuilddir,"runtime",depend,filedepend,false,null);
															AddNewDependency(pi,fileName,projectFailOnMissing,depend);
														}
                                                    }
                                                }
                                            }
                                            else if (!Project.Properties.Contains(otherBuildmodulesName) && !Project.Properties.Contains(otherPlatBuildmodulesName))
                                            {
												// Single-module fallback: the dependency's project
												// is named after the package and is looked for under
												// its builddir.
												projectBuilddir = Project.Properties[string.Format("package.{0}.builddir", depend)];
                                                if (moduleName.StartsWith("cross"))
                                                    fileName=GetProjectFileName(projectBuilddir,"runtime",depend,depend,true,null);
                                                else
                                                    fileName=GetProjectFileName(projectBuilddir,"runtime",depend,depend,false,null);

												AddNewDependency(pi,fileName,projectFailOnMissing,depend);
											}
										}
									}
								}

								// Back to the current package's builddir for dependencies on
								// sibling modules. This read throws if the property is undefined.
								projectBuilddir = Project.Properties["package.builddir"];
								if (projectBuilddir == null)
									throw new BuildException("ERROR: Property 'package.builddir' undefined.");
								// Chooses which run types have their moduledependencies scanned.
								// The single-module form scans 'runtime', or nothing when the
								// module itself is called runtime. Otherwise 'runtime' is scanned
								// plus the group, unless the group is runtime. Example: group
								// 'test' scans runtime and test.
								string[] runTypes;
								if (runtimeOnly)
									if (moduleName == "runtime")
										runTypes = new string[] { };
									else
										runTypes = new string[] { "runtime" };
								else
									if (projectGroup == "runtime")
										runTypes = new string[] { "runtime" };
									else
										runTypes = new string[] { "runtime", projectGroup};
								foreach (string runType in runTypes) 
								{
									// The property is '<module>.<runType>.moduledependencies' in
									// the single-module form, otherwise
									// '<group>.<module>.<runType>.moduledependencies', e.g.
									// 'test.unit.runtime.moduledependencies'. Each listed module
									// resolves to a project of the current package in that run
									// type's group.
									if (runtimeOnly)
										buildTypeName = string.Format("{0}.{1}.moduledependencies", moduleName, runType);
									else 
										buildTypeName = string.Format("{0}.{1}.{2}.moduledependencies", projectGroup, moduleName, runType);

									if (Project.Properties.Contains(buildTypeName))
									{
										string[] moduleDependents = NantToVSTools.TrimAndSplit (Project.Properties [buildTypeName]);
										foreach (string dependModule in moduleDependents) {
											if (dependModule != string.Empty) {
												fileName = GetProjectFileName (projectBuilddir, 
																		   runType,
												                           Project.Properties["package.name"],
												                           dependModule, false, null);
												AddNewDependency (pi, fileName, projectFailOnMissing,
												                  Project.Properties["package.name"]);
											}
										}
									}
									// The config-system variant appends the system name, e.g.
									// 'test.unit.runtime.moduledependencies.pc', and its entries
									// are added the same way.
									string configSystem = Project.Properties["config-system"];
									if (runtimeOnly) 
										buildTypeName = string.Format("{0}.{2}.moduledependencies.{1}", moduleName, configSystem, runType);
									else
										buildTypeName = string.Format("{0}.{1}.{3}.moduledependencies.{2}",projectGroup,moduleName,configSystem,runType);
									if (Project.Properties.Contains(buildTypeName))
									{
										string[] moduleDependents = NantToVSTools.TrimAndSplit(Project.Properties[buildTypeName]);
										foreach (string dependModule in moduleDependents) {
											if (dependModule != string.Empty) {
												fileName = GetProjectFileName (projectBuilddir, 
																		   runType,
												                           Project.Properties["package.name"],
												                           dependModule, false, null);
												AddNewDependency (pi, fileName, projectFailOnMissing,
												                  Project.Properties["package.name"]);
											}
										}
									}
								}
							}
						}


					} else {
						// path= names a project file directly. It is expanded and made absolute
						// against the current directory before registration.
						fileName = Project.ExpandProperties (projectPathAttribute.InnerText);
						pi = AddNewProjectInfo (Path.GetFullPath (fileName), projectFailOnMissing, Project.Properties ["package.name"]);
					}
					// <depends> children are processed only for the name, modules and path forms,
					// since group projects have already thrown if they had any. A null pi skips
					// all of them.
					if (pi != null && projectGroup == string.Empty) {
						for (int i = 0; i < dependNodes.Count; i++) {
							XmlNode dependsNode = dependNodes.Item (i);
							dependsPathAttribute = dependsNode.Attributes ["path"];
							dependsNameAttribute = dependsNode.Attributes ["name"];
							dependsModulesAttribute = dependsNode.Attributes ["modules"];

							dependsTypeAttribute = dependsNode.Attributes ["type"];//only apply when name+modules
							string dependsName = string.Empty;
							// Same addressing rules as <project> without group: name (optionally
							// with modules or type), modules alone for this package, or path
							// alone.
							if (dependsNameAttribute == null) {
								if (dependsPathAttribute == null) {
									if (dependsModulesAttribute == null) {
										throw new BuildException (
										     "ERROR: Must have 'path', 'name' or 'modules' attribute for each <depends> XML element.");
									} else {
										dependsName = Project.Properties ["package.name"];
									}
								} else if (dependsModulesAttribute == null) {
									if (dependsTypeAttribute != null) {
										throw new BuildException ("ERROR: Cannot specify 'path' and 'type' attributes for the same <depends> XML element.");
									}
								} else {
									throw new BuildException (
									     "ERROR: Cannot specify 'path' and 'modules' attributes for the same <depends> XML element.");
								}
							} else {
								if (dependsPathAttribute != null) {
									throw new BuildException (
									     "ERROR: Cannot specify 'path' and 'name' attributes for the same <depends> XML element.");
								}
								dependsName = dependsNameAttribute.InnerText;
							}


							//process  if and unless attribute
							if (GetConditionAttribute (dependsNode, "depends")) {
								bool dependFailOnMissing = GetFailOnMissingAttribute (dependsNode, "depends");
								if (dependsName != string.Empty) {
									// Called only for its check, so an invalid type on <depends>
									// throws before any path is built.
									GetProjectType (dependsNode.Attributes ["type"]);
									string[] projectNames =
										NantToVSTools.TrimAndSplit (Project.ExpandProperties (dependsName));
									// An expanded name with no entries throws, and the message
									// includes the first <project> name for context.
									if (projectNames.Length == 0) {
										throw new BuildException ("Empty 'name' attribute for <depends name=>\n" + firstProjectName);
									}
									if (projectNames.Length > 1 && dependsModulesAttribute != null) {
										string err = string.Format ("Multiple '<project names' specified, 'modules=' is ambiguous - what project do they refer to?\n{0}", dependsName);
										throw new BuildException (err);
									}
                                    foreach (string dependProjectName in projectNames) {
                                        if (dependProjectName != string.Empty) {
                                            string dependsBuilddir = GetBuilddirForProject (dependProjectName);
                                            // When the parent listed several modules, each of them
                                            // receives this dependency. Every module path is
                                            // rebuilt from the parent's modules attribute and
                                            // looked up in ProjectInfos.
                                            if (outputAsSolutionItem) {
                                                projectModulesAttribute = node.Attributes ["modules"];

                                                string tmpProjectName = projectModulesString;


                                                string[] tmpProjectModules =
                                                    NantToVSTools.
                                                TrimAndSplit (Project.
                                                              ExpandProperties (projectModulesAttribute.InnerText));
                                                foreach (string tmpProjectModulesName in tmpProjectModules) {
                                                    string csprojPath =
                                                    GetProjectFileName (outputDir,
                                                                        "runtime", tmpProjectName,
                                                                        tmpProjectModulesName, false,
                                                                        node.Attributes ["type"]);
                                                    
                                                    // ProjectInfos is keyed by the exact string
                                                    // GetProjectFileName returned when the module was
                                                    // added, so a module that was never added, or whose
                                                    // rebuilt path differs, is skipped.
                                                    ProjectInfo pi1 = (ProjectInfo)ProjectInfos[csprojPath];
                                                    if (pi1 == null)
                                                        continue;

                                                    // When the dependency lists modules, each one
                                                    // becomes a dependency. Otherwise the dependency is
                                                    // a single module named after its package.
                                                    if (dependsModulesAttribute != null) {
                                                        dependsFileName = string.Empty;
                                                        string[] dependsModules =
                                                            NantToVSTools.TrimAndSplit (Project.
                                                                                        ExpandProperties
                                                                                        (dependsModulesAttribute.
                                                                                             InnerText));
                                                        foreach (string dependsModulesName in dependsModules) {
                                                            if (dependsModulesName != string.Empty) {
                                                                dependsFileName =
                                                                    GetProjectFileName (dependsBuilddir,
                                                                                        "runtime",
                                                                                        dependProjectName,
                                                                                        dependsModulesName, false,
                                                                                        dependsNode.
                                                                                            Attributes
                                                                                            ["type"]);
                                                                AddNewDependency (pi1, dependsFileName, dependFailOnMissing, dependProjectName);
                                                            }
                                                        }
                                                    } else {
                                                        dependsFileName =
                                                        GetProjectFileName (dependsBuilddir, "runtime",
                                                                            dependProjectName,
                                                                            dependProjectName, false,
                                                                            dependsNode.Attributes [
                                                                            "type"]);
                                                        AddNewDependency (pi1, dependsFileName, dependFailOnMissing, dependProjectName);
                                                    }
                                                }
                                            } else {

                                                // Without modules=, the dependency's exported
                                                // runtime module lists are consulted next, both the
                                                // common one and the config-system one. Only when
                                                // neither exists is a single module named after the
                                                // package assumed.
                                                string fileTypedBuilddependencies = string.Format ("package.{0}.runtime.buildmodules", dependProjectName);
                                                string fileTypedBuilddependenciesPlat = string.Format ("package.{0}.runtime.buildmodules.{1}", dependProjectName,Project.Properties["config-system"]);

                                                if (dependsModulesAttribute != null) {
                                                    dependsFileName = string.Empty;
                                                    string[] dependsModules =
                                                        NantToVSTools.TrimAndSplit (Project.
                                                                                    ExpandProperties (dependsModulesAttribute.
                                                                                                      InnerText));
                                                    foreach (string dependsModulesName in dependsModules) {
                                                        dependsFileName = GetProjectFileName (dependsBuilddir, "runtime",
                                                                                              dependProjectName,
                                                                                              dependsModulesName, false,
                                                                                              dependsNode.Attributes [
                                                                                                  "type"]);
                                                        // In this branch, dependencies attach only to pi,
                                                        // the project added last for this <project>.
                                                        AddNewDependency (pi, dependsFileName, dependFailOnMissing, dependProjectName);
                                                    }
                                                } else if (Project.Properties.Contains(fileTypedBuilddependencies) || Project.Properties.Contains(fileTypedBuilddependenciesPlat)) {
                                                    // Cross naming follows the remembered single-module
                                                    // attribute: if it starts with 'cross', every module
                                                    // in the dependency's exported lists resolves to its
                                                    // cross- project.
                                                    string pdefaultModulesAttributeText = "";
                                                    if(defaultModulesAttribute!=null)
                                                    {
                                                        pdefaultModulesAttributeText = defaultModulesAttribute.InnerText; 
                                                    } 
                                                    //if use the new Plat settings 
                                                    if(Project.Properties.Contains(fileTypedBuilddependencies))
                                                    {
                                                        string fileTypedBuilddependenciesProperty = Project.Properties[fileTypedBuilddependencies];
                                                        foreach(string filedepend in NantToVSTools.TrimAndSplit(Project.ExpandProperties(fileTypedBuilddependenciesProperty)))
                                                        {
                                                            if (pdefaultModulesAttributeText.StartsWith("cross"))
                                                                fileName=GetProjectFileName(dependsBuilddir,"runtime",dependProjectName,filedepend,true,dependsNode.Attributes["type"]);
                                                            else
                                                                fileName=GetProjectFileName(dependsBuilddir,"runtime",dependProjectName,filedepend,false,dependsNode.Attributes["type"]);

                                                            AddNewDependency(pi,fileName,dependFailOnMissing,dependProjectName);
                                                        }
                                                    }
                                                    if (Project.Properties.Contains(fileTypedBuilddependenciesPlat))
						                            {
												        string fileTypedBuilddependenciesPlatProperty = Project.Properties[fileTypedBuilddependenciesPlat];
                                                        foreach(string filedepend in NantToVSTools.TrimAndSplit(Project.ExpandProperties(fileTypedBuilddependenciesPlatProperty)))
                                                        {
                                                            if (pdefaultModulesAttributeText.StartsWith ("cross"))
                                                                fileName = GetProjectFileName (dependsBuilddir, "runtime", dependProjectName, filedepend, true, dependsNode.Attributes ["type"]);
                                                            else
                                                                fileName = GetProjectFileName (dependsBuilddir, "runtime", dependProjectName, filedepend, false, dependsNode.Attributes ["type"]);

                                                            AddNewDependency(pi, fileName, dependFailOnMissing, dependProjectName);
                                                        }
                                                    }
                                                } else {
                                                    fileName = GetProjectFileName (dependsBuilddir, "runtime", dependProjectName,
                                                                                   dependProjectName, false,
                                                                                   dependsNode.Attributes [
                                                                                       "type"]);
                                                    AddNewDependency(pi,fileName,dependFailOnMissing,dependProjectName);
                                                }
                                            }
                                        }
                                    }
								} else {
									// The path form is passed without Path.GetFullPath, so the
									// text as written is used for the file check and as the
									// ProjectInfos key, and its package name is empty.
									dependsFileName = Project.ExpandProperties (dependsPathAttribute.InnerText);
									AddNewDependency(pi,dependsFileName,dependFailOnMissing,"");
								}
							}
						}
					}
				}
            }

            // Folder processing runs last, once PackageToProjectInfo holds every added project
            // grouped by package.
            solutionFolders.ProcessFolders (Project);
            solutionFolders.ProcessProjects (Project, PackageToProjectInfo);
        }

        /// <summary>
        /// Looks up the package's master version and throws, with the task location, when none is
        /// listed. The release found for that name and version decides the result: an
        /// AutoBuildClean of 'false' in any letter case excludes the package, and any other value
        /// includes it.
        /// </summary>
        protected bool IsAutoBuildable(string package)
        {
            string version_tag = DRASANEX.PackageSystem.PackageCore.PackageMap.Instance.GetMasterVersion(package, this.Project);
            if(version_tag == null)
            {
                throw new BuildException(
                string.Format("ERROR:  You must specify a version for package '{0}' in your masterconfig.xml file.",
                package),this.Location);
            }
            Release rel = PackageMap.Instance.Releases.FindByNameAndVersion(package, version_tag);
            if (rel.AutoBuildClean.ToLower() == "false")
                return false;
            return true;
        }

        /// <summary>
        /// Checks a nativedependable property scoped to this module:
        /// '&lt;module&gt;.&lt;pkg&gt;.nativedependable' when the module equals the group,
        /// otherwise '&lt;group&gt;.&lt;module&gt;.&lt;pkg&gt;.nativedependable'. If it is present,
        /// the result is false. Otherwise a defined '&lt;pkg&gt;.zeromodule' makes it true. Only
        /// presence is tested, never the values.
        /// </summary>
        protected bool IsZeroModulePackage(string group, string parentModule, string package)
        {
            if (group == parentModule)
            {
                if (Project.Properties.Contains(parentModule + "." + package + ".nativedependable"))
                    return false;
            }
            else
            {
                if (Project.Properties.Contains(group + "." + parentModule + "." + package + ".nativedependable"))
                    return false;
            }
            if (Project.Properties.Contains(package + ".zeromodule"))
                return true;

            return false;
        }

		/// <summary>
		/// Reads '&lt;package.name&gt;.&lt;group&gt;.buildmodules'. When it is absent or empty,
		/// every module is needed; otherwise only listed modules are, compared case-insensitively.
		/// Example: a list holding 'Core' accepts module 'core' and rejects 'extra'.
		/// </summary>
		protected bool IsModuleNeeded(string module, string group)
		{
		    string projectname = Project.Properties["package.name"];
			if (Project.Properties.Contains(projectname + "." + group + ".buildmodules"))
			{
			    string modules = Project.Properties[projectname + "." + group + ".buildmodules"];
			    if (modules != "")
			    { 
				    string[] moduleArray = NantToVSTools.TrimAndSplit(modules);
				    foreach ( string s in moduleArray)
				    {
					    if (s != string.Empty && s.ToLower() == module.ToLower() )
						    return true;
				    }
				    return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Uses exact, case-sensitive comparison against each entry of the split list. Empty
		/// entries never match, so an empty list gives false.
		/// </summary>
		public static bool ListContainsString(string stringList, string requiredString)
		{
			string[] setString = NantToVSTools.TrimAndSplit(stringList);
			foreach (string s in setString)
			{
				if (s != string.Empty && s == requiredString)
					return true;
			}
			return false;
		}
		
        // Adds a new ProjectInfo object to the solution
        protected ProjectInfo AddNewProjectInfo (string fileName, bool failOnMissing, string packageName)
        {
			// In tool-config builds, the file checked on disk is '<name>-tools.vcproj' or
			// '<name>-tools.csproj', while the ProjectInfo and its key keep the plain fileName.
			// Example: C:\b\core.vcproj is checked as C:\b\core-tools.vcproj.
			string projectFile=fileName;
			// convert name of tools version, if exists
			if (NantToVSTools.IsToolConfigBuild(this.Project.Properties["package.configs"]))
			{
				string ext = Path.GetExtension(fileName);						
				if ( ext == ".vcproj" || ext == ".csproj" )
				{							
					string filename = Path.GetFileNameWithoutExtension(fileName);
					string basedir = Path.GetDirectoryName (fileName);
					projectFile = Path.Combine(basedir,filename+"-tools"+ext);
				}
			}			
			
            // A missing file throws under failonmissing; otherwise null tells callers the project
            // was not added.
            if(! File.Exists(projectFile))
            {
                if (failOnMissing)
                    throw new BuildException("CSPROJ/VCPROJ file referenced in <slnmaker> is missing: " + projectFile);
                else
                    return null;
            }
            
            // Setup SCC information so all projects appear to be under SCC program control
            string sccProvider;
            string sccProjectName;
            if (IsUsingPerforce)
            {	
                sccProvider = "MSSCCI:Perforce SCM";
				sccProjectName = "Perforce Project";
            }
            else
            {
                sccProvider = sccProjectName  = string.Empty;
            }

            // The ProjectInfo is built from fileName and its path relative to mRootPath, and its
            // GUID is then compared with every existing entry.
            ProjectInfo projInfo = new ProjectInfo(
                        fileName,
                        NantToVSTools.GetRelativeFileName(fileName, mRootPath),
                        sccProvider,
                        sccProjectName,
                        Version,
						Project.Properties["package.configs"]);
			
            // Ensure the information for this project is not already in the hashtable
            foreach (string projectKey in ProjectInfos.Keys)
            {
                // A matching GUID with the same file name returns the stored object and leaves
                // both tables unchanged, so adding a project twice yields one shared entry. The
                // same GUID under a different file name throws.
                if (((ProjectInfo)(ProjectInfos[projectKey])).GUID.Equals(projInfo.GUID))
                {
                    if (! ((ProjectInfo)ProjectInfos[projectKey]).FileName.Equals(fileName))
                        throw new BuildException(fileName + " already exists in solution with a different name as " + ((ProjectInfo)ProjectInfos[projectKey]).FileName + "!");
                    return (ProjectInfo)ProjectInfos[projectKey];
                }
            }

			// Add the ProjectInfo to the Solution's ProjectInfos hash table
			ProjectInfos.Add(fileName,projInfo);

			// Add each ProjectInfo to the ArrayList in the PackageToProjectInfo hashtable
			if (PackageToProjectInfo.ContainsKey(packageName))
			{
				// Each package keeps its projects in the order they were added; solutionFolders
				// reads these lists through ProcessProjects.
				ArrayList packageProjects = (ArrayList)PackageToProjectInfo[packageName];
				packageProjects.Add(projInfo);
			}
			else
			{
				ArrayList packageProjects = new ArrayList();
				packageProjects.Add(projInfo);
				PackageToProjectInfo.Add(packageName,packageProjects);
			}
			
            return projInfo;
        }
        
        // Adds a new dependency under a ProjectInfo object's data structure
        protected void AddNewDependency (ProjectInfo pi, string fileName, bool failOnMissing, string depProjectName)
        {
			// Dependency files go through the same '-tools' name check as AddNewProjectInfo. A
			// missing file throws only under failonmissing; otherwise the dependency is dropped
			// without a message.
			string projectFile=fileName;
			// convert name of tools version, if exists
			if (NantToVSTools.IsToolConfigBuild(this.Project.Properties["package.configs"]))
			{
				string ext = Path.GetExtension(fileName);						
				if ( ext == ".vcproj" || ext == ".csproj" )
				{							
					string filename = Path.GetFileNameWithoutExtension(fileName);
					string basedir = Path.GetDirectoryName (fileName);
					projectFile = Path.Combine(basedir,filename+"-tools"+ext);
				}
			}

			if (File.Exists (projectFile))
			{
				// Setup SCC information so all projects appear to be under SCC program control
				string sccProvider;
				string sccProjectName;
				if (IsUsingPerforce)
				{	
					sccProvider = "MSSCCI:Perforce SCM";
					sccProjectName = "Perforce Project";
				}
				else
				{
					sccProvider = sccProjectName  = string.Empty;
				}
				
				// Built here only to learn the GUID of the dependency file. A new dependency gets
				// its own ProjectInfo from AddNewProjectInfo below.
				ProjectInfo projInfo = new ProjectInfo(fileName,
				                                       NantToVSTools.GetRelativeFileName(fileName, mRootPath),
				                                       sccProvider,
				                                       sccProjectName,
				                                       Version,
				                                       Project.Properties["package.configs"]);
				
				// cannot be depended on yourself, bad users
				if (pi.GUID.Equals(projInfo.GUID))
				{
			    	// When the dependency has the same GUID as the depending project,
			    	// failonmissing makes it throw, for a self-dependency or for two files sharing
			    	// a GUID. Without failonmissing, a self-reference is ignored and a different
			    	// file continues to the checks below.
			    	if (failOnMissing)
			    	{
                        if (pi.FileName == fileName)
			        		throw new BuildException(pi.FileName + " can not depend on itself!");
			        	else
			        		throw new BuildException("Cannot have two projects with the same name in a single SLN.  Projects are '" + pi.FileName + "' and '" + fileName + "'.");
			    	}
			    	else if (pi.FileName == fileName)
			    		return;
				}
				
				// Ensure the information for this project is not already in the hashtable
				foreach (string projectKey in ProjectInfos.Keys)
				{
					// A dependency already in the solution is linked by its stored file name, and
					// the same GUID under a different name throws.
					if (((ProjectInfo)(ProjectInfos[projectKey])).GUID.Equals(projInfo.GUID))
					{
						if (! ((ProjectInfo)ProjectInfos[projectKey]).FileName.Equals(fileName))
							throw new BuildException("Dependent project " + fileName + " already exists in solution with a different name as " + ((ProjectInfo)ProjectInfos[projectKey]).FileName + "!");
						pi.Depends.Add(((ProjectInfo)ProjectInfos[projectKey]).FileName);
						return;
					}
				}
			    // Otherwise the dependency is registered under its package. It is marked EASharp
			    // when package.<dep>.easharp equals 'true' after trimming and lowercasing.
			    ProjectInfo info = AddNewProjectInfo(fileName, failOnMissing,
			                              depProjectName);
			    // if a csharp project file, let dependent projects know
			    if (info != null &&
			        Project.Properties.Contains(
			            string.Format("package.{0}.easharp", depProjectName)))
			    {
			        string isEasharp = Project.Properties[string.Format(@"package.{0}.easharp", depProjectName)];
			        if (!string.IsNullOrEmpty(isEasharp) &&  isEasharp.Trim().ToLower() == "true")
			        {
			            info.IsEASharp = true;
			        }
			    }
			    // fileName is also the key AddNewProjectInfo used, which is what WriteProject
			    // looks up for each Depends entry.
			    pi.Depends.Add(fileName);
			}
			else	// Not a proj file?  Just ignore it, or throw an exception msg
			{
				if (failOnMissing)
					throw new BuildException("CSPROJ/VCPROJ file referenced in <slnmaker> by " + pi.FileName + " is missing: " + projectFile);
			}
		}
		
		/// <summary>
		/// Defaults to true when the attribute is absent. The expanded text must be exactly 'true'
		/// or 'false' in lowercase, otherwise it throws naming the element, so 'True' is rejected.
		/// </summary>
		protected bool GetFailOnMissingAttribute(XmlNode node,string elementName)  
		{
			XmlAttribute failOnMissingAttribute;
			bool failOnMissing=true;
			failOnMissingAttribute = node.Attributes ["failonmissing"];
			if (failOnMissingAttribute != null)
			{
				string failOnMissingText = Project.ExpandProperties (failOnMissingAttribute.InnerText);
				if (failOnMissingText != "true" && failOnMissingText != "false")
				{
					string error = "Invalid <" + elementName + "> 'failonmissing' attribute '" + failOnMissingText + "'.  Must be either 'true' or 'false'.";
					throw new BuildException (error);
				}
				else
				{
					failOnMissing = failOnMissingText == "true";
				}
			}
			return failOnMissing;
		}


        /// <summary>
        /// With no if or unless attribute the element is included. if= evaluates its expanded text
        /// as a NAnt expression, and unless= returns the negation of that evaluation.
        /// </summary>
        protected bool GetConditionAttribute(XmlNode node,string elementName) {
            XmlAttribute ifAttribute;
            XmlAttribute unlessAttribute;
            bool definitiveConditionalValue = true;
            ifAttribute = node.Attributes["if"];
            unlessAttribute = node.Attributes["unless"];
            if (ifAttribute != null && unlessAttribute != null) {

                definitiveConditionalValue = true;
            } else if (ifAttribute != null) {
                definitiveConditionalValue = Expression.Evaluate (
                    Project.ExpandProperties(ifAttribute.InnerText));
            } else if (unlessAttribute != null) {
                definitiveConditionalValue = !Expression.Evaluate(
                    Project.ExpandProperties(unlessAttribute.InnerText));
			} 
			return definitiveConditionalValue;
		}
		

        /// <summary>
        /// Writes one Project...EndProject block for the ProjectInfos entry keyed by projectName.
        /// The block holds the project-type GUID found from the file extension, the file name
        /// without extension, the cleaned relative path and the project GUID, followed by a
        /// ProjectDependencies section with one '{g} = {g}' line per dependency.
        /// </summary>
        protected void WriteProject(string projectName, StreamWriter slnOut)
        {
            // format the guid to include the {}
            string projectGuid = ((ProjectInfo)ProjectInfos[projectName]).GUID;
            // A GUID with neither brace is wrapped, so 'A1B2' becomes '{A1B2}'.
            if (! projectGuid.StartsWith("{") && ! projectGuid.EndsWith("}"))
                projectGuid = "{" + projectGuid + "}";
            
            //Obtain the file name from ProjectInfo object.
            string slnRelFilePath = ((ProjectInfo)ProjectInfos[projectName]).SlnRelFilePath;

            //Tool builds need to generated dummy projects
            if(NantToVSTools.IsToolConfigBuild(this.Project.Properties["package.configs"]))
            {
                // In tool-config builds the solution points at the '-tools' file, matching the
                // copy GetProjectFileName makes.
                string ext = Path.GetExtension(slnRelFilePath);						
                if ( ext == ".vcproj" || ext == ".csproj" )
                {							
                    string filename = Path.GetFileNameWithoutExtension(slnRelFilePath);
                    string basedir = Path.GetDirectoryName (slnRelFilePath);
                    slnRelFilePath = Path.Combine(basedir,filename+"-tools"+ext);
                }
            }

            string VSProjectTypeGUID = "";
            // If the type lookup throws, the writer is closed and the .sln deleted before
            // rethrowing, so no half-written solution is left on disk.
            try
            {
                VSProjectTypeGUID = NantToVSTools.GetVSProjectTypeGUID(slnRelFilePath);
            }
            catch (BuildException be)
            {
                slnOut.Close();
                FileInfo tobeDeleted = new FileInfo(Output);
                tobeDeleted.Delete();
                throw be;
            }
            

            if(((ProjectInfo)ProjectInfos[projectName]).IsCSharpUnitTest)
            {
                // this is the correct type for a unit test, IsCSharp fails to catch it due to
                // being named Microsoft.VisualStudio.QualityTools.UnitTestFramework and not
                // Microsoft.VisualStudio.QualityTools.UnitTestFramework.dll or another naming
                // convention that IsCSharp looks for
                VSProjectTypeGUID = @"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}";
            }            
            // The relative path goes through CleanRelativePath, so 'a\.\b.vcproj' is written as
            // 'a\b.vcproj'.
            slnOut.WriteLine("Project(\"{0}\") = \"{1}\", \"{2}\", \"{3}\"", VSProjectTypeGUID, Path.GetFileNameWithoutExtension(slnRelFilePath), CleanRelativePath(slnRelFilePath), projectGuid);
            
            if (((ProjectInfo)ProjectInfos[projectName]).Depends.Count > 0)
            {
                slnOut.WriteLine("\tProjectSection(ProjectDependencies) = postProject");
                foreach (string dependName in ((ProjectInfo)ProjectInfos[projectName]).Depends)
                {
                    // Make sure this dependency is included in our project, or throw an exception!
                    if(! ProjectInfos.Contains(dependName))
                    {
						// Every Depends entry must itself be a ProjectInfos key; an entry without
						// one aborts the write and removes the partial .sln.
						slnOut.Close();
						FileInfo tobeDeleted = new FileInfo(Output);
						tobeDeleted.Delete();
                        throw new BuildException("Dependency: '" + dependName + "' for project: '" + projectName + "' is not included in the solution.");
                    }
                    // format the guid
                    string dependGuid = ((ProjectInfo)ProjectInfos[dependName]).GUID;
                    if (! dependGuid.StartsWith("{") && ! dependGuid.EndsWith("}"))
                        dependGuid = "{" + dependGuid + "}";
                    slnOut.WriteLine("\t\t{0} = {0}", dependGuid);
                }
                slnOut.WriteLine("\tEndProjectSection");
            }
            slnOut.WriteLine("EndProject");
        }
		
		
		protected void ValidateConfigAttributes(XmlAttribute nameAttribute, XmlAttribute bestmatchAttribute)
		{
			if (nameAttribute == null || bestmatchAttribute == null)
			{
				throw new BuildException("Must specify both 'name' or 'bestmatch' attribute for <config> XML element.");				
			}
		}
		
		/// <summary>
		/// Accepts only lowercase 'vcproj' or 'csproj' and returns the value unchanged, so 'CSPROJ'
		/// throws.
		/// </summary>
		protected string ProjectTypeCheck(string projectType)
		{
			if (projectType!="vcproj" && projectType!="csproj"){
				string error=String.Format("Project type '{0}' is unsupported; must be '{1}' or '{2}'",
				                           projectType,"vcproj","csproj");
				throw new BuildException(error);
			}
			return projectType;
		}
		/// <summary>
		/// A missing attribute means vcproj; a present one is expanded and checked by
		/// ProjectTypeCheck.
		/// </summary>
		protected string GetProjectType(XmlAttribute typeAttribute)
		{
			string projectType=null;
			if (typeAttribute == null)
			{
				projectType="vcproj";
			}else{
				projectType=ProjectTypeCheck(Project.ExpandProperties(typeAttribute.InnerText));
			}
			return projectType;
		}
		
		/// <summary>
		/// Reads package.&lt;name&gt;.builddir and throws a BuildException naming that property
		/// when it is undefined.
		/// </summary>
		private string GetBuilddirForProject(string aProj) {
            string builddir = Project.Properties[string.Format ("package.{0}.builddir", aProj)];
            if (builddir == null) {
               string error= string.Format ("Property 'package.{0}.builddir' undefined.", aProj);
                throw new BuildException (error);
            }
            return builddir; 
        }
		
		/// <summary>
		/// The platform prefix is the text before the first '-', and the configuration part is the
		/// text after the first '|'. A configuration part naming one of the listed consoles is kept
		/// only when the prefix names the same console. A prefix naming one of those consoles is
		/// dropped for any other configuration part. Example: 'pc-debug|Win32' is kept, but a
		/// console prefix with '|Win32' is dropped.
		/// </summary>
		protected bool ConfigNameMakesSense(string configName)
		{
			string platform = configName.Split('-')[0];
			string configuration = configName.Split('|')[1];

			if (configuration.ToLower() == "xenon" || configuration.ToLower() == "xbox 360")
			{
				if (platform.ToLower() == "xenon")
					return true;
				else
					return false;
			}
			else if (configuration.ToLower() == "xbox")
			{
				if (platform.ToLower() == "xbox")
					return true;
				else
					return false;
			}
			else if (platform.ToLower() == "xbox" || platform.ToLower() == "xenon")
			{
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// Writes two files next to the .sln, overwriting any existing ones. One is a test list
		/// whose RunConfiguration storage attribute names the run-config file; the other is a fixed
		/// run configuration. Both templates carry the same run-configuration id.
		/// </summary>
		protected void WriteUnitTestConfigurationFiles(string vsmdiName, string testrunconfigName)
		{
			string vsmdiFile = Path.Combine(Path.GetDirectoryName(Output), vsmdiName);
			string testrunconfigfile = Path.Combine(Path.GetDirectoryName(Output), testrunconfigName);
			
			string vsmdiTemplate = 
				"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
				"<TestLists xmlns=\"http://microsoft.com/schemas/VisualStudio/TeamTest/2006\">\r\n" +
				"  <TestList name=\"Lists of Tests\" id=\"8c43106b-9dc1-4907-a29f-aa66a61bf5b6\">\r\n" +
				"     <RunConfiguration id=\"18004645-256a-4e97-8af1-7f6b0a4fa907\" name=\"Local Test Run\" storage=\"{0}\" type=\"Microsoft.VisualStudio.TestTools.Common.TestRunConfiguration, Microsoft.VisualStudio.QualityTools.Common, " + "  PublicKeyToken=b03f5f7f11d50a3a\" />\r\n" +
				"  </TestList>\r\n" +
				"</TestLists>\r\n";
				
			string testrunconfigContent =
				"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
				"<TestRunConfiguration name=\"Local Test Run\" id=\"18004645-256a-4e97-8af1-7f6b0a4fa907\" xmlns=\"http://microsoft.com/schemas/VisualStudio/TeamTest/2006\">\r\n" +
				"   <Description>This is a default test run configuration for a local test run.</Description>\r\n" +
				"   <TestTypeSpecific />\r\n" +
				"</TestRunConfiguration>\r\n";
			
			using (StreamWriter sw = new StreamWriter(vsmdiFile))
			{
				// The format argument fills {0}, so 'LocalTestRun.testrunconfig' is written as
				// storage="localtestrun.testrunconfig".
				sw.Write(vsmdiTemplate, testrunconfigName.ToLower());
			}
			
			using (StreamWriter sw = new StreamWriter(testrunconfigfile))
			{
				sw.Write(testrunconfigContent);
			}
		}

	    /// <summary>
	    /// Writes the header, the project entries with the package's own project first, the
	    /// solution folders, and then the Global block with test, nesting, source-control,
	    /// configuration and property sections. Any exception inside the try closes the writer,
	    /// deletes the output and rethrows.
	    /// </summary>
	    protected override void ExecuteTask() 
        {
            Log.WriteLine(LogPrefix + "Making '" + Path.GetFileNameWithoutExtension(Output) + ".sln'");

            // Make sure to create the directory to output the sln if it doesn't exist
            if (!Directory.Exists(mRootPath))
                Directory.CreateDirectory(mRootPath);

            // Overwrites any existing .sln. The writer is closed on the success path and again on
            // the failure path.
            StreamWriter slnOut = new StreamWriter(Output);
            try
            {
            // The sln file header differs between Visual Studio versions
            if (Version == "7.1")
            {
                slnOut.WriteLine("Microsoft Visual Studio Solution File, Format Version 8.00");
            }
            else if (Version =="9.0")
            {
                slnOut.WriteLine("Microsoft Visual Studio Solution File, Format Version 10.00");
                slnOut.WriteLine("# Visual Studio 2008");
            }
            else
            {
                slnOut.WriteLine("Microsoft Visual Studio Solution File, Format Version 9.00");
                slnOut.WriteLine("# Visual Studio 2005");                
            }

			// Make sure the first project is the same as the package name project or csproj
			string packageNamePath = null;
            // The package's own project is expected at the .sln path with a .vcproj extension,
            // then a .csproj one. Example: C:\b\foo.sln leads to C:\b\foo.vcproj.
            string vcprojPath = Path.ChangeExtension(Output, ".vcproj");
            string csprojPath = Path.ChangeExtension(vcprojPath, ".csproj");
            if (ProjectInfos.ContainsKey(vcprojPath))
            {
                packageNamePath = vcprojPath;
                WriteProject(packageNamePath, slnOut);
			}
            else if (ProjectInfos.ContainsKey(csprojPath))
			{
                packageNamePath = csprojPath;
                WriteProject(packageNamePath, slnOut);
			}

            // write the other projects
			bool buildTestRunConfiguration = false;
            // All other projects follow in Hashtable enumeration order, which need not match the
            // order they were added.
            foreach (string projectName in ProjectInfos.Keys)
            {	
                if (projectName != packageNamePath)
                    WriteProject(projectName, slnOut);
            }
			// Test-run files are produced only for 9.0 solutions that contain at least one project
			// flagged as a C# unit test.
			if (Version == "9.0")
			{
				foreach(string projectName in ProjectInfos.Keys)
				{
					if(((ProjectInfo)ProjectInfos[projectName]).IsCSharpUnitTest)
					{
						buildTestRunConfiguration = true;
					}
				}
			}
			
			// create solution folder projects
			string solutionFolderTypeGuid = "{2150E333-8FDC-42A3-9474-1A3956D46DE8}";
			
            // Each folder is written as a project entry of the solution-folder type, with its name
            // in both the name and path positions and its files listed as solution items.
            foreach (SolutionFolders.Folder solFolder in solutionFolders.Folders.Values)
            {
                slnOut.WriteLine("Project(\"{0}\") = \"{1}\", \"{1}\", \"{2}\"",solutionFolderTypeGuid,solFolder.Name,solFolder.Guid);
                if(solFolder.files.Count>0)
                {
                    slnOut.WriteLine("\tProjectSection(SolutionItems) = postProject");
                    foreach (string filename in solFolder.files)
                    {
                        slnOut.WriteLine("\t\t{0} = {0}",filename);
                    }
                    slnOut.WriteLine("\tEndProjectSection");
                }
                slnOut.WriteLine("EndProject");
            }
            // main content of slnfile(ie, config and project information)
			string vsmdiFilename="";
			string testrunconfigFilename="";
			if (buildTestRunConfiguration)
			{
				vsmdiFilename = Path.GetFileNameWithoutExtension(Output) + ".vsmdi";
				testrunconfigFilename = "LocalTestRun.testrunconfig";
				// The extra 'Solution Items' folder gets a GUID made from the .vsmdi name plus
				// 'UnitTests'. Both test files are listed in it and then written to disk.
				string slnFolderGuidKey = NantToVSTools.MakeGUIDfromString(vsmdiFilename+"UnitTests");
		        
				slnOut.WriteLine("Project(\"{0}\") = \"{1}\", \"{1}\", \"{2}\"",solutionFolderTypeGuid,"Solution Items",slnFolderGuidKey);
                slnOut.WriteLine("	ProjectSection(SolutionItems) = postProject");
                slnOut.WriteLine("		{0} = {0}", testrunconfigFilename);				
                slnOut.WriteLine("		{0} = {0}", vsmdiFilename);
				slnOut.WriteLine("	EndProjectSection");
                slnOut.WriteLine("EndProject");
				
				WriteUnitTestConfigurationFiles(vsmdiFilename,testrunconfigFilename);
			}
			slnOut.WriteLine("Global");
			if (buildTestRunConfiguration)
			{
                //this must be after global keyword.
				slnOut.WriteLine("	GlobalSection(TestCaseManagementSettings) = postSolution");
                slnOut.WriteLine("		CategoryFile = {0}", vsmdiFilename);
				slnOut.WriteLine("	EndGlobalSection");
			}
            
            // Lists each child folder and each project GUID against its parent folder's GUID.
            // Project GUIDs are wrapped in braces here, while folder GUIDs are written as stored.
            if(solutionFolders.Folders.Count>0)
            {
                slnOut.WriteLine("	GlobalSection(NestedProjects) = preSolution");
                foreach (SolutionFolders.Folder solFolder in solutionFolders.Folders.Values)
                {
                    foreach (SolutionFolders.Folder innerFolder in solFolder.children.Values)
                    {
                        slnOut.WriteLine("		{0} = {1}", innerFolder.Guid, solFolder.Guid);
                    }
                    foreach (string projectguid in solFolder.projects)
                    {
                        slnOut.WriteLine("		{{{0}}} = {1}", projectguid, solFolder.Guid);
                    }
                }
                slnOut.WriteLine("	EndGlobalSection");
            }
	        // A project counts toward source control only when SccPath, SccProjectName and
	        // SccProvider are all non-empty; a count of zero omits the section.
	        int projectCount = 0;
	        foreach (string projectName in ProjectInfos.Keys)
	        {
	            if (((ProjectInfo)ProjectInfos[projectName]).SccPath.Length > 0 &&
	                ((ProjectInfo)ProjectInfos[projectName]).SccProjectName.Length > 0 &&
	                ((ProjectInfo)ProjectInfos[projectName]).SccProvider.Length > 0 )
	            {
	                projectCount++;
	            }
	        }
	        if (projectCount > 0)
	        {
	            slnOut.WriteLine("	GlobalSection(SourceCodeControl) = preSolution");
	            slnOut.WriteLine("		SccNumberOfProjects = {0}", projectCount);
	            int projectCounter = 0;
	            foreach (string projectName in ProjectInfos.Keys)
	            {
	                if (((ProjectInfo)ProjectInfos[projectName]).SccPath.Length > 0 &&
	                    ((ProjectInfo)ProjectInfos[projectName]).SccProjectName.Length > 0 &&
	                    ((ProjectInfo)ProjectInfos[projectName]).SccProvider.Length > 0 )
	                {
	                    string relativeProjectFile = ((ProjectInfo)ProjectInfos[projectName]).SlnRelFilePath;
	                    string sccBasePath = ((ProjectInfo)ProjectInfos[projectName]).SccPath;
	                    string sccProjectName = ((ProjectInfo)ProjectInfos[projectName]).SccProjectName;
	                    string sccProvider = ((ProjectInfo)ProjectInfos[projectName]).SccProvider;
	                    // Strips the file name from the relative file path, e.g.
	                    // '..\b\core.vcproj' becomes '..\b\', and the local path appends SccPath
	                    // to that directory.
	                    string relativeProjectPath = relativeProjectFile.Substring(0, relativeProjectFile.Length - Path.GetFileName(relativeProjectFile).Length);
	                    string relativeSccLocalPath = relativeProjectPath + sccBasePath;
	                    string relativeUniquePath = relativeProjectFile;
	                    
	                    relativeProjectPath = CleanRelativePath(relativeProjectPath);
	                    relativeSccLocalPath = CleanRelativePath(relativeSccLocalPath);
	                    relativeUniquePath = CleanRelativePath(relativeUniquePath);
	
	                    // Need to escape all occurrences of "\" with "\\" because GetRelativeFileName() uses "\" as its separator
	                    relativeProjectPath = relativeProjectPath.Replace("\\", "\\\\");
	                    relativeSccLocalPath = relativeSccLocalPath.Replace("\\", "\\\\");
	                    relativeUniquePath = relativeUniquePath.Replace("\\", "\\\\");
	
	                    // Entries are numbered from 0 in enumeration order. The same filter as the
	                    // counting loop keeps these numbers in step with SccNumberOfProjects.
	                    slnOut.WriteLine("		SccProjectUniqueName{0} = {1}", projectCounter, relativeUniquePath);
	                    slnOut.WriteLine("		SccProjectName{0} = {1}", projectCounter, sccProjectName);
	                    slnOut.WriteLine("		SccLocalPath{0} = {1}", projectCounter, relativeSccLocalPath);
	                    slnOut.WriteLine("		SccProvider{0} = {1}", projectCounter, sccProvider);
			            if (Version == "7.1")
			            {
	                        slnOut.WriteLine("		CanCheckoutShared = true");
			            }
	                    slnOut.WriteLine("		SccProjectFilePathRelativizedFromConnection{0} = {1}", projectCounter, relativeProjectPath);
	                    projectCounter++;
	                }
	            }
	            slnOut.WriteLine("	EndGlobalSection");
	        }

	        // configs
            Hashtable configMap = new Hashtable();
            // The solution configuration list is the union of all non-EASharp projects'
            // configuration names that pass ConfigNameMakesSense; EASharp projects contribute
            // none.
            foreach (string projName in ProjectInfos.Keys)
            {
				bool isEasharp =((ProjectInfo)ProjectInfos[projName]).IsEASharp;
				if(! isEasharp)
				{
					foreach (string cName in ((ProjectInfo)ProjectInfos[projName]).Configs.Keys)
					{
						if (! configMap.Contains(cName) && ConfigNameMakesSense(cName))
							configMap.Add(cName, "");
					}
				}
            }
			
			if (Version == "7.1")
			    slnOut.WriteLine("	GlobalSection(SolutionConfiguration) = preSolution");
			else
	            slnOut.WriteLine("	GlobalSection(SolutionConfigurationPlatforms) = preSolution");
	            
            // 7.1 writes the name with '|' replaced by a space. Later versions keep the bar and
            // spell AnyCPU as 'Any CPU', so 'debug|AnyCPU' becomes 'debug|Any CPU'.
            foreach (string cName in configMap.Keys)
            {
                if (Version == "7.1")
                    slnOut.WriteLine("		{0} = {0}", cName.Replace("|", " "));
                else
                    slnOut.WriteLine("		{0} = {0}", cName.Replace("AnyCPU", "Any CPU"));
            }
            slnOut.WriteLine("	EndGlobalSection");

			if (Version == "7.1")
			    slnOut.WriteLine("	GlobalSection(ProjectConfiguration) = postSolution");
			else
			    slnOut.WriteLine("	GlobalSection(ProjectConfigurationPlatforms) = postSolution");
			// deprecate the matchconfig attribute
			if(mMatchConfig!=null) {
                Log.WriteLine("{0} The 'matchconfig' attribute is deprecated and will be removed in a future release.",LogPrefix);
			}

            // For each project and each solution configuration, the project configuration is
            // chosen in this order: an exact name match; for EASharp projects, every own
            // configuration; a configmap prefix rewrite; a platform-name match for names ending in
            // win32, .net, anycpu or x64; and last, for 8.0 and 9.0 only, the first key as
            // ActiveCfg without Build.0.
            foreach (string projName in ProjectInfos.Keys)
            {
                string guid = ((ProjectInfo)ProjectInfos[projName]).GUID;
				bool isEasharp =((ProjectInfo)ProjectInfos[projName]).IsEASharp;
                if (! guid.StartsWith("{") && ! guid.EndsWith("}"))
                    guid = "{" + guid + "}";

                Hashtable pConfigs = ((ProjectInfo)ProjectInfos[projName]).Configs;
                
                foreach (string cName in configMap.Keys)
                {
					string mydotCName = cName;
                    if (Version == "7.1")
                        mydotCName = cName.Replace("|", " ");
                    else
                        mydotCName = cName.Replace("AnyCPU", "Any CPU");

                    string myConfig = "";
					// Drops the platform part after the last '|', so 'pc-debug|Win32' becomes
					// 'pc-debug' for prefix matching.
					int partsplit = cName.LastIndexOf('|');
					string targetConfigurationName = cName.Substring(0, partsplit);  //either a bestmatch or cName

                    if (pConfigs.Contains(cName))
                    {
                        if (Version == "7.1")
                            myConfig = cName;
                        else
                            myConfig = cName.Replace("AnyCPU", "Any CPU");
                        slnOut.WriteLine("		{0}.{1}.ActiveCfg = {2}", guid, mydotCName, myConfig);
                        slnOut.WriteLine("		{0}.{1}.Build.0 = {2}", guid, mydotCName, myConfig);
                    }
                    else
                    {
						//EASharp projects map every solution configuration to their own configurations
						if(isEasharp)
						{
							// EASharp projects emit an ActiveCfg/Build.0 pair for each of their
							// own configurations, and continue skips every fallback below.
							foreach(string mySafeguardConfigValue in pConfigs.Keys)
							{
								if (Version == "7.1")
										myConfig = mySafeguardConfigValue;
								else
									myConfig = mySafeguardConfigValue.Replace("AnyCPU", "Any CPU");
								slnOut.WriteLine("		{0}.{1}.ActiveCfg = {2}", guid, mydotCName, myConfig);
                        	    slnOut.WriteLine("		{0}.{1}.Build.0 = {2}", guid, mydotCName, myConfig);
							}
							continue;
						}

						// Example: prefix 'pc-' with bestmatch 'pc-vc-' maps 'pc-debug|Win32' to
						// every project configuration starting 'pc-vc-debug|', and several matches
						// write several pairs.
						foreach(DictionaryEntry p in mConfigBestMatchMap)
						{
							if ( targetConfigurationName.StartsWith(p.Key.ToString()))
							{
								string remain = targetConfigurationName.Substring(p.Key.ToString().Length);
								remain = p.Value.ToString() + remain;
								foreach (string pconfig in pConfigs.Keys)
								{
									if (pconfig.StartsWith(remain + "|"))
									{
										if (Version == "7.1")
											myConfig = pconfig;
										else
											myConfig = pconfig.Replace("AnyCPU", "Any CPU");
										slnOut.WriteLine("		{0}.{1}.ActiveCfg = {2}", guid, mydotCName, myConfig);
										slnOut.WriteLine("		{0}.{1}.Build.0 = {2}", guid, mydotCName, myConfig);
									}
								}
							}
						}
					}
					// Reached by non-EASharp projects when neither the exact match nor the
					// configmap rewrite produced a line.
					if ( myConfig == "")
					{
					
						string checkPlatform = cName.ToLower();
						if (checkPlatform.EndsWith("win32") || checkPlatform.EndsWith(".net") || checkPlatform.EndsWith("anycpu") || checkPlatform.EndsWith("x64")) // Not an error, we just want to check whether we are looking for a vcproj/csproj that has a not-explicit config name.. e.g. rtlibwin32std which converts into rtlibwin32std|Win32
						{
							// Compares the text before '|' case-insensitively, so solution config
							// 'rtlibwin32std|Win32' matches project config 'RtLibWin32Std|Win32'.
							// When several keys match, the last one enumerated wins.
							checkPlatform = checkPlatform.Split('|')[0];

							string platform = null;
							foreach (string pconfig in pConfigs.Keys)
							{
								platform = pconfig.Split('|')[0].ToLower();
								if (checkPlatform.Equals(platform))
								{
									myConfig = pconfig;
								}
							}
							if (myConfig != "") // If we don't match, then being procedural we drop through and just pick the first one out of the hat.
							{
								if (Version == "8.0" || Version == "9.0") 
										myConfig = myConfig.Replace("AnyCPU", "Any CPU");
								slnOut.WriteLine("		{0}.{1}.ActiveCfg = {2}", guid, mydotCName, myConfig);
								slnOut.WriteLine("		{0}.{1}.Build.0 = {2}", guid, mydotCName, myConfig);
							}
						}
							  
						// The final fallback uses whichever key enumerates first and writes only
						// ActiveCfg, so that configuration is selected but not built. 7.1 gets no
						// line at all here.
						if (Version == "8.0" || Version == "9.0")
						{
							if (myConfig == "") // Not found either explicit or paltform and anycpu switcheroo.. so use the first one in the list.
							{
								foreach (string pconfig in pConfigs.Keys)
								{
									myConfig = pconfig.Replace("AnyCPU", "Any CPU");
									slnOut.WriteLine("		{0}.{1}.ActiveCfg = {2}", guid, mydotCName, myConfig);
									break;
								}
							}
						}
					}
				}
			}
            slnOut.WriteLine("	EndGlobalSection");

            // end of the sln
            if (Version == "8.0" || Version == "9.0")
            {
                // 8.0 and 9.0 close with a SolutionProperties section and 7.1 with empty
                // extensibility sections; any other version string gets neither.
                slnOut.WriteLine("	GlobalSection(SolutionProperties) = preSolution");
                slnOut.WriteLine("		HideSolutionNode = FALSE");
                slnOut.WriteLine("	EndGlobalSection");
            }
            if (Version == "7.1")
            {
                slnOut.WriteLine("	GlobalSection(ExtensibilityGlobals) = postSolution");
                slnOut.WriteLine("	EndGlobalSection");
                slnOut.WriteLine("	GlobalSection(ExtensibilityAddIns) = postSolution");
                slnOut.WriteLine("	EndGlobalSection");
            }

            slnOut.WriteLine("EndGlobal");
            }
            catch
            {
                // Closing first releases the file handle so the delete can proceed, then the
                // original exception is rethrown.
                slnOut.Close();
                File.Delete(Output);
                throw;
            }

            // Flushes the buffered text; only when this path is reached does the .sln remain on
            // disk.
            slnOut.Close(); // end the sln writing
	    }
    }
}
