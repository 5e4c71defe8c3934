namespace DRASANEX.nantToVSTools
{
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.IO;
    using System.Text.RegularExpressions;
    using System.Threading;

    using General = DRASANEX.PackageSystem.PackageCore;
    using DRASANEX.PackageSystem.PackageCore;
    using DRASANEX.nantToVSTools;

    using NAnt.Core;
    using NAnt.Core.Attributes;
    using NAnt.Core.Logging;
    using NAnt.Core.Types;
    using System.Text;

    using System.Xml;

	/// <summary>
	/// NAnt task registered under the element name nanttovcproj. NAnt fills the attribute, fileset,
	/// option set and property element members below from the build file before it calls
	/// ExecuteTask. Most attribute getters fall back to project properties when a value was never
	/// set, so reading them before the project is attached would fail.
	/// </summary>
	[TaskName("nanttovcproj")]
	public class nantToVcproj : Task
	{
        /// <summary>
        /// Full path of the .vcproj being generated. ExecuteTask assigns it before any XML is
        /// written. CloseFileAndThrowError deletes the file at this path whenever it receives a
        /// writer, so the path must be set before any error call that passes a writer.
        /// </summary>
        private string _vcprojPath;
        private string _myPackagePath;
        /// <summary>
        /// Case-insensitive set of bulk-build file paths, with backslash separators. ExecuteTask
        /// creates it before WriteFileList runs, and WriteFileList reads it unconditionally. These
        /// files go into a single BulkBuild filter and are kept out of the folder tree and out of
        /// the common-root calculation.
        /// </summary>
        private Hashtable _bulkBuildFileHt;
        private string _xboxoutput;
        private string _outputdir;
        private string _name;
        private string _ccoutputpath;
        private string _ccintermediatepath;
        private string _configname;
        private string _configplatform;
        /// <summary>
        /// Backing field for revType. In make-style rev mode, ExecuteTask sets it to "library" when
        /// the type's buildset.name contains "library", and to "application" when there is no
        /// buildset.name. WriteRevGlobals compares it with "library" to choose the output
        /// directory, the option source and the post-build command.
        /// </summary>
        private string _revType;
        private string _projroot;
        /// <summary>
        /// Option and path lists stored as raw text separated by newlines or semicolons. A null
        /// value means the attribute was not given, and ExecuteTask then copies the matching cc.*,
        /// link.* or lib.* project property into it.
        /// </summary>
        private string _defines;
        private string _includedirs;
        private string _usingdirs;
        private string _libraries;
        /// <summary>
        /// Object file list. It is filled only from the objects fileset in ExecuteTask, and
        /// SetLinkToolInfo and SetLibToolInfo append it to AdditionalDependencies.
        /// </summary>
        private string _objects;
        private string _librarydirs;
        private string _ccoptions;
        private string _linkoptions;
        /// <summary>
        /// MIDL switch text. It is taken only from the type option set's midl.options and is parsed
        /// into the VCMIDLTool element for versions 8.0 and 9.0.
        /// </summary>
        private string _midloptions;
        private string _liboptions;
        private string _imgbldoptions;
        private string _postbuildstep;
        private string _prebuildstep;
        private string _prelinkstep;
        private bool _perforce;
        private bool _consoledeployment;
        private string _type;
        /// <summary>
        /// When this field is non-empty, WriteXenonTools switches the deployment tool to drive
        /// emulation and writes this root as DeploymentFiles. In that case the remote-root and
        /// deployment-file settings are ignored.
        /// </summary>
        private string mDvdEmulationRoot;
        private string mCustomVcprojRemoteRoot;
        /// <summary>
        /// Deployment file list. WriteXenonTools rewrites it in place to a semicolon list with
        /// backslashes before writing it.
        /// </summary>
        private string mDeploymentFiles;

        #region Attributes

        #region useDllEmulation

        // This is not used in generation.
        [TaskAttribute("usecustomvcprojremoteroot", Required = false)]
        public bool UseCustomVcprojRemoteRoot
        {
            set{}
        }

        /// <summary>
        /// The validator trims the value. WriteXenonTools writes it as RemoteRoot only when it is
        /// non-empty and no DVD emulation root is set.
        /// </summary>
        [TaskAttribute("customvcprojremoteroot", Required = false)]
        [StringValidator(Trim = true)]
        public string CustomVcprojRemoteRoot
        {
            get { return mCustomVcprojRemoteRoot; }
            set { mCustomVcprojRemoteRoot = value;}
        }


        // This is not used in generation.
        [TaskAttribute("usedvdemulation", Required = false)]
        public bool UseDvdEmulation
        {
            set{}
        }

        /// <summary>
        /// Write-only. A non-empty value selects drive-emulation deployment in WriteXenonTools.
        /// </summary>
        [TaskAttribute("dvdemulationroot", Required = false)]
        public string DvdEmulationRoot
        {
            set { mDvdEmulationRoot = value;}
        }

        /// <summary>
        /// Write-only. It is used only when console deployment is enabled and no DVD emulation root
        /// is set. Whitespace runs become semicolons and forward slashes become backslashes before
        /// it is written.
        /// </summary>
        [TaskAttribute("deploymentfiles", Required = false)]
        public string DeploymentFiles
        {
            set { mDeploymentFiles = value;}
        }


        #endregion useDllEmulation


        /// <summary>
        /// When non-empty, WriteXboxTools writes it as the deployment tool's RemotePath. When
        /// empty, that tool is marked ExcludedFromBuild instead.
        /// </summary>
        [TaskAttribute("xboxoutput", Required = false)]
        public string XboxOutput
        {
            get { return _xboxoutput; }
            set { _xboxoutput = value; }
        }

        /// <summary>
        /// An unset or empty value falls back to CCOutputPath. The result replaces %outputdir% in
        /// every switch string and is passed as the default OutputFile to the linker and librarian
        /// setters.
        /// </summary>
        [TaskAttribute("outputdir", Required = false)]
        public string OutputDir
        {
            get 
            { 
                if(_outputdir != null && _outputdir.Length > 0)
                {
                    return _outputdir;
                }
                return CCOutputPath;
            }
            set { _outputdir = value; }
        }

		/// <summary>
		/// Starts as an empty string. When it is still empty, ExecuteTask replaces it with
		/// OutputName, after checking that the type's link or lib options reference %outputname%.
		/// ProcessSwitches substitutes it for %outputname%.
		/// </summary>
		[TaskAttribute("outputbinary", Required=false)]
        public string OutputBinary
        {
            get { return _outputbinary; }
            set { _outputbinary = value; }
        }

        /// <summary>
        /// A null name falls back to the package.name property, but an explicitly empty string is
        /// kept. The name sets the .vcproj file name, the project GUID and the default output and
        /// intermediate paths.
        /// </summary>
        [TaskAttribute("name", Required=false)]
        public string OutputName
        {
            get 
            { 
                if(_name != null)
                {
                    return _name;
                }
                return Project.Properties["package.name"];
            }
            set { _name = value; }
        }

        /// <summary>
        /// Written as the configuration's OutputDirectory. An unset value is ProjectRoot combined
        /// with OutputName. For example, root C:\build\pc-debug and name game give
        /// C:\build\pc-debug\game.
        /// </summary>
        [TaskAttribute("ccoutputpath", Required = false)]
        public string CCOutputPath
        {
            get
            {
                if (_ccoutputpath != null && _ccoutputpath.Length > 0)
                {
                    return _ccoutputpath;
                }
                return Path.Combine(ProjectRoot,OutputName);
            }
            set { _ccoutputpath = value; }
        }

        /// <summary>
        /// Defaults to empty. It is written to the linker tool only when it is non-blank after
        /// trimming.
        /// </summary>
        [TaskAttribute("keyfile", Required = false)]
        public string KeyFile
        {
            get { return _keyfile; }
            set { _keyfile = value; }
        }
        
        /// <summary>
        /// Default is ProjectRoot\OutputName\vcproj. The setter turns forward slashes into
        /// backslashes. The value is written as IntermediateDirectory and is the base for every
        /// per-folder ObjectFile path. It is also the directory searched for stale .obj files
        /// before the project is rewritten.
        /// </summary>
        [TaskAttribute("ccintermediatepath", Required=false)]
        public string CCIntermediatePath
        {
            get 
            { 
                if(_ccintermediatepath != null && _ccintermediatepath.Length > 0)
                {
                    return _ccintermediatepath;
                }
                return ProjectRoot+Path.DirectorySeparatorChar+OutputName+Path.DirectorySeparatorChar+"vcproj";
            }
            set { _ccintermediatepath = value.Replace('/','\\'); }
        }

		/// <summary>
		/// Required. It forms the configuration name "ConfigName|platform", selects the package
		/// build directory and is used as IntDir for the manifest tool. GetConfigPlatform reads its
		/// prefix (pc-, pc64-, xenon-, ps3- and so on) for the user file.
		/// </summary>
		[TaskAttribute("configname", Required=true)]
        public string ConfigName
        {
			get { return _configname; }
            set { _configname = value; }
        }

		/// <summary>
		/// Falls back to the config-system property. It selects the platform name, the compiler
		/// family, the options.xml rule paths and the platform-specific tools. Values outside the
		/// recognized set make ExecuteTask throw.
		/// </summary>
		[TaskAttribute("configplatform", Required=false)]
        public string ConfigPlatform
        {
			get
			{
				if (_configplatform!= null)
				{
					return _configplatform;
				}
				return Project.Properties["config-system"];
			}
            set { _configplatform = value; }
        }

        /// <summary>
        /// Normally left unset in the build file. ExecuteTask assigns it in make-style rev mode,
        /// and WriteRevGlobals reads it.
        /// </summary>
        [TaskAttribute("revType", Required=false)]
        public string revType
        {
        	get { return _revType; }
            set { _revType = value; }
        }

		/// <summary>
		/// Defaults to the build directory for ConfigName that NantToVSTools.package_configbuilddir
		/// reports. The setter normalizes / to \. The .vcproj is written here, and file and
		/// reference paths are made relative to it.
		/// </summary>
		[TaskAttribute("projectroot", Required=false)]
        public string ProjectRoot
        {
			get 
            {
                if(_projroot != null)
                {
                    return _projroot;
                }
                return NantToVSTools.package_configbuilddir(Project, ConfigName);
            }
            set { _projroot = value.Replace('/','\\'); }
        }

		/// <summary>
		/// Raw define list. ExecuteTask fills it when unset and may replace it with the type option
		/// set's cc.defines. The Defines getter is also what the UNICODE test for CharacterSet
		/// reads.
		/// </summary>
		[TaskAttribute("defines", Required=false)]
        public string Defines
        {
			get { return _defines; }
            set { _defines = value; }
        }

		/// <summary>
		/// Raw include directory list. It is later quoted and joined with semicolons by
		/// SetCCToolInfo, or prefixed with -i for the rev response file.
		/// </summary>
		[TaskAttribute("includedirs", Required = false)]
        public string IncludeDirs
        {
			get { return _includedirs; }
			set { _includedirs = value; }
			}

		/// <summary>
		/// Reads as an empty string when unset, so callers can concatenate it without a null check.
		/// </summary>
		[TaskAttribute("usingdirs", Required = false)]
        public string UsingDirs
        {
			get 
			{ 
				if (_usingdirs == null) 
				{
					return "";
				}
				return _usingdirs; 
			}
			set { _usingdirs = value; }
        }

		/// <summary>
		/// Raw library list. The libraries fileset is prepended to it, and SetLinkToolInfo turns it
		/// into a quoted, space-separated AdditionalDependencies value.
		/// </summary>
		[TaskAttribute("libraries", Required=false)]
        public string Libraries
        {
			get { return _libraries; }
			set { _libraries = value; }
        }

		/// <summary>
		/// Raw library directory list. It becomes a quoted, semicolon-joined
		/// AdditionalLibraryDirectories value, or -L entries in the rev response file.
		/// </summary>
		[TaskAttribute("librarydirs", Required=false)]
        public string LibraryDirs
        {
			get { return _librarydirs; }
			set { _librarydirs = value; }
        }

		/// <summary>
		/// Raw compiler switch text. It feeds both the general-attribute pass and the compiler tool
		/// pass in ExecuteTask.
		/// </summary>
		[TaskAttribute("ccoptions", Required=false)]
        public string CCOptions
        {
			get { return _ccoptions; }
            set { _ccoptions = value; }
        }

		/// <summary>
		/// Raw linker switch text. Besides the linker pass, it decides the configuration type
		/// through a -DLL or /DLL test, and it feeds the general-attribute pass when the build
		/// links.
		/// </summary>
		[TaskAttribute("linkoptions", Required=false)]
        public string LinkOptions
        {
			get { return _linkoptions; }
            set { _linkoptions = value; }
        }

		/// <summary>
		/// Raw librarian switch text. It is used for the lib task and as the rev response-file
		/// content for libraries.
		/// </summary>
		[TaskAttribute("liboptions", Required=false)]
        public string LibOptions
        {
			get { return _liboptions; }
            set { _liboptions = value; }
        }

		/// <summary>
		/// Written verbatim as the CommandLine of VCPostBuildEventTool when non-empty. The
		/// pre-build and pre-link steps below follow the same rule for their own tools.
		/// </summary>
		[TaskAttribute("postbuildstep", Required=false)]
        public string PostBuildStep
        {
			get { return _postbuildstep; }
			set { _postbuildstep = value; }
        }
	
		[TaskAttribute("prebuildstep", Required=false)]
        public string PreBuildStep
        {
			get { return _prebuildstep; }
			set { _prebuildstep = value; }
        }

		[TaskAttribute("prelinkstep", Required = false)]
		public string PreLinkStep
		{
			get { return _prelinkstep; }
			set { _prelinkstep = value; }
		}

        /// <summary>
        /// These four debug settings default to empty. WriteUserFile creates the .user file only
        /// when at least one of them differs from an empty string. For ps3- configs this value must
        /// be HomeDir=... and/or FileServDir=... entries.
        /// </summary>
        [TaskAttribute("workingdir", Required = false)]
        public string WorkingDirectory
        {
            get { return _workingdir; }
            set { _workingdir = value; }
        }

        [TaskAttribute("remotemachine", Required = false)]
        public string RemoteMachine
        {
            get { return _remotemachine; }
            set { _remotemachine = value; }
        }

        /// <summary>
        /// The Command written to the user file. For the "Xbox 360" platform the DebugSettings get
        /// $(TargetPath) instead, and this value goes into the extra DebuggerTool element.
        /// </summary>
        [TaskAttribute("commandprogram", Required = false)]
        public string CommandProgram
        {
            get { return _commandprogram; }
            set { _commandprogram = value; }
        }

        /// <summary>
        /// Command arguments for debugging. For ps3- configs this must consist of DbgCmdLine,
        /// DbgElfArgs, RunCmdLine or RunElfArgs entries, which are parsed into the HttpUrl setting.
        /// </summary>
        [TaskAttribute("commandargs", Required = false)]
        public string CommandArgs
        {
            get { return _commandargs; }
            set { _commandargs = value; }
        }

        /// <summary>
        /// Image builder switch text. It is parsed with the image-builder rules into the image tool
        /// element for xbox, and for xenon on versions 8.0 and 9.0.
        /// </summary>
        [TaskAttribute("imgbldoptions", Required=false)]
        public string ImageBuilderOptions
        {
            get { return _imgbldoptions; }
            set { _imgbldoptions = value; }
        }

        /// <summary>
        /// When true, ExecuteTask passes the common root on the drive of package.dir to
        /// WritePerforceSettings. This requires at least one non-bulk file, because commonRoots is
        /// built only from such files.
        /// </summary>
        [TaskAttribute("perforce", Required = false)]
        public bool IsUsingPerforce
        {
            get { return _perforce; }
            set { _perforce = value; }
        }

        /// <summary>
        /// When false, and no DVD emulation root is set, the deployment tool gets empty
        /// DeploymentFiles and is excluded from build.
        /// </summary>
        [TaskAttribute("consoledeployment", Required = false)]
        public bool IsConsoleDeploymentEnabled
        {
            get { return _consoledeployment; }
            set { _consoledeployment = value; }
        }

        /// <summary>
        /// Defaults to "Library". The value also names the project option set holding build.tasks
        /// and per-type options. A Utility type yields the MakeFileProj keyword and skips the xbox
        /// and xenon tools.
        /// </summary>
        [TaskAttribute("type", Required=false)]
        public string Type
        {
            get 
            { 
                if(_type != null)
                {
                    return _type;
                }
                return "Library";
            }
            set { _type = value; }
        }

        /// <summary>
        /// String flag. "on" or "true", with case and surrounding blanks ignored, writes
        /// UseLibraryDependencyInputs="true" on the linker tool. Any other value writes nothing.
        /// </summary>
        [TaskAttribute("uselibrarydependencyinputs", Required = false)]
        public string UseLibraryDependencyInputs
        {
            get { return _uselibrarydependencyinputs; }
            set { _uselibrarydependencyinputs = value; }
        }

        #endregion

        #region fileset elements

        /// <summary>
        /// Files listed in the project but marked ExcludedFromBuild. They are added to the file
        /// table last, so a file that is also in sources ends up excluded.
        /// </summary>
        [FileSet("excludedfiles", Required=false)]
        public FileSet ExcludedFiles
        {
            get { return _excludedfiles; }
            set { _excludedfiles = value; }
        }

        /// <summary>
        /// Main source list. Each file's optional option set name becomes a per-file compiler
        /// setting, and its file name may pick up a custom build rule.
        /// </summary>
        [FileSet("sources", Required=true)]
        public FileSet Sources
        {
            get { return _sources; }
            set { _sources = value; }
        }

	    /// <summary>
	    /// Files gathered under a single BulkBuild filter with the top-level intermediate
	    /// directory. Their exclusion flag is looked up in the combined file table.
	    /// </summary>
	    [FileSet("bulkbuildfiles", Required=false)]
        public FileSet BulkBuildFiles
	    {
            get { return _bulkbuildfiles; }
            set { _bulkbuildfiles = value; }
	    }

        /// <summary>
        /// Added to the project only for versions 8.0 and 9.0. .asm files in it get a MASM tool
        /// entry.
        /// </summary>
        [FileSet("asmsources", Required = false)]
        public FileSet AsmSources
        {
			get { return _asmsources; }
			set { _asmsources = value; }
        }
        /// <summary>
        /// ExecuteTask prepends every file name in this set to the library list, separated by
        /// newlines.
        /// </summary>
        [FileSet("libraries", Required=false)]
        public FileSet LibrariesFS
        {
            get { return _librariesFSet; }
            set { _librariesFSet = value; }
        }

        /// <summary>
        /// ExecuteTask prepends every file name in this set to the object list, which is appended
        /// to the linker or librarian dependencies.
        /// </summary>
        [FileSet("objects", Required=false)]
        public FileSet ObjectsFS
        {
            get { return _objectsFSet; }
            set { _objectsFSet = value; }
        }

        /// <summary>
        /// There is no setter, so NAnt fills the existing fileset. WriteReferences writes its items
        /// with CopyLocal FALSE and makes paths relative only for items that lie under ProjectRoot.
        /// </summary>
        [FileSet("references", Required=false)]
        public FileSet References
        {
			get { return _references; }
        }

        /// <summary>
        /// Written with CopyLocal TRUE. The paths of its items are always candidates for conversion
        /// to relative form.
        /// </summary>
        [FileSet("copylocalreferences", Required=false)]
        public FileSet CopyLocalReferences
        {
			get { return _copylocalreferences; }
        }

        /// <summary>
        /// Type library files. Each one must exist and load, otherwise the build fails while
        /// references are written.
        /// </summary>
        [FileSet("comreferences", Required=false)]
        public FileSet ComReferences
        {
			get { return _com_references; }
        }

        #endregion

        #region OptionSets

        /// <summary>
        /// Keys have the form "assemblyName packageName" and values are the path to the referenced
        /// project. The package part also suppresses matching assembly references in
        /// WriteReferences.
        /// </summary>
        [OptionSet("projectreferences", Required=false)]
        public OptionSet ProjectReferences
        {
			get { return _projectreferences; }
			set { _projectreferences = value; }
        }

        /// <summary>
        /// Same key and value form as ProjectReferences. These references are written with
        /// CopyLocal True.
        /// </summary>
        [OptionSet("copylocalprojectreferences", Required=false)]
        public OptionSet CopyLocalProjectReferences
        {
			get { return _copylocalprojectreferences; }
			set { _copylocalprojectreferences = value; }
        }


        /// <summary>
        /// Added to the project file table. .resx items themselves are never written, because
        /// WriteFileElement skips them and only adds a .resX that sits beside a header.
        /// </summary>
        [FileSet("resources", Required=false)]
        public FileSet Resources
        {
			get { return _resources; }
        }
        #endregion

        #region compiler property options

        /// <summary>
        /// Nested property element. Its expanded text is combined with the task or property value
        /// in ExecuteTask and with per-file option sets in GetFileCompilerOptions. The include,
        /// using-dir and define elements below work the same way.
        /// </summary>
        [Property("ccoptions")]
        public PropertyElement CCOptionsProp
        {
           get { return _ccoptionsProp; }
           set { _ccoptionsProp = value; }
        }

        [Property("includedirs")]
        public PropertyElement IncludeDirsProp
        {
           get { return _includedirsProp; }
           set { _includedirsProp = value; }
        }

        [Property("usingdirs")]
        public PropertyElement UsingDirsProp
        {
           get { return _usingdirsProp; }
        }

        [Property("defines")]
        public PropertyElement DefinesProp
        {
           get { return _definesProp; }
           set { _definesProp = value; }
        }
        #endregion


        #region read-only member access
		/// <summary>
		/// Computed through NantToVSTools on every access. The code compares it with "7.1", "8.0"
		/// and "9.0", and any other value takes the non-7.1 branches.
		/// </summary>
		public string Version
		{
			get {return NantToVSTools.GetVisualStudioVersion(Project);}
		}

        #endregion


        #region Custom build attributes

        /// <summary>
        /// Project-level custom build step. CommandLine, dependencies and outputs are written only
        /// when both this command and the outputs are non-empty.
        /// </summary>
        [TaskAttribute("custombuildtool", Required = false)]
        public string CustomBuildTool
        {
            get { return _custombuildtool; }
            set { _custombuildtool = value; }
        }


		/// <summary>
		/// Each dependency file name is appended with a trailing semicolon, e.g. "a.h;b.h;".
		/// </summary>
		[FileSet("custombuilddependencies", Required=false)]
        public FileSet CustomBuildDependencies
        {
            get { return _custombuilddependencies; }
            set { _custombuilddependencies = value; }
        }

        [TaskAttribute("custombuildoutputs", Required = false)]
        public string CustomBuildOutputs
        {
            get { return _custombuildoutputs; }
            set { _custombuildoutputs = value; }
        }

        /// <summary>
        /// Each non-blank file name becomes a ToolFile entry under ToolFiles, in fileset order.
        /// </summary>
        [FileSet("custombuildrules", Required = false)]
        public FileSet CustomBuildRules
        {
            get { return _custombuildrules; }
            set { _custombuildrules = value; }
        }

        /// <summary>
        /// Maps a tool name to the name of a project option set. Every option in that set becomes
        /// an attribute of a Tool element with that name. Option set names that do not exist are
        /// skipped without a message.
        /// </summary>
        [OptionSet("custombuildrulesoptions", Required = false)]
        public OptionSet CustomBuildRulesOptions
        {
            get { return _customBuildRulesOptions; }
            set { _customBuildRulesOptions = value; }
        }
        #endregion



        #region switch parsing
	    /// <summary>
	    /// Turns option text into attribute values in nameToXMLValue. Each switch is tried against
	    /// the directives in list order. A match converts the regex groups according to the
	    /// directive's comma-separated TypeSpec and formats them into XMLResultString, where {0} is
	    /// the value already stored for that attribute and {1} onward are the groups. This lets
	    /// repeated switches accumulate. Errors go through CloseFileAndThrowError, which closes the
	    /// writer and deletes the existing project file. A null or empty string does nothing.
	    /// </summary>
	    protected void ProcessSwitches(XmlTextWriter writer, ArrayList parseDirectives, Hashtable nameToXMLValue, string CMLString, string taskNameClean, bool isErrorIfUnrecognized)
	    {
            if (CMLString != null && CMLString.Length > 0)
            {
                // Blanks are trimmed before splitting, keeping quoted text intact. Runs of
                // newline, CR, tab or semicolon form a single split point, so "/O2;\n/W3" yields
                // two switches.
                string[] switches = Regex.Split(NantToVSTools.TrimBlanksKeepQ(CMLString), "[\\n\\r\\t;]+");
                for (int i = 0; i < switches.Length; i++)
				{
                    switches[i] = NantToVSTools.TrimBlanksKeepQ(switches[i]);
                    // Empty pieces come from leading or trailing separators. They are skipped and
                    // never count as unrecognized.
                    if (switches[i].Length == 0)
						{
							continue;
						}
						
					//Replace common strings with the values from our attributes.
					switches[i] = switches[i].Replace("%outputdir%", OutputDir);
					// OutputBinary must already hold its final value. ExecuteTask sets it before
					// any switch pass that could contain %outputname%.
					switches[i] = switches[i].Replace("%outputname%", OutputBinary);

                    bool parsed = false;

                    foreach (switchInfo info in parseDirectives)
                    {
                        Match match = info.Switch.Match(switches[i]);
                        if(match.Success)
                        {
                            // A rule with an empty XML name marks the switch as recognized without
                            // producing an attribute, and it stops the search for this switch.
                            if(info.XMLName.Length == 0)
                            {
                                parsed = true;
                                break;
                            }
                            
                            bool bAlreadySet = false;

                            // The first rule to target an attribute seeds it with an empty string,
                            // so {0} starts empty. If a set-once rule targets an existing
                            // attribute, the new result must equal the stored one or the task
                            // fails.
                            if(nameToXMLValue.Contains(info.XMLName) == false)
                            {
                                nameToXMLValue.Add(info.XMLName, string.Empty);
                            }
                            else
                            {
                                if(info.SetOnce == true)
                                {
                                    bAlreadySet = true;
                                }
                            }
                            
                            //first element in list should be the combined string
                            string[] formatSpec = info.TypeSpec.Split(',');
                            for(int j = 0; j < formatSpec.Length; j++)
                            {
                                formatSpec[j] = NantToVSTools.TrimBlanksKeepQ(formatSpec[j]);
                            }
                            string combinedXMLString = (string)nameToXMLValue[info.XMLName];
                            // Slot 0 holds the current value and slots 1 to Groups.Count-1 hold
                            // the converted groups, which line up with {1}, {2} and so on. Group
                            // 0, the whole match, is not copied. The last array slot stays null.
                            Array groupValues = Array.CreateInstance(typeof(object), 1 + match.Groups.Count);
                            groupValues.SetValue(combinedXMLString, 0);
                            for(int j = 1; j < match.Groups.Count; j++)
                            {
                                // Groups beyond the number of TypeSpec entries are passed through
                                // as plain strings.
                                if(j-1 >= formatSpec.Length)
                                {
                                     groupValues.SetValue(match.Groups[j].ToString(), j);
                                    continue;
                                }

                                switch (formatSpec[j-1])
                                {
                                    // An empty TypeSpec splits into one empty entry. That is
                                    // accepted only for the first group, which is then taken as a
                                    // string. An empty entry anywhere else aborts the task.
                                    case "":
                                        if(formatSpec.Length == 1 && j-1 == 0)
                                        {
                                            groupValues.SetValue(match.Groups[j].ToString(), j);
                                        }
                                        else
                                        {
                                            CloseFileAndThrowError(writer, string.Format("{0}: Empty format specifier found.", taskNameClean));
                                        }
                                        break;
                                    case "string":
                                        groupValues.SetValue(match.Groups[j].ToString(), j);
                                        break;
                                    // Parsed as decimal, so "12" gives 12. The boxed int is
                                    // formatted by the result string, which allows numeric format
                                    // items.
                                    case "int":
                                        groupValues.SetValue(Int32.Parse(match.Groups[j].ToString()), j);
                                        break;
                                    // Parsed as hexadecimal after removing an optional lowercase
                                    // "0x" prefix. "0x1F" and "1F" both give 31.
                                    case "hex":
                                        {
                                            string iHexStr = match.Groups[j].ToString();
                                            if(iHexStr.StartsWith("0x"))
                                            {
                                                iHexStr = iHexStr.Substring(2, iHexStr.Length-2);
                                            }
                                            groupValues.SetValue(Int32.Parse(iHexStr, System.Globalization.NumberStyles.HexNumber), j);
                                        }
                                        break;
                                    // Hex only when the text starts with "0x", otherwise decimal.
                                    // "0x10" gives 16, while "10" gives 10.
                                    case "int-hex":
                                        {
                                            string iTrunc = match.Groups[j].ToString();
                                            if(iTrunc.StartsWith("0x"))
                                            {
                                                iTrunc = iTrunc.Substring(2, iTrunc.Length-2);
                                                groupValues.SetValue(Int32.Parse(iTrunc, System.Globalization.NumberStyles.HexNumber), j);
                                            }
                                            else
                                            {
                                                groupValues.SetValue(Int32.Parse(iTrunc), j);
                                            }
                                        }
                                        break;
                                    default:
                                        CloseFileAndThrowError(writer, string.Format("{0}: Unknown format type", formatSpec[j-1], taskNameClean));
                                        break;
                                }
                            }
                            // Worked case: result string "{0}{1};", stored value "A;" and group
                            // "B" produce "A;B;". Repeated define switches build up a list this
                            // way.
                            string newXMLString = string.Format(info.XMLResultString, (object[])groupValues);

                            if(bAlreadySet == true)
                            {
                                // Re-applying a set-once rule is allowed when it yields the same
                                // text, so duplicated identical switches pass but contradictory
                                // ones abort.
                                if(newXMLString != combinedXMLString)
                                {
                                    CloseFileAndThrowError(writer, string.Format("{3}: {0}: Compiler XML name {1} already has a conflicting setting {2}.", switches[i], info.XMLName, combinedXMLString, taskNameClean));
                                }
                            }
                            
                            nameToXMLValue[info.XMLName] = newXMLString;
                            parsed = true;
                            // MatchOnce stops at the first successful rule. Without it, later
                            // rules may also match and write other attributes for the same switch.
                            if(info.MatchOnce == true)
                            {
                                break;
                            }
                        }
                    }

                    // Only switches that no rule matched at all are reported. The
                    // configuration-level passes call with false, so unknown switches there are
                    // dropped silently.
                    if(isErrorIfUnrecognized == true)
                    {
                        if(parsed == false)
                        {
                            CloseFileAndThrowError(writer, string.Format("{1}: option {0} has not been recognized.", switches[i], taskNameClean));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Default overload. Unrecognized switches are errors, as in per-file compiler options and
        /// image builder options.
        /// </summary>
        protected void ProcessSwitches(XmlTextWriter writer, ArrayList parseDirectives, Hashtable nameToXMLValue, string CMLString, string taskNameClean)
        {
            ProcessSwitches(writer,parseDirectives,nameToXMLValue,CMLString,taskNameClean,true);
        }
        #endregion

        #region vsproj additional tool information

        /// <summary>
        /// Writes the xbox image tool and deployment tool elements, but only for projects that link
        /// and are not of type Utility. Image builder switches are parsed with the image-builder
        /// rules and path-bearing values are normalized. The deployment tool gets RemotePath from
        /// XboxOutput, or is excluded from build when XboxOutput is empty.
        /// </summary>
        protected void WriteXboxTools(XmlTextWriter writer, bool isLibrary)
        {
            if(Type == "Utility" || isLibrary)
            {
                return;
            }

		
            writer.WriteStartElement("Tool");
            writer.WriteAttributeString("Name","XboxImageTool");
            if (_imgbldoptions != null && _imgbldoptions.Length > 0)
            {
                Hashtable nameToXMLValue = new Hashtable();
                // We need a place to get non-overridden default values from.
                Hashtable nameToDefaultXMLValue = new Hashtable();
                
                this.ProcessSwitches(writer, _ximgParseDirectives, nameToXMLValue, _imgbldoptions, "Image Builder");

                IDictionaryEnumerator xmlAttributes = nameToDefaultXMLValue.GetEnumerator();
                while(xmlAttributes.MoveNext())
                {
                    if (!nameToXMLValue.Contains(xmlAttributes.Key))
                    {
                        nameToXMLValue.Add(xmlAttributes.Key, xmlAttributes.Value);
                    }
                }

                xmlAttributes = nameToXMLValue.GetEnumerator();
                while(xmlAttributes.MoveNext())
                {
                    // Values are passed with the PARAMETERS_WITH_PATH list to
                    // NormalizeParametersWithPathStrings, which receives the attribute name so it
                    // can decide per attribute.
                    string normalizedValue = NantToVSTools.NormalizeParametersWithPathStrings((string)xmlAttributes.Key, (string)xmlAttributes.Value, PARAMETERS_WITH_PATH);
                    writer.WriteAttributeString((string)xmlAttributes.Key, normalizedValue);
                }
            }
            writer.WriteEndElement();
		
            writer.WriteStartElement("Tool");
            writer.WriteAttributeString("Name","XboxDeploymentTool");
            if (_xboxoutput != null && _xboxoutput.Length > 0)
            {
                writer.WriteAttributeString("RemotePath",_xboxoutput);
            }
            else
            {
                writer.WriteAttributeString("ExcludedFromBuild","TRUE");
            }
            writer.WriteEndElement();
        }  

        /// <summary>
        /// Writes the xenon image and deployment tools for projects that link and are not of type
        /// Utility. The image tool is written only for 8.0 and 9.0. The deployment tool is named
        /// for 7.1 or later versions. Its mode comes from DVD emulation first, then from the remote
        /// root, the console deployment flag and the deployment file list.
        /// </summary>
        protected void WriteXenonTools(XmlTextWriter writer, bool isLibrary)
        {
            if(Type == "Utility" || isLibrary)
            {
                return;
            }
        
            if (Version == "8.0" || Version == "9.0")
            {
                writer.WriteStartElement("Tool");
                writer.WriteAttributeString("Name", "VCX360ImageTool");
                if (_imgbldoptions != null && _imgbldoptions.Length > 0)
                {
                    Hashtable nameToXMLValue = new Hashtable();
                    // We need a place to get non-overridden default values from.
                    Hashtable nameToDefaultXMLValue = new Hashtable();
                
                    this.ProcessSwitches(writer, _ximgParseDirectives, nameToXMLValue, _imgbldoptions, "Image Builder");

                    IDictionaryEnumerator xmlAttributes = nameToDefaultXMLValue.GetEnumerator();
                    while(xmlAttributes.MoveNext())
                    {
                        if (!nameToXMLValue.Contains(xmlAttributes.Key))
                        {
                            nameToXMLValue.Add(xmlAttributes.Key, xmlAttributes.Value);
                        }
                    }
                    xmlAttributes = nameToXMLValue.GetEnumerator();
                    while(xmlAttributes.MoveNext())
                    {
                        string normalizedValue = NantToVSTools.NormalizeParametersWithPathStrings((string)xmlAttributes.Key, (string)xmlAttributes.Value, PARAMETERS_WITH_PATH);
                        writer.WriteAttributeString((string)xmlAttributes.Key, normalizedValue);
                    }
                }
				
				writer.WriteEndElement();
               
            }
		
            writer.WriteStartElement("Tool");
            if(Version == "7.1")
            {
                writer.WriteAttributeString("Name","XboxDeploymentTool");
            }
            else
            {
                writer.WriteAttributeString("Name", "VCX360DeploymentTool");
            }
            //Drive Emulation
            if (mDvdEmulationRoot != null && mDvdEmulationRoot.Length > 0)
            {
                writer.WriteAttributeString("DeploymentFiles", mDvdEmulationRoot);
                //Set to drive emulation
                writer.WriteAttributeString("DeploymentType", "1");
            }
            else
            {
                //Set to manager/app
                writer.WriteAttributeString("DeploymentType", "0");

                // The property getter is checked, but the field is written. Both hold the same
                // value.
                if (CustomVcprojRemoteRoot != null && CustomVcprojRemoteRoot != string.Empty)
                {
                    writer.WriteAttributeString("RemoteRoot", mCustomVcprojRemoteRoot);
                }

                if (!IsConsoleDeploymentEnabled)
                {
                    writer.WriteAttributeString("DeploymentFiles", "");
                    writer.WriteAttributeString("ExcludedFromBuild", "TRUE");
                }
                else if (mDeploymentFiles != null)
                {
                    // Worked case: "data/a.bin  data/b.bin " becomes "data\a.bin;data\b.bin". The
                    // field is overwritten, but running this again on the converted text leaves it
                    // unchanged.
                    Regex spaceRegularExpression = new Regex(@"\s+");
                    mDeploymentFiles = mDeploymentFiles.Replace('/', '\\').Trim();
                    mDeploymentFiles = spaceRegularExpression.Replace(mDeploymentFiles, @";");
                    writer.WriteAttributeString("DeploymentFiles", mDeploymentFiles);
                }
            }
            writer.WriteEndElement();            
        } 

        /// <summary>
        /// Adds only an empty resource compiler tool element for pc configurations.
        /// </summary>
        protected void WritePcTools(XmlTextWriter writer)
        {
            writer.WriteStartElement("Tool");
            writer.WriteAttributeString("Name","VCResourceCompilerTool");
            writer.WriteEndElement();
        }

        /// <summary>
        /// For make-style rev projects, writes the CW:* Global entries and two side files in the
        /// parent of the config build directory: _CW_CommandLineOptions.crf with compiler flags and
        /// linking.rsp with linker or librarian options. It must run after ExecuteTask has settled
        /// _ccoptions, _includedirs, _defines, the link and lib options, OutputBinary and revType.
        /// It changes _ccoptions in place.
        /// </summary>
        protected void WriteRevGlobals(XmlTextWriter writer)
        {   
            writer.WriteStartElement("Global");
            writer.WriteAttributeString("Name", "CodeWarrior Project");
            writer.WriteAttributeString("Value", "1.2");
            writer.WriteEndElement();

            writer.WriteStartElement("Global");
            writer.WriteAttributeString("Name", "CW:APPS:GCN");
            writer.WriteAttributeString("Value", 
                @"Debug={CWFolder_GCN}\bin\IDE.exe;ComUtil={CWFolder_GCN}\Bin\CWComUtil.exe;Compiler={CWFolder_GCN}\PowerPC_EABI_Tools\Command_Line_Tools\mwcceppc.exe;Linker={CWFolder_GCN}\..\..\..\..\tools\integration\build_support\WiiRspLinker.exe;Assembler={CWFolder_GCN}\PowerPC_EABI_Tools\Command_Line_Tools\mwasmeppc.exe");
            writer.WriteEndElement();

            writer.WriteStartElement("Global");
            writer.WriteAttributeString("Name", "CW:ASMFLAGS:" + ConfigName);
            writer.WriteAttributeString("Value", "");
            writer.WriteEndElement();
            
            // Repeats full passes until none of the stringsToDump placeholders remains. For
            // example, 'x -c "%sourcefile%" -o "%objectfile%" y' becomes 'x   y' once both are
            // cut.
            bool removed = true;
            while (removed == true)
            {
                removed = false;
                for(int i=0; i<stringsToDump.Length; i++)
                {
                    int index = _ccoptions.IndexOf(stringsToDump[i]);
                    if (index != -1)
                    {
                        removed = true;
                        _ccoptions = _ccoptions.Substring(0, index) + _ccoptions.Substring(index+stringsToDump[i].Length, _ccoptions.Length-(index+stringsToDump[i].Length));
                    }
                }
            }
            
            // Include directories are stripped of quotes, re-quoted, deduplicated and prefixed
            // with " -i ", e.g. C:\inc becomes ' -i "C:\inc" '. Defines get "-D" with no quotes,
            // so FOO=1 becomes "-DFOO=1 ". All output is space-joined.
            string cleanedIncludes = CleanString(_includedirs, true, false, true, true, " -i ");
            string cleanedDefines = CleanString(_defines, false, false, false, true, "-D");
            string cleanedCCOptions = CleanString(_ccoptions, false, false, false, true, "");

            string RevCCOptions = cleanedDefines + " " +
                cleanedCCOptions;

            RevCCOptions += " -prefix {CWFolder_GCN}\\PowerPC_EABI_Support\\MSL\\MSL_C\\PPC_EABI\\Include\\ansi_prefix.PPCEABI.Gamecube.h -MD";

            RevCCOptions = RevCCOptions + " " + cleanedIncludes;

            // The {CWFolder_GCN} and {REVOLUTION_SDK_ROOT} tokens are replaced with environment
            // variable values. String.Replace with a null replacement removes the token, so an
            // unset variable leaves the surrounding path without its root.
            string repRevSDKRoot = System.Environment.GetEnvironmentVariable("REVOLUTION_SDK_ROOT");
            string repCWRoot = System.Environment.GetEnvironmentVariable("CWFolder_GCN");
 
            RevCCOptions = RevCCOptions.Replace("{CWFolder_GCN}", repCWRoot);
            RevCCOptions = RevCCOptions.Replace("{REVOLUTION_SDK_ROOT}", repRevSDKRoot);
            
            writer.WriteStartElement("Global");
            writer.WriteAttributeString("Name", "CW:CCFLAGS:" + ConfigName);
            writer.WriteAttributeString("Value", "");
            writer.WriteEndElement();

            // The .crf file is left read-only after each run. The flag is cleared before
            // rewriting, because StreamWriter cannot open a read-only file, and it is set again
            // afterward.
            string _revCCOptionsFilePath = Path.Combine(
                NantToVSTools.package_configbuilddir(Project, ConfigName),@"..\_CW_CommandLineOptions.crf");
    
            if(File.Exists(_revCCOptionsFilePath))
            {
                FileInfo f = new FileInfo(_revCCOptionsFilePath);
                f.IsReadOnly = false;
            }
            using (StreamWriter revCCLineOptions = new StreamWriter(_revCCOptionsFilePath))
            {
                revCCLineOptions.WriteLine(RevCCOptions);
            }
            
            FileInfo linkRevCCOptionsRO = new FileInfo(_revCCOptionsFilePath);
            linkRevCCOptionsRO.IsReadOnly = true;

            writer.WriteStartElement("Global");
            writer.WriteAttributeString("Name", "CW:Configs:" + "GCN");
            writer.WriteAttributeString("Value", ConfigName);     
            writer.WriteEndElement();

            writer.WriteStartElement("Global");
            writer.WriteAttributeString("Name", "CW:INCLUDES:" + ConfigName);
            writer.WriteAttributeString("Value", "");          
            writer.WriteEndElement(); 
             
            // Libraries write into OutputDir. Applications write into the
            // chaosconfig-gamebuild-dir property plus "/". A missing directory is created.
            string outputDir = revType == "library" ? OutputDir : Project.Properties[@"chaosconfig-gamebuild-dir"] + "/";

            if (!Directory.Exists(outputDir))
            {
                Directory.CreateDirectory(outputDir); 
            }
            
            string linkOptions = revType == "library" ? _liboptions : _linkoptions;

            // Only the "%outputdir%/" form, with its slash, is replaced, so outputDir supplies the
            // separator itself.
            linkOptions = linkOptions.Replace("%outputdir%/", outputDir);
            linkOptions = linkOptions.Replace("%outputname%", OutputBinary);
            linkOptions = CleanString(linkOptions, false, false, false, true, "");
            
            string _revLDOptionFilePath = Path.Combine(
                NantToVSTools.package_configbuilddir(Project, ConfigName),@"..\linking.rsp");
            
            using (StreamWriter revLDLineOptions = new StreamWriter(_revLDOptionFilePath))
            {
                if (revType == "library")
                {
                    revLDLineOptions.WriteLine(linkOptions);
                }
                else
                {
	                // Applications append -L library directories and quoted library names, each
	                // starting on a new line. Only this appended part has the platform separator
	                // replaced by the alternate one, which turns backslashes into forward slashes
	                // on Windows.
	                string cleanedLibDirs = " " + CleanString(_librarydirs, true, false, false, true, "\n-L");
	                cleanedLibDirs = cleanedLibDirs + " " + CleanString(_libraries, true, false, true, false, "\n");

	                cleanedLibDirs = cleanedLibDirs.Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                
                    revLDLineOptions.WriteLine(linkOptions + cleanedLibDirs);
                }
            }
            
            writer.WriteStartElement("Global");
            writer.WriteAttributeString("Name", "CW:LDFLAGS:" + ConfigName);
            writer.WriteAttributeString("Value", "Linking uses linking.rsp");
            writer.WriteEndElement();

            writer.WriteStartElement("Global");
            writer.WriteAttributeString("Name", "CW:MAPPINGS:GCN");
            writer.WriteAttributeString("Value", "Compiler=.c;.cp;.cpp;.cc;.cxx;.i;.ii;.pch;.pch++|Linker=.lib;.a;.obj;.o|Assembler=.s|Preprocess=.c;.cp;.cpp;.cc;.cxx;.i;.ii;.pch;.pch++;.h;.hpp|Disassembler=.c;.cp;.cpp;.cc;.cxx;.i;.ii;.lib;.a;.obj;.o;.elf;.plf|Ignored=.h;.hpp;.txt");
            writer.WriteEndElement();
        
            // Path to the build configure directory four levels above the config build directory.
            // It is used only in the application post-build command.
            string nantScriptDir = NantToVSTools.package_configbuilddir(Project, ConfigName) + @"\..\..\..\..\build\configure\";

            writer.WriteStartElement("Global");
            writer.WriteAttributeString("Name", "CW:POSTBUILD:" + this.ConfigName);
            // Applications get a post-build NAnt call with the current config and master config
            // file. Libraries get an empty value.
            writer.WriteAttributeString("Value", revType == "library" ? "" : @"{NANT_BIN}\nant -buildfile:" + nantScriptDir + 
                @"sk8.build -D:config=" + ConfigName + @" -masterconfigfile:" + nantScriptDir + @"wii_masterconfig.xml sk8.postbuild");
            writer.WriteEndElement();

            writer.WriteStartElement("Global");
            writer.WriteAttributeString("Name", "CW:PREBUILD:" + this.ConfigName);
            writer.WriteAttributeString("Value", "");
            writer.WriteEndElement();

            writer.WriteStartElement("Global");
            writer.WriteAttributeString("Name", "CW:SYSTEM_INCLUDES:" + ConfigName);
            writer.WriteAttributeString("Value", "");
            writer.WriteEndElement();

            writer.WriteStartElement("Global");
            writer.WriteAttributeString("Name", "CW:Target");
            writer.WriteAttributeString("Value", "GCN");      
            writer.WriteEndElement();

            writer.WriteStartElement("Global");
            writer.WriteAttributeString("Name", "CW:TREES");
            writer.WriteAttributeString("Value", "");        
            writer.WriteEndElement();
        }

        /// <summary>
        /// Maps ConfigPlatform to a name prefix and writes the compiler, linker, assembler,
        /// librarian and post-link program properties as Global entries. ps3 gets only the
        /// build.env.PATH entry. Platforms outside the switch, such as xbox and ps2, get nothing at
        /// all, not even PATH.
        /// </summary>
        protected void WriteToolGlobals(XmlTextWriter writer)
        {
            string redirectConfigPlatform = string.Empty;

            switch (ConfigPlatform)
            {
                case "pc":
                    redirectConfigPlatform = "vc";
                    break;

                case "pc64":
                    redirectConfigPlatform = "vc64";
                    break;

                case "xenon":
                    redirectConfigPlatform = "xenon";
                    break;
                case "ps3":
                    redirectConfigPlatform = "ps3";
                    break;
                case "rev":
                    redirectConfigPlatform = "rev";
                    break;                    
            }
            if (string.IsNullOrEmpty(redirectConfigPlatform))
            {
                return;
            }
            // The tool path Globals are skipped for ps3. The PATH Global below is written for
            // every mapped platform.
            if (redirectConfigPlatform != "ps3")
            {
                writer.WriteStartElement("Global");
                writer.WriteAttributeString("Name", redirectConfigPlatform + "-compiler");
                writer.WriteAttributeString("Value", Project.Properties["cc"] );
                writer.WriteEndElement();

                writer.WriteStartElement("Global");
                writer.WriteAttributeString("Name", redirectConfigPlatform + "-linker");
                writer.WriteAttributeString("Value", Project.Properties["link"]);
                writer.WriteEndElement();

                writer.WriteStartElement("Global");
                writer.WriteAttributeString("Name", redirectConfigPlatform + "-asm");
                writer.WriteAttributeString("Value", Project.Properties["as"]);
                writer.WriteEndElement();

            
                writer.WriteStartElement("Global");
                writer.WriteAttributeString("Name", redirectConfigPlatform + "-librarian");
                writer.WriteAttributeString("Value", Project.Properties["lib"] );
                writer.WriteEndElement();

                writer.WriteStartElement("Global");
                writer.WriteAttributeString("Name", redirectConfigPlatform + "-postlink.program");
                writer.WriteAttributeString("Value", Project.Properties["link.postlink.program"] );
                writer.WriteEndElement();
            }
			
			writer.WriteStartElement("Global");
            writer.WriteAttributeString("Name", "build.env.PATH"); 
            writer.WriteAttributeString("Value", Project.Properties["build.env.PATH"]);
            writer.WriteEndElement();
        }

        /// <summary>
        /// With IntDir "pc-debug" and file name "game.exe", writes pc-debug\game.exe.embed.manifest
        /// and pc-debug\game.exe.embed.manifest.res. ExecuteTask passes ConfigName as IntDir.
        /// </summary>
        protected void WriteManifestTool(XmlTextWriter writer, string IntDir, string OutputFileName)
        {
        	writer.WriteStartElement("Tool");
			writer.WriteAttributeString("Name","VCManifestTool");
			writer.WriteAttributeString("OutputManifestFile",IntDir+"\\"+OutputFileName+".embed.manifest");
			writer.WriteAttributeString("ManifestResourceFile",IntDir+"\\"+OutputFileName+".embed.manifest.res");
			writer.WriteEndElement();
        }
        #endregion

        #region reference code
        /// <summary>
        /// Counts the leading characters two strings share, comparing case-sensitively. "c:\a\b"
        /// and "c:\a\c" give 5, and an empty string gives 0.
        /// </summary>
        protected int GetCommonStartChars(string str1, string str2)
        {
            int i = 0;

            while(i < str1.Length && i < str2.Length && str1[i] == str2[i])
            {
                i++;
            }
            return i;
		}

	    /*
	     * ProjectReferenceNeeded
		*
		* Returns true if the project reference belongs to the root package,
		* or to a package that is not disabled in this build.
		*
		*/
	    private bool ProjectReferenceNeeded(string pref, string prefPkg, Hashtable assemblies)
		{
			//project references to root pkg are never disabled.
            if (prefPkg == Project.Properties["package.name"])
			{
				// References into the package being generated are kept without consulting any
				// assembly list.
				return true;
			}

            // assemblies caches, per package, a set of lowercased assembly base names built from
            // the package.<pkg>.assemblies fileset on the first lookup. If the package has no such
            // fileset, nothing is cached and the reference is kept.
            if (!assemblies.Contains(prefPkg))
			{
                if (Project.NamedFileSets["package." + prefPkg + ".assemblies"] != null)
				{
                    Hashtable hashAssemblies = new Hashtable();

                    FileSet assemblySet = Project.NamedFileSets[
                        "package." + prefPkg + ".assemblies"];

                    // This sets the flag on the shared named fileset itself, so listed assemblies
                    // that do not exist are ignored here instead of failing.
                    assemblySet.FailOnMissingFile = false;

                    foreach (FileItem assemblyFile in assemblySet.FileItems)
				        {
                        string fileName = Path.GetFileNameWithoutExtension(
                            assemblyFile.FullPath);
                        // Only the lowercased name without extension is stored, so Foo.dll and
                        // foo.DLL match the reference name foo.
                        hashAssemblies[fileName.ToLower()] = "";
				        }

                    assemblies[prefPkg] = hashAssemblies;

                    if (hashAssemblies.Contains(pref.ToLower()) == false)
					{
						return false;
					}
				}
			}
            else if (((Hashtable)assemblies[prefPkg]).Contains(
                pref.ToLower()) == false)
			{
				return false;
			}

			return true;
		}

        /// <summary>
        /// Writes AssemblyReference elements for one fileset. An assembly is skipped when any
        /// project-referenced package lists it in its &lt;pkg&gt;.runtime.buildmodules.all
        /// property, or when it appears in runtime.supressedBuildModules. CopyLocal is written as
        /// TRUE or FALSE from the argument.
        /// </summary>
        private void WriteReferences(XmlTextWriter writer, FileSet refFileSet, bool copyLocal)
		{
			string filenameTrimChars = "\"\n\r ";

            //relative path
			string projRoot = Path.GetFullPath(this.ProjectRoot);
            // Full project root split into path components for the relative-path walk below.
            string[] projRootPath = projRoot.Split('\\');
			
            //Write out assembly references for references build set.
            ArrayList projectReferencePackages = new ArrayList();
            // Collects the package part, after the space, of every project reference key across
            // both project reference sets, each package once. Keys must contain a space, or the
            // package part is empty.
            foreach(DictionaryEntry orDict in _projectreferences.Options)
            {
                Match orMatch = Regex.Match((string)orDict.Key, @"(.+) (.+)");
                string orPackage = orMatch.Groups[2].ToString();
                if(projectReferencePackages.Contains(orPackage) == false)
                {
                    projectReferencePackages.Add(orPackage);
                }
            }
            foreach(DictionaryEntry orDict in _copylocalprojectreferences.Options)
            {
                Match orMatch = Regex.Match((string)orDict.Key, @"(.+) (.+)");
                string orPackage = orMatch.Groups[2].ToString();
                if(projectReferencePackages.Contains(orPackage) == false)
                {
                    projectReferencePackages.Add(orPackage);
                }
            }
            
			string[] suppressedModules = new String[0];
			if(Project.Properties.Contains("runtime.supressedBuildModules"))
			{
				// The property is split on single spaces, so module names must be space-separated.
				suppressedModules = Project.Properties["runtime.supressedBuildModules"].Split(' ');
			}

            foreach (FileItem fileItem in refFileSet.FileItems)
            {
                string filename = fileItem.FileName;
                filename = filename.Replace('/', '\\');

                bool doWrite = true;

                // Non-copy-local references are only rewritten as relative when their full path
                // starts with the full ProjectRoot, using a case-sensitive comparison. Other items
                // keep the name they came with.
                if (copyLocal == false)
                {
                    doWrite = Path.GetFullPath(filename).StartsWith(Path.GetFullPath(ProjectRoot));
                }
                
                // AsIs items keep their name exactly as given.
                if (!fileItem.AsIs)
                {
                    if (doWrite)
                    {
                        filename = filename.Trim(filenameTrimChars.ToCharArray());

                        // If they're on the same drive letter, make the path relative
                        if (Path.GetFullPath(filename).ToLower().Substring(0, 1) ==
                            Path.GetFullPath(ProjectRoot).ToLower().Substring(0, 1))
                        {
                            bool end = false;
                            for (int i = 0; i < projRootPath.Length; i++)
                            {
                                if (!end && filename.StartsWith(projRootPath[i] + "\\"))
                                {
                                    filename = filename.Substring(
                                        projRootPath[i].Length + 1,
                                        filename.Length - projRootPath[i].Length - 1);
                                }
                                else
                                {
                                    end = true;
                                }
                                if (end)
                                {
                                    filename = @"..\" + filename;
                                }
                            }
                        }
                    }
                }
					bool doAdd = true;
					// Module lists are compared against the file name without extension, as
					// written.
					string assyName = Path.GetFileNameWithoutExtension(filename);
					foreach(string r in projectReferencePackages)
					{
						if (Project.Properties.Contains(r + ".runtime.buildmodules.all") && SlnMaker.ListContainsString(Project.Properties[r + ".runtime.buildmodules.all"], assyName))
						{
							doAdd = false;
							break;
						}
					}
					if (doAdd && Array.IndexOf(suppressedModules, assyName) == -1)
					{
	                writer.WriteStartElement("AssemblyReference");
	                writer.WriteAttributeString("RelativePath", filename);
	                // AsIs is only marked when the package defines
	                // package.<name>.slngeneratormode.
	                if (fileItem.AsIs && Project.Properties.Contains("package." + Project.Properties["package.name"] + ".slngeneratormode"))
	                {
	                    writer.WriteAttributeString("AsIs", "TRUE");
	                }

                    if(copyLocal == true)
                    {
                        writer.WriteAttributeString("CopyLocal", "TRUE");
                    }
                    else
					{
						writer.WriteAttributeString("CopyLocal", "FALSE");
					}

                    writer.WriteEndElement();
					}
            	}
			}

		/// <summary>
		/// Emits References in a fixed order: plain assembly references, copy-local assembly
		/// references, project references, copy-local project references, then COM references.
		/// WriteFullEndElement keeps an explicit closing tag even when nothing was written.
		/// </summary>
		protected void WriteReferences(XmlTextWriter writer)
		{
            writer.WriteStartElement("References");

            WriteReferences(writer,_references,false);
            WriteReferences(writer,_copylocalreferences,true);
            WriteProjectReferences(writer,_projectreferences,false);
            WriteProjectReferences(writer,_copylocalprojectreferences,true);
            WriteComReferences(writer, _com_references);
            writer.WriteFullEndElement();
        }

        /// <summary>
        /// For each COM type library file, loads it without registering it to read its GUID,
        /// major.minor version and locale id, then writes an ActiveXReference wrapped by tlbimp. A
        /// missing file, a load exception or a null library throws BuildException directly. The
        /// file on disk is left as it is in those cases.
        /// </summary>
        protected void WriteComReferences(XmlTextWriter writer, FileSet refs)
        {
            if (refs.FileItems.Count > 0)
            {
                foreach (FileItem fileItem in refs.FileItems)
                {
                    if (!File.Exists(fileItem.FileName))
                    {
                        string message = string.Format(
                            "Unable to generate interop assembly for COM reference, file '{0}' not found",
                            fileItem.FileName);
                        throw new BuildException(message);
                    }

                    ITypeLib tlb = null;
                    try
                    {
                        // PreserveSig=false on the import turns a failing HRESULT into an
                        // exception, so load errors arrive in the catch below.
                        LoadTypeLibEx(fileItem.FileName, RegKind.RegKind_None, out tlb);
                    }
                    catch(Exception ex)
                    {
                        string message = string.Format("Unable to generate interop assembly for COM reference '{0}'.",
                            fileItem.FileName, ex);
                        throw new BuildException(message);
                    }

                    if (tlb == null)
                    {
                        string message = string.Format("Unable to generate interop assembly for COM reference '{0}'.",
                            fileItem.FileName);
                        throw new BuildException(message);
                    }

                    // get the real name
                   System.Runtime.InteropServices.Marshal.GetTypeLibName(tlb);

                    // get the real guid
                    Guid refId = System.Runtime.InteropServices.Marshal.GetTypeLibGuid(tlb);

                    IntPtr libAttrPtr = IntPtr.Zero;
                    // The attribute block belongs to the type library. It is copied into a managed
                    // struct before ReleaseTLibAttr, and only the copy is read afterward.
                    tlb.GetLibAttr(out libAttrPtr);
                    System.Runtime.InteropServices.ComTypes.TYPELIBATTR libAttr = (System.Runtime.InteropServices.ComTypes.TYPELIBATTR)System.Runtime.InteropServices.Marshal.PtrToStructure(
                        libAttrPtr, typeof(System.Runtime.InteropServices.ComTypes.TYPELIBATTR));
                    tlb.ReleaseTLibAttr(libAttrPtr);

                    writer.WriteStartElement("ActiveXReference");
                    // Guid.ToString() gives the hyphenated form without braces, so the braces are
                    // added here.
                    writer.WriteAttributeString("ControlGUID", "{" + refId.ToString() + "}");
                    writer.WriteAttributeString("ControlVersion",
                        libAttr.wMajorVerNum.ToString() + "." + libAttr.wMinorVerNum.ToString());
                    writer.WriteAttributeString("LocaleID", libAttr.lcid.ToString());
                    writer.WriteAttributeString("WrapperTool", "tlbimp");
                    writer.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// oleaut32 entry point. The RegKind_None value passed in loads the library without
        /// registering it.
        /// </summary>
        [DllImport("oleaut32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        private static extern void LoadTypeLibEx(string strTypeLibName, RegKind regKind, out ITypeLib typeLib);

        /// <summary>
        /// Write project references.
        /// </summary>
        /// <param name="doCopyRefs">Whether to copy the references to the project directory.</param>
        private void WriteProjectReferences(XmlTextWriter writer, OptionSet projRefs, bool doCopyRefs)
        {
            // bool.ToString() yields "True" or "False", which is what CopyLocal receives for
            // project references.
            string lCopyLocal = doCopyRefs.ToString();            
            Hashtable assemblies = new Hashtable();
            foreach(DictionaryEntry reference in projRefs.Options)
            {
                string keyName = (string)reference.Key;
                string assemblyPackage = "";
                // A key of the form "name package" splits into the reference name and its package.
                // A key without a space is used whole as the name, with an empty package.
                Match match = Regex.Match((string)reference.Key, @"(.+) (.+)");
                if (match.Success)
                {
                    keyName = match.Groups[1].ToString();
                    //get PackageName
                    assemblyPackage = match.Groups[2].ToString();
                }

                // The path is lowercased before writing, so RelativePathToProject never keeps the
                // original casing.
                string RelativePathToProject = ((string)reference.Value).ToLower();
                
                //For the root package or enabled packages only.
                if (ProjectReferenceNeeded(keyName, assemblyPackage, assemblies))
                {
                    if (Version =="7.1")
                    {
                        Console.WriteLine("Warning: project references are not supported in nantToVcproj for VS 2003!");
                    }
                    else
                    {
                         writer.WriteStartElement("ProjectReference");
                        // Assume there's no name clash!
                        writer.WriteAttributeString("ReferencedProjectIdentifier",
                                NantToVSTools.MakeGUIDfromString(keyName));
                        writer.WriteAttributeString("CopyLocal", lCopyLocal);
                        writer.WriteAttributeString("RelativePathToProject", RelativePathToProject);
                        writer.WriteEndElement();
                    }
                }
			}
		}

        #endregion

        #region file writing

        /// <summary>
        /// Returns the content of the option identified by optionName based on the following rule:
        /// If the option is available as an option in the file optionset, use it (together with
        /// the optionProp in case that is set).
        /// Otherwise, if the option is set as a property, use it (together with the
        /// file optionProp).
        /// </summary>
        /// <param name="optionName">cc.options, cc.includedirs, cc.usingdirs, cc.defines</param>
		private string GetFileCompilerOptions(
		    string optionName, OptionSet optionSet, PropertyElement optionProp)
		{
			// Worked cases: a per-file cc.options "/O2" with property element "/W4" gives
			// "/O2\n/W4". Without a per-file value, property cc.options "/Od" with the same
			// element gives "/W4\n/Od". When neither exists, the property element is ignored and
			// the result is empty.
			string result = null;
			if (optionSet.Options[optionName] != null)
			{
				result = optionSet.Options[optionName];
				if (optionProp.Value != null)
				{
					result += "\n" + Project.ExpandProperties(optionProp.Value);
				}
			}
			else
			{
				result = Project.Properties[optionName];
				if (optionProp.Value != null && result != null)
				{
					result = Project.ExpandProperties(optionProp.Value) + "\n" + result;
				}
			}

			if (result == null)
			{
				return "";
			}

			return result;
		}

        /// <summary>
        /// Only for the rev platform. It removes every occurrence of each stringsToDump placeholder
        /// in one Replace per placeholder. Null, empty and other platforms pass through unchanged.
        /// </summary>
        private string CleanCCOptions(string ccOptions)
        {
            if (!string.IsNullOrEmpty(ccOptions) && ConfigPlatform == "rev")
            {
                foreach (string dumpString in stringsToDump)
                {
                    ccOptions = ccOptions.Replace(dumpString, string.Empty);
                }
            }
            return ccOptions;
        }


        /// <summary>
        /// Writes per-file compiler attributes into the Tool element that WriteFileElement has
        /// open. Unlike the configuration pass, unrecognized switches here abort the task. Defaults
        /// from SetCCToolInfo fill only attributes that the includes, defines and switches left
        /// unset.
        /// </summary>
        protected void WriteVCCCompilerToolAttributes(XmlTextWriter writer, OptionSet fileOptionSet)
        {
        	Hashtable parsedOptions = new Hashtable();
            Hashtable defaultParsedOptions = new Hashtable();

			string ccOptions = GetFileCompilerOptions("cc.options", 
				fileOptionSet, _ccoptionsProp);
			string includedirs = GetFileCompilerOptions("cc.includedirs", 
				fileOptionSet, _includedirsProp);
			string usingdirs = GetFileCompilerOptions("cc.usingdirs", 
				fileOptionSet, _usingdirsProp);
			// GetFileCompilerOptions returns empty text rather than null, so SetCCToolInfo does
			// not fall back to task-level includes, using dirs or defines here. An empty per-file
			// value adds nothing, apart from platform defines.
			string defines = GetFileCompilerOptions("cc.defines", 
				fileOptionSet, _definesProp);
			ccOptions = CleanCCOptions(ccOptions);

            //Check whether the build type's options have either /clr or /clr:pure or /clr:safe
            bool FileHasCLROption = false;
            // The type's own option set is checked for a -clr or /clr switch, with or without a
            // colon suffix. If it has one and the file's options did not set CompileAsManaged, the
            // file gets CompileAsManaged "0".
            OptionSet sourceOptions = Project.NamedOptionSets[Type];
            if (sourceOptions != null && sourceOptions.Options.Contains("cc.options"))
            {
                string sourceCCOptions = sourceOptions.Options["cc.options"];
                Regex IsCLRInSource = new Regex(@"[-/]clr:?", RegexOptions.IgnoreCase);
                if (IsCLRInSource.IsMatch(sourceCCOptions))
                {
                    FileHasCLROption = true;
                }
            }

            // Include, using and define values are stored before switches are parsed, so rules
            // that write the same attribute see them as {0}, and set-once rules must agree with
            // them.
            SetCCToolInfo(parsedOptions, defaultParsedOptions, 
				includedirs, usingdirs, defines);
            
            this.ProcessSwitches(writer, _ccParseDirectives, 
				parsedOptions, ccOptions, "cc");

            IDictionaryEnumerator xmlAttributes = defaultParsedOptions.GetEnumerator();
            while(xmlAttributes.MoveNext())
            {
                if(!parsedOptions.Contains(xmlAttributes.Key))
                {
                    parsedOptions.Add(xmlAttributes.Key, xmlAttributes.Value);
                }
            }

            if (false == parsedOptions.Contains("CompileAsManaged"))
            {
                if (FileHasCLROption == true)
                {
                    parsedOptions.Add("CompileAsManaged", "0");
                }
            }
            
            xmlAttributes = parsedOptions.GetEnumerator();
            while(xmlAttributes.MoveNext())
            {
                string normalizedValue = NantToVSTools.NormalizeParametersWithPathStrings((string)xmlAttributes.Key, (string)xmlAttributes.Value, PARAMETERS_WITH_PATH);
                writer.WriteAttributeString((string)xmlAttributes.Key, normalizedValue);
            }
        }

        #region vsproj/xml helper functions

        /// <summary>
        /// Writes one File element with its path relative to ProjectRoot. A file with a custom
        /// build rule gets a FileConfiguration with a VCCustomBuildTool. Buildable sources get one
        /// with the compiler or MASM tool, ObjectFile and per-file options. A header with a
        /// same-named .resX beside it gets a nested resource File. When IsWiiMakeStyle is true, no
        /// Tool elements are written.
        /// </summary>
        protected void WriteFileElement(XmlTextWriter writer, string CompilerName, string configPlatformName, string intermediateDir, string filePath, bool excludeFile)
        {
			string extension = Path.GetExtension(filePath).ToLower();
			if (extension.ToLower() == ".resx")
			{
				return;
			}
			writer.WriteStartElement("File");

            writer.WriteAttributeString("RelativePath", NantToVSTools.GetRelativeToProjectRoot(
                filePath, ProjectRoot));

            // _filecustom_rules is keyed by the backslash path from AddFileSetToHashtable,
            // case-insensitively, so filePath must have the same form.
            if(_filecustom_rules.Contains(filePath))
            {
                CustomBuildStepInfo customInfo = (CustomBuildStepInfo)_filecustom_rules[filePath];

                writer.WriteStartElement("FileConfiguration");
                writer.WriteAttributeString("Name", configPlatformName);

                if(excludeFile == true)
                {
                    writer.WriteAttributeString("ExcludedFromBuild", "TRUE");
                }

                if (!IsWiiMakeStyle())
                {
                    writer.WriteStartElement("Tool");
                    writer.WriteAttributeString("Name", "VCCustomBuildTool");


                    StringBuilder dependencies = new StringBuilder();
                    // Dependencies are names of project filesets. Each file is appended with a
                    // trailing semicolon, and unknown fileset names contribute nothing.
                    foreach(string filesetName in customInfo.Dependencies)
                    {
                        FileSet fileSet = Project.NamedFileSets[filesetName];
                        if(fileSet != null)
                        {
                            foreach(FileItem depfileItem in fileSet.FileItems)
                            {
                                dependencies.AppendFormat("{0};", depfileItem.FileName);
                            }
                        }
                    }

                    // Both command and outputs are required. Otherwise a warning is printed and
                    // the Tool element is written with its name only.
                    if(customInfo.Command.Length > 0 && customInfo.Outputs.Length > 0)
                    {
                        writer.WriteAttributeString("CommandLine", customInfo.Command);
                        writer.WriteAttributeString("AdditionalDependencies", dependencies.ToString());
                        writer.WriteAttributeString("Outputs", customInfo.Outputs);

                        if(!string.IsNullOrEmpty(customInfo.Description))
                        {
                            writer.WriteAttributeString("Description", customInfo.Description);
                        }
                    }
                    else
                    {
                        Console.WriteLine("\n\nWARNING: Custom build rule for the file\n\n'" + 
                            filePath + "'\n\n has empty command line or outputs. Skipping this custom build step.");
                    }
                    writer.WriteEndElement();
                }
                
                writer.WriteEndElement();
            }
            else
            {
                // Same buildable extension list as GetBuildableFilesOnly, so files without a
                // FileConfiguration here are also left out of the buildable common root.
                if(extension == ".cpp" || extension == ".c" || extension == ".cxx" || extension == ".asm" ||
                    extension == ".ld" || extension == ".s")
                {
                    writer.WriteStartElement("FileConfiguration");
                    writer.WriteAttributeString("Name", configPlatformName);

                    if(excludeFile == true)
                    {
                        writer.WriteAttributeString("ExcludedFromBuild", "TRUE");
                    }

                    if (!IsWiiMakeStyle())
                    {
                        writer.WriteStartElement("Tool");
                        if (extension == ".asm")
                        {
                            writer.WriteAttributeString("Name", "MASM");
                        }
                        else
                        {
                            writer.WriteAttributeString("Name", CompilerName);
                            if (_fileoptionsets.Contains(filePath))
                            {
                                WriteVCCCompilerToolAttributes(writer, (OptionSet)_fileoptionsets[filePath]);
                            }
                        }

                        // intermediateDir comes from WriteFileList. It is empty for folders that
                        // were never inside the buildable root, and otherwise ends with a
                        // backslash.
                        writer.WriteAttributeString("ObjectFile", intermediateDir);

                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement();
                }

                // Custom-rule files take the other branch, so this header path only runs for files
                // without a rule.
                if (extension == ".h" || extension == ".hpp" || extension == ".hxx")
                {
                    // Check to see whether there's a corresponding .resx in the same directory
                    string resxFile = Path.GetDirectoryName(filePath) + "\\" +
                        Path.GetFileNameWithoutExtension(filePath) + ".resX";

                    if (File.Exists(resxFile))
                    {
                        // Valid only because no child element has been written for a header yet,
                        // so the attribute still lands on the header's own File element.
                        writer.WriteAttributeString("FileType", "3");

                        writer.WriteStartElement("File");
                        writer.WriteAttributeString("RelativePath", NantToVSTools.GetRelativeToProjectRoot(
                            resxFile, ProjectRoot));

                        writer.WriteStartElement("FileConfiguration");
                        writer.WriteAttributeString("Name", configPlatformName);
                        if (excludeFile == true)
                        {
                            writer.WriteAttributeString("ExcludedFromBuild", "TRUE");
                        }

                        writer.WriteStartElement("Tool");
                        writer.WriteAttributeString("Name", "VCManagedResourceCompilerTool");
                        string resourceFile  = intermediateDir + this.OutputName + @"." 
                            + Path.GetFileNameWithoutExtension(filePath) + @".resources";
                        
                        writer.WriteAttributeString(@"ResourceFileName", resourceFile);
                        
                        writer.WriteEndElement();
                        writer.WriteEndElement();

                        writer.WriteFullEndElement();
                    }
                }
            }

            // Full end element, so the File entry always has an explicit closing tag.
            writer.WriteFullEndElement();
        }

        /// <summary>
        /// Drops the first maxCommonPrefix.Length characters without checking that they match.
        /// "c:\src\a.cpp" with "c:\src\" gives "a.cpp".
        /// </summary>
        protected string RemoveCommonPrefix(string path, string maxCommonPrefix)
        {
            return path.Substring(maxCommonPrefix.Length, path.Length-maxCommonPrefix.Length);
        }

        /// <summary>
        /// Worked case: commonRoot "c:\src\" and sourceDirectory "c:\src\gfx\" give
        /// CCIntermediatePath + "\gfx\". Equal or empty arguments give CCIntermediatePath followed
        /// by a single backslash.
        /// </summary>
        private string CalculateIntermediateDirectory(string commonRoot, string sourceDirectory)
        {
            // Assumes that sourceDirectory always starts with commonRoot
            return this.CCIntermediatePath + @"\" + sourceDirectory.Substring(commonRoot.Length);
        }

        /// <summary>
        /// Writes the Files element. Bulk-build files go first into one BulkBuild filter. The other
        /// files, sorted with FilenameSorter, are grouped by drive key from commonRootsHash into
        /// nested Filter elements that mirror their folders below each root. A stack of opened
        /// folders lets the walk close filters as it moves on. Each file's ObjectFile follows its
        /// folder's offset below the buildable root for that drive.
        /// </summary>
        private void WriteFileList(XmlTextWriter writer, Hashtable files, Hashtable commonRootsHash,
            Hashtable commonRootsBuildableHash, string ConfigName, string PlatformName,
            string CompilerName, Hashtable all_files)
        {

            string configPlatformName = ConfigName + "|" + PlatformName;

            // An empty table still produces an empty Files element. This return also keeps the
            // loops below from reading commonRootsHash, which ExecuteTask leaves null when there
            // are no files.
            if (files.Count == 0)
            {
               writer.WriteStartElement("Files");
               writer.WriteEndElement();
               return;
            }

 
            writer.WriteStartElement("Files");

            // Files sorted by name
            ArrayList keys = new ArrayList(files.Keys);
            keys.Sort(new FilenameSorter());

            if (_bulkBuildFileHt.Count > 0)
            {
                writer.WriteStartElement("Filter");
                writer.WriteAttributeString("Name", "BulkBuild");
                writer.WriteAttributeString("Filter", string.Empty);
                // Bulk files all share the top intermediate directory, i.e. CCIntermediatePath
                // plus a backslash.
                string intermediateDir = CalculateIntermediateDirectory(string.Empty, string.Empty);
                foreach (string key in _bulkBuildFileHt.Keys)
                {
                    WriteFileElement(writer, CompilerName, configPlatformName, 
                        intermediateDir, key, (bool)all_files[key]);
                }

                writer.WriteEndElement();
            }

            // First pass: find top-level subfolder names that occur under more than one drive
            // root. In the second pass, those top-level filters get a drive prefix such as
            // "D:\gfx" so identically named folders from different drives stay apart.
            Hashtable caseInsensitiveSubFolderFilters = CollectionsUtil.CreateCaseInsensitiveHashtable();
            Hashtable caseInsensitiveSeenSubFolders = CollectionsUtil.CreateCaseInsensitiveHashtable();

            foreach(DictionaryEntry rootEntry in commonRootsHash)
            {
                string root = (string)rootEntry.Key;
                string rootFolder = (string)commonRootsHash[root];

                Hashtable caseInsensitiveSubFolders = CollectionsUtil.CreateCaseInsensitiveHashtable();
                
                foreach(string key in keys)
                {
                    if (NantToVSTools.GetDriveLetter(key).Equals(root))
					{
	                    string folder = key.Substring(0, key.LastIndexOf('\\') + 1);

	                    string subFolder = string.Empty;
	                    // A file directly in the root folder has no subfolder. Otherwise the first
	                    // component after the root is taken, so root "c:\src\" and folder
	                    // "c:\src\gfx\dx\" give "gfx".
	                    if(string.Compare(folder, 0, rootFolder, 0, folder.Length, true) != 0)
	                    {
	                        int nextSlash = folder.IndexOf('\\', rootFolder.Length);
	                        
	                        if(nextSlash >= 0)
	                        {
	                            subFolder = folder.Substring(rootFolder.Length, nextSlash - rootFolder.Length);
	                        }
	                        else
	                        {
	                            subFolder = folder.Substring(rootFolder.Length);
	                        }
	                    }

                        if(string.IsNullOrEmpty(subFolder) == false)
                        {
                            caseInsensitiveSubFolders[subFolder] = root;
                            if(caseInsensitiveSeenSubFolders.ContainsKey(subFolder) == true)
                            {
                                caseInsensitiveSubFolderFilters[subFolder] = root;
                            }
                        }
                    }
                }

                // Names are recorded after the whole root is scanned, so repeats within one root
                // do not count as shared.
                foreach(string key in caseInsensitiveSubFolders.Keys)
                {
                    caseInsensitiveSeenSubFolders[key] = root;
                }
            }

            // Second pass: for each drive root, walk the sorted files, opening and closing filters
            // so that each file is written inside the filters for its folder path.
            foreach(DictionaryEntry rootEntry in commonRootsHash)
            {
                Stack filterStack = new Stack();

                string root = (string)rootEntry.Key;
                string rootFolder = (string)commonRootsHash[root];

                string rootBuildable = (string)commonRootsBuildableHash[root];
                if(rootBuildable == null)
			    {
                    rootBuildable = "";
			    }

                string currentFolder = rootFolder;
                string intermediateDir = string.Empty;
                // The buildable root must start with this root folder for the intermediate path to
                // begin at CCIntermediatePath. Otherwise it stays empty until the walk enters the
                // buildable root.
                if(rootBuildable.Length > 0 && string.Compare(rootFolder, 0, rootBuildable, 0, rootFolder.Length, true) == 0)
                {
                    intermediateDir = CalculateIntermediateDirectory(rootFolder, rootFolder);
                }
                
                foreach(string key in keys)
                {
                    if (NantToVSTools.GetDriveLetter(key).Equals(root))
					{
						string folder = key.Substring(0, key.LastIndexOf('\\') + 1);
	                    // Pops filters until currentFolder is a prefix of the file's folder,
	                    // comparing case-insensitively. Each pop closes one Filter element. The
	                    // intermediate directory is recomputed when the restored folder lies
	                    // inside the buildable root.
	                    while(string.Compare(folder, 0, currentFolder, 0, currentFolder.Length, true) != 0)
	                    {
	                        writer.WriteEndElement();
	                        currentFolder = (string)filterStack.Pop();
                            if(rootBuildable.Length > 0 && string.Compare(rootBuildable, 0, currentFolder, 0, rootBuildable.Length, true) == 0)
                            {
                                intermediateDir = CalculateIntermediateDirectory(rootBuildable, currentFolder);
                            }
	                    }
	                    
	                    // Opens one filter per missing path component. From "c:\src\" to a file in
	                    // "c:\src\gfx\dx\", it opens "gfx" then "dx", pushing "c:\src\" and then
	                    // "c:\src\gfx\".
	                    while(string.Compare(folder, 0, currentFolder, 0, folder.Length, true) != 0)
	                    {
	                        int nextSlash = folder.IndexOf('\\', currentFolder.Length);
	                        string subFolder;
	                        if(nextSlash >= 0)
	                        {
	                            subFolder = folder.Substring(currentFolder.Length, nextSlash - currentFolder.Length);
	                        }
	                        else
	                        {
	                            subFolder = folder.Substring(currentFolder.Length);
	                        }

                            string prefix = string.Empty;
                            // Only top-level filters, with an empty stack, take the drive prefix.
                            if(filterStack.Count == 0 && caseInsensitiveSubFolderFilters.ContainsKey(subFolder) == true)
                            {
                                prefix = root + ":" + @"\";
                            }
                            
	                        filterStack.Push(currentFolder);
	                        writer.WriteStartElement("Filter");
                            writer.WriteAttributeString("Name", prefix + subFolder);
	                        writer.WriteAttributeString("Filter", string.Empty);
	                        currentFolder = currentFolder + subFolder + @"\";
                            // Folders inside the buildable root get an intermediate path mirroring
                            // their offset. Folders outside keep the last computed value.
                            if(rootBuildable.Length > 0 && string.Compare(rootBuildable, 0, currentFolder, 0, rootBuildable.Length, true) == 0)
                            {
                                intermediateDir = CalculateIntermediateDirectory(rootBuildable, currentFolder);
                            }
	                    }

	                    WriteFileElement(writer, CompilerName, configPlatformName, intermediateDir, key, (bool)files[key]);
					}
				}

                // Closes every filter still open for this root before the next root starts at its
                // own top level.
                while(filterStack.Count > 0)
                {
                    writer.WriteEndElement();
                    currentFolder = (string)filterStack.Pop();
                }
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Splits on newline, CR, tab and semicolon, trims each piece (also stripping double quotes
        /// when trimQmarks is set) and drops empty pieces. It can then wrap each piece in quotes,
        /// add a prefix and skip duplicates, before joining with ";" or " ". Space-joined output
        /// keeps a trailing space, while semicolon output has outer semicolons trimmed. Worked
        /// case: 'a;b\n a' with quoting, semicolons, quote trimming and deduplication gives
        /// '"a";"b"'.
        /// </summary>
        protected string CleanString(string dirtyString, bool qmarkEnclosed, bool semicolonDelim, bool trimQmarks, bool trimDuplicates, string addPrefixString)
        {
            // The quote-trimming set adds the double quote to the whitespace and semicolon set, so
            // '"C:\inc"' trims to C:\inc before any re-quoting.
            char[] trimCharsWithQuotes = new char[7] {'\n','\r', '\t', ' ', ';', '"', '"'};
            char[] trimChars = new char[5] {'\n','\r', '\t', ' ', ';'};
                
            string buffer = string.Empty;

            string[] strArr = null;

            strArr = Regex.Split(dirtyString, "[\\n\\r\\t;]+");
            
            for(int i = 0; i < strArr.Length; i++)
            {
                if(trimQmarks == true)
                {
                    strArr[i] = strArr[i].Trim(trimCharsWithQuotes);
                }
                else
                {
                    strArr[i] = strArr[i].Trim(trimChars);
                }
                if(strArr[i].Length == 0)
                {
                    continue;
                }
                
                if(qmarkEnclosed == true)
                {
                    strArr[i] = "\"" + strArr[i] + "\""; 
                }

                if(addPrefixString.Length != 0)
                {
                    strArr[i] = addPrefixString + strArr[i];
                }

                if(trimDuplicates == true)
                {
                    // The duplicate test looks for the finished entry followed by its delimiter
                    // anywhere in the text built so far.
                    if(buffer.IndexOf(strArr[i] + (semicolonDelim?";":" ")) != -1)
                    {
                        continue;
                    }
                }

                if(semicolonDelim == true)
                {
                    buffer = buffer + strArr[i] + ";";
                }
                else
                {
                    buffer = buffer + strArr[i] + " ";
                }
            }
            // Only semicolon output is trimmed, because semicolon-joined values end up as vcproj
            // list attributes.
            if(semicolonDelim == true && string.IsNullOrEmpty(buffer) == false)
            {
                buffer = buffer.Trim(';');
            }
            return buffer;
        }
        #endregion

        #region tool info setters
        /// <summary>
        /// Null arguments fall back to the task-level fields, while empty strings do not. Include
        /// and using directories become quoted, semicolon-joined lists. Defines get platform macros
        /// appended and become an unquoted semicolon list. Defaults go into the second table, which
        /// callers merge only for attributes the switches leave unset.
        /// </summary>
        protected void SetCCToolInfo(Hashtable nameToXMLValue, Hashtable nameToDefaultXMLValue,
            string includedirs, string usingdirs, string defines)
        {
            string strIncludeDirs = (includedirs != null ? includedirs : _includedirs);
            string strUsingDirs = (usingdirs != null ? usingdirs : _usingdirs);
            string strDefines = (defines != null ? defines : _defines);

            if (strIncludeDirs != null && strIncludeDirs.Length > 0)
            {
                nameToXMLValue.Add("AdditionalIncludeDirectories",
                    CleanString(strIncludeDirs, true, true, true, false, ""));
            }
            if (strUsingDirs != null && strUsingDirs.Length > 0)
            {
                nameToXMLValue.Add("AdditionalUsingDirectories",
                    CleanString(strUsingDirs, true, true, true, false, ""));
            }

            // Add platform preprocessor definitions if non-existant.
            if (ConfigPlatform == "ps3")
            {
                // For ps3: if SN_TARGET_PS3 is absent, it is added along with __SNC__ for ps3-sn-
                // configs or __GCC__ otherwise. If it is already present, __GCC__ is still added.
                // Appending to null yields text beginning with a newline.
                if (strDefines == null || strDefines.IndexOf("SN_TARGET_PS3") == -1)
                {
                    strDefines += "\nSN_TARGET_PS3";

                    // Just to be sure, add the __SNC__ or __GCC__ definition
                    if (ConfigName.StartsWith("ps3-sn-"))
                    {
                        strDefines += "\n__SNC__";
                    }
                    else
                    {
                        strDefines += "\n__GCC__";
                    }
                }
                else // define already there
                {
                    strDefines += "\n__GCC__";
                }
            }
            else if (ConfigPlatform == "ps2")
            {
                strDefines += "\nSN_TARGET_PS2";
            }
            else if (ConfigPlatform == "rev")
            {
                strDefines += "\nEA_TARGET_REVOLUTION";
            }

            // The leading newline left by the additions is a separator, so CleanString drops the
            // empty piece it creates.
            if (strDefines != null && strDefines.Length > 0)
            {
               nameToXMLValue.Add("PreprocessorDefinitions", 
                   CleanString(strDefines, false, true, false, false, ""));
            }

            nameToDefaultXMLValue.Add("DebugInformationFormat", "0"); //none
            
            if(Version == "7.1")
            {
                nameToDefaultXMLValue.Add("ExceptionHandling", "FALSE");
            }
            else
            {
                nameToDefaultXMLValue.Add("ExceptionHandling", "0"); //Exceptions disabled
            }
            
            nameToDefaultXMLValue.Add("CompileAs", "0"); //default
            nameToDefaultXMLValue.Add("MinimalRebuild","FALSE");
				nameToDefaultXMLValue.Add("BufferSecurityCheck", "FALSE");

            nameToDefaultXMLValue.Add("WarningLevel", "0");

			if(Version == "8.0" || Version == "9.0")
		    {
				if (ConfigPlatform == "ps3")
				{
					// Send the objects straight to $(IntDir).
					nameToDefaultXMLValue.Add("ProgramDataBaseFileName", "$(IntDir)\\");
				}
			}



        }

        /// <summary>
        /// Libraries become quoted, space-separated AdditionalDependencies, and object files are
        /// appended to them after a space. Library directories become a quoted semicolon list.
        /// defaultOutput becomes the OutputFile default, and for ps3 on 8.0 and 9.0, incremental,
        /// manifest and PDB defaults are added.
        /// </summary>
        protected void SetLinkToolInfo(Hashtable nameToXMLValue, Hashtable nameToDefaultXMLValue,
            string defaultOutput)
        {
            if (_libraries != null && _libraries.Length > 0)
            {
                nameToXMLValue.Add("AdditionalDependencies",
                CleanString(_libraries, true, false, true, false, ""));
            }
            if (_librarydirs != null && _librarydirs.Length > 0)
            {
                nameToXMLValue.Add("AdditionalLibraryDirectories",
                    CleanString(_librarydirs, true, true, true, false, ""));
            }
            // Add the objects to the dependencies.
            if (_objects != null && _objects.Length > 0)
            {
                if(nameToXMLValue.Contains("AdditionalDependencies"))
                {
                    string AdditionalDependenciesValue = (string)nameToXMLValue["AdditionalDependencies"];
                    // Worked case: libraries '"a.lib" ' plus objects '"b.obj" ' give '"a.lib"
                    // "b.obj" ', with two spaces because each part keeps its trailing space.
                    nameToXMLValue["AdditionalDependencies"] = AdditionalDependenciesValue + " " + CleanString(_objects, true, false, true, false, "");
                }
                else
                {
                    nameToXMLValue.Add("AdditionalDependencies", CleanString(_objects, true, false, true, false, ""));
                }
            }

            nameToDefaultXMLValue.Add("GenerateDebugInformation", "FALSE");
            nameToDefaultXMLValue.Add("OutputFile", defaultOutput);

			if (Version == "8.0" || Version == "9.0")
		    {
				if (ConfigPlatform == "ps3")
				{
					nameToDefaultXMLValue.Add("LinkIncremental", "0");
					nameToDefaultXMLValue.Add("GenerateManifest", "false");
					nameToDefaultXMLValue.Add("ProgramDatabaseFile", "$(OutDir)\\$(TargetName).pdb");
				}
			}
        }

        /// <summary>
        /// The librarian gets only the object list as dependencies and defaultOutput as the
        /// OutputFile default.
        /// </summary>
        protected void SetLibToolInfo(Hashtable nameToXMLValue, Hashtable nameToDefaultXMLValue, string defaultOutput)
        {
            if (_objects != null && _objects.Length > 0)
            {
                nameToXMLValue.Add("AdditionalDependencies", 
                    CleanString(_objects, true, false, true, false, ""));
            }
            nameToDefaultXMLValue.Add("OutputFile", defaultOutput);
        }
        #endregion

        #region exceptionthrowing
        /// <summary>
        /// Always throws BuildException. When a writer is given, it is closed first and the file at
        /// _vcprojPath is deleted. Because ExecuteTask writes into memory, that deletes the project
        /// file from an earlier run, if one exists. A null writer deletes nothing.
        /// </summary>
        protected void CloseFileAndThrowError(XmlTextWriter writer, string errorText)
        {
            if(writer != null)
            {
                writer.Close();
                
                FileInfo vcproj = new System.IO.FileInfo(_vcprojPath);
                vcproj.Delete();
            }
            throw new BuildException(errorText);
        }
        #endregion
		
		/// <summary>
		/// Static cache shared by every task instance in the process. options.xml is loaded once,
		/// from the first run's package path, and reused by later runs.
		/// </summary>
		private static XmlDocument _oXmlDoc = null;
		/// <summary>
		/// Attribute names whose values are passed as path-bearing to
		/// NormalizeParametersWithPathStrings when tool attributes are written.
		/// </summary>
		private static String[] PARAMETERS_WITH_PATH = { "OutputDirectory", "IntermediateDirectory", "AdditionalIncludeDirectories", "AdditionalLibraryDirectories", "EmbedManagedResourceFile", "AdditionalDependencies", "OutputManifestFile", "OutputFile", "MapFileName", "ImportLibrary", "ProgramDatabaseFile", "VCPostBuildEventTool", "-isystem", "-maltivec"};

		/// <summary>
		/// Loads data\options.xml under _myPackagePath on first use. A null XmlResolver stops the
		/// document from fetching external resources. XML or IO errors are rethrown as
		/// BuildException with the cause's message.
		/// </summary>
		private XmlDocument GetOptionsXmlDoc()
		{
			
			if (_oXmlDoc == null)
			{
				_oXmlDoc = new XmlDocument();
				_oXmlDoc.XmlResolver = null;
				try
				{
					_oXmlDoc.Load(_myPackagePath + @"\data\options.xml");
				}
				catch (XmlException ex)
				{
					CloseFileAndThrowError(null, string.Format("Error trying to open options.xml: {0}", ex.Message));
				}
				catch (IOException fnf)
				{
					CloseFileAndThrowError(null, string.Format("Error trying to open options.xml: {0}", fnf.Message));
				}
			}
			return _oXmlDoc;
		}

		/// <summary>
		/// Appends one directive per node at rulePath, in document order, which is also the order
		/// ProcessSwitches tries them. A node reads regex (required), ignorecase, typespec,
		/// xmlname, xmlvalue (the result format), setonce (default true) and matchonce (default
		/// false). A path with no nodes adds nothing. A bad regex or a non-boolean flag becomes a
		/// BuildException carrying its message.
		/// </summary>
		protected void GetRulesAndAdd(ArrayList parseDirectives, String rulePath)
		{
		    XmlDocument oXmlDoc = GetOptionsXmlDoc();
			XmlNode oDocElement = oXmlDoc.DocumentElement;
			XmlNodeList oXmlNodeList = oDocElement.SelectNodes(rulePath);

			try
			{
			    for (var i = 0; i < oXmlNodeList.Count; i++)
			    {
			        var regex = string.Empty;
			        var typeSpec = string.Empty;
					var xmlName = string.Empty;
					var xmlValue = string.Empty;
					
					var setOnce = true;
					var matchOnce = false;
			        var options = RegexOptions.None;
			        if (oXmlNodeList.Item(i).Attributes["regex"]!= null)
			        {
			            regex = oXmlNodeList.Item(i).Attributes["regex"].InnerText;
			        }
			        else
			        {
			            CloseFileAndThrowError(null, string.Format(@"options.xml: regex is not specified for a rule"));
			        }
			            
			        XmlAttribute ignoreCase = oXmlNodeList.Item(i).Attributes["ignorecase"];
			        // Convert.ToBoolean accepts "true" and "false" in any letter case. Other text
			        // throws, which the catch below reports.
			        if (ignoreCase != null && Convert.ToBoolean(ignoreCase.InnerText))
			        {
			            options = RegexOptions.IgnoreCase;
			        }
					if (oXmlNodeList.Item(i).Attributes["typespec"]!= null)
					{
			            typeSpec = oXmlNodeList.Item(i).Attributes["typespec"].InnerText;
					}
					
					if(oXmlNodeList.Item(i).Attributes["xmlname"]!= null)
					{
					    xmlName = oXmlNodeList.Item(i).Attributes["xmlname"].InnerText;
					}

					if (oXmlNodeList.Item(i).Attributes["xmlvalue"]!= null)
					{
					    xmlValue = oXmlNodeList.Item(i).Attributes["xmlvalue"].InnerText;
					}
					
					if (oXmlNodeList.Item(i).Attributes["setonce"]!= null)
					{
					    setOnce = Convert.ToBoolean(oXmlNodeList.Item(i).Attributes["setonce"].InnerText);
					}
					
					if (oXmlNodeList.Item(i).Attributes["matchonce"]!= null)
					{
					    matchOnce = Convert.ToBoolean(oXmlNodeList.Item(i).Attributes["matchonce"].InnerText);
					}
					
					parseDirectives.Add(new switchInfo(new Regex(regex, options), typeSpec, xmlName, xmlValue, setOnce, matchOnce));
				}
			}
			catch (Exception e)
			{
				CloseFileAndThrowError(null, e.Message);
			}

		}

        /// <summary>
        /// Records each file (with backslashes) with its exclusion flag; later calls overwrite
        /// earlier flags for the same path. It also maps each file with an option set name to that
        /// set, throwing for unknown names. It then reads
        /// "&lt;group&gt;.vcproj.custom-build-source", with the group defaulting to runtime, as
        /// "file:rule" pairs. Each file name gets one merged CustomBuildStepInfo.
        /// </summary>
        public void AddFileSetToHashtable(Hashtable filesHash, FileSet fileSet, bool excludeFiles)
        {
            foreach (FileItem fileItem in fileSet.FileItems)
            {
                string filename = fileItem.FileName;
                filename = filename.Replace('/', '\\');

                filesHash[filename] = excludeFiles;

                if(fileItem.OptionSetName != null)
                {
                    if(Project.NamedOptionSets[fileItem.OptionSetName] != null)
                    {
                        _fileoptionsets[filename] = Project.NamedOptionSets[fileItem.OptionSetName];
                    }
                    else
                    {
                        throw new BuildException("Unknown option set '" + fileItem.OptionSetName + "'.");
                    }
                }
            }

            // Add custom build step rules to proper file items
            string groupname = Project.Properties["groupname"];
            if (string.IsNullOrEmpty(groupname))
            {
                groupname = "runtime";
            }

            string customBuildProp = groupname + ".vcproj.custom-build-source";
            if(Project.Properties.Contains(customBuildProp))
            {
                string customBuildList = Project.Properties[customBuildProp];
                Dictionary<string, CustomBuildStepInfo> fileRuleMap = new Dictionary<string, CustomBuildStepInfo>();

                foreach(string fileAssoc in NantToVSTools.TrimAndSplit(customBuildList))
                {
                    // An entry such as "shader.fx:compile" ties every file named shader.fx to the
                    // properties runtime.vcproj.custom-build-tool.compile,
                    // custom-build-outputs.compile and so on.
                    string[] fileAssocTok = fileAssoc.Split(':');
                    // Exactly one colon is allowed, so a drive-qualified name like "c:\a.fx:rule"
                    // splits into three parts and aborts the build.
                    if(fileAssocTok.Length != 2)
                    {
                        System.Console.WriteLine("\n\nERROR: Property \n\n'" + customBuildProp + "'='" + customBuildList +
                                                 "'\n\n contains invalid association between file name and custom build step name\n\n'" + fileAssoc + "'\n\n");
                        
                        throw new BuildException("Failed generating custom build step in vcproj");
                    }

                    if(string.IsNullOrEmpty(fileAssocTok[0]) || string.IsNullOrEmpty(fileAssocTok[1]))
                    {
                        System.Console.WriteLine("\n\nERROR: Property \n\n'" + customBuildProp + "'='" + customBuildList +
                                                 "'\n\n contains invalid association between file name and custom build step name\n\n'" + fileAssoc + "'\n\n");
                        throw new BuildException("Failed generating custom build step in vcproj");
                    }

                    // The file part is lowercased and matched only against bare file names below,
                    // so every file with that name in any folder gets the rule.
                    string targetFileName = NantToVSTools.TrimBlanks(fileAssocTok[0]).ToLower();
                    string ruleName = NantToVSTools.TrimBlanks(fileAssocTok[1]);
                    
                    string customBuildToolProp = groupname + ".vcproj.custom-build-tool." + ruleName;
                    string customBuildOutputsProp = groupname + ".vcproj.custom-build-outputs." + ruleName;
                    string customBuildDependenciesProp = groupname + ".vcproj.custom-build-dependencies." + ruleName;
                    string customBuildDescriptionProp = groupname + ".vcproj.custom-build-description." + ruleName;

                    CustomBuildStepInfo customBuildStep;
                    // Several rules for one file name are merged: commands joined with newlines,
                    // outputs with "; ", descriptions with newlines, and dependency fileset names
                    // added once each.
                    if(fileRuleMap.TryGetValue(targetFileName, out customBuildStep) == false)
                    {
                        customBuildStep = new CustomBuildStepInfo();
                        fileRuleMap.Add(targetFileName, customBuildStep);
                   
                    }
                    
                    if(Project.Properties.Contains(customBuildToolProp))
                    {
                        if(string.IsNullOrEmpty(customBuildStep.Command) == false)
                        {
                            customBuildStep.Command += "\n";
                        }

                        customBuildStep.Command += Project.Properties[customBuildToolProp];
                    }

                    if(Project.Properties.Contains(customBuildOutputsProp))
                    {
                        if(string.IsNullOrEmpty(customBuildStep.Outputs) == false)
                        {
                            customBuildStep.Outputs += "; ";
                        }

                        customBuildStep.Outputs += Project.Properties[customBuildOutputsProp];
                    }

                    if(Project.Properties.Contains(customBuildDescriptionProp))
                    {
                        if(string.IsNullOrEmpty(customBuildStep.Description) == false)
                        {
                            customBuildStep.Description += "\n";
                        }

                        customBuildStep.Description += Project.Properties[customBuildDescriptionProp];
                    }

                    if(Project.Properties.Contains(customBuildDependenciesProp))
                    {
                        bool found = false;
                        string depSetName = Project.Properties[customBuildDependenciesProp];
                        if(string.IsNullOrEmpty(depSetName) == false)
                        {
                             foreach(string fileset in customBuildStep.Dependencies)
                             {
                                 if(fileset.CompareTo(depSetName) == 0)
                                 {
                                     found = true;
                                     break;
                                 }
                             }

                             if(found == false)
                             {
                                FileSet fsDependencies = Project.NamedFileSets[depSetName];
                                if(fsDependencies == null)
                                {
                                    System.Console.WriteLine("\n\nWARNING: Can not find fileset '" + 
                                        depSetName + "'\n specified in the custom build rule\n\n'"
                                        + customBuildList + "' in '" + fileAssoc + "'\n\n");
                                    
                                    // Moves to the next association. The tool, outputs and
                                    // description of this entry were already merged.
                                    continue;
                                }
                                else
                                {
                                    customBuildStep.Dependencies.Add(depSetName);
                                }
                            }
                        }
                        else
                        {
                            System.Console.WriteLine("\n\nWARNING: FileSet name specified in property\n\n '" +
                                customBuildDependenciesProp + "'\n\n is empty.");
                        }
                    }
                }

                // Now match the associations between file and custom build step. We don't have
                // information about full path of each file so we'll just compare the filenames to speed it up.
                if (fileRuleMap.Count > 0)
                {
                    foreach (FileItem fileItem in fileSet.FileItems)
                    {
                        string filename = fileItem.FileName;
                        filename = filename.Replace('/', '\\');

                        string fileOnly = Path.GetFileName(filename).ToLower();

                        if (fileRuleMap.ContainsKey(fileOnly) == true)
                        {
                            // Every path sharing this file name points at the same
                            // CustomBuildStepInfo instance.
                            _filecustom_rules[filename] = fileRuleMap[fileOnly];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every bulk-build file is stored with the value true. The table is used as a set by
        /// ExecuteTask and WriteFileList.
        /// </summary>
        public void AddBulkBuildFilesToHashtable(Hashtable filesHash, FileSet fileSet)
        {
            foreach (FileItem fileItem in fileSet.FileItems)
            {
                string filename = fileItem.FileName;
                filename = filename.Replace('/', '\\');

                filesHash[filename] = true;
            }
        }

        /// <summary>
        /// Returns the keys whose extension is .cpp, .c, .cxx, .s, .asm or .ld, compared in
        /// lowercase, and whose flag is false, i.e. not excluded. A null table gives null.
        /// </summary>
        protected ArrayList GetBuildableFilesOnly(Hashtable fileHash)
        {
            if (fileHash == null)
            {
                return null;
            }
            
            ArrayList al = new ArrayList();

            foreach (string filename in fileHash.Keys)
            {
                string extension = Path.GetExtension(filename).ToLower();
                bool exclude = (bool)fileHash[filename];
                bool isBuildableExt = 
                    (extension == ".cpp" || extension == ".c" || extension == ".cxx" || 
                    extension == ".s" || extension == ".asm" ||	extension == ".ld");
                bool isValid = (isBuildableExt && !exclude);

				if (isValid)
				{
	                al.Add(filename);	
				}   
            }

            return al;
        }

        /// <summary>
        /// Common roots over buildable, non-excluded files only. With no such files an empty table
        /// is returned, and WriteFileList then leaves every ObjectFile empty.
        /// </summary>
        protected Hashtable CalculateCommonRootsBuildable(Hashtable filePaths)
        {
            ArrayList commonPrefixPaths = 
                GetBuildableFilesOnly(filePaths);
            if (commonPrefixPaths.Count > 0)
            {
                return NantToVSTools.CalculateCommonRoots(commonPrefixPaths);
            }
            return new Hashtable();
        }

		/// <summary>
		/// Derives the vcproj platform name from the config name prefix rather than ConfigPlatform,
		/// for the .user file. "pc64-x" gives x64 ("pc-" does not match it), "xenon-x" gives "Xbox
		/// 360" unless the version is 7.1, and "wii..." or "rev..." give Win32. Unmatched prefixes
		/// give "unknown".
		/// </summary>
		protected string GetConfigPlatform(string config)
		{
            string configPlatform = "";

            if (config.StartsWith("pc-"))
            {
                configPlatform = "pc";
            }
            else if (config.StartsWith("pc64-"))
            {
                configPlatform = "pc64";
            }
            else if (config.StartsWith("xenon-"))
            {
                configPlatform = "xenon";
            }
            else if (config.StartsWith("xbox-"))
            {
                configPlatform = "xbox";
            }
            else if (config.StartsWith("ps3-"))
            {
                configPlatform = "ps3";
            }
            else if (config.StartsWith("ps2-"))
            {
                configPlatform = "ps2";
            }
            else if (config.StartsWith("rev") || config.StartsWith("wii"))
            {
                configPlatform = "rev";
            }

            string platformName;
            switch (configPlatform)
            {
                case "pc":
                    platformName = "Win32";
                    break;
                case "pc64":
                    platformName = "x64";
                    break;
                case "xbox":
                    platformName = "Xbox";
                    break;
                case "xenon":
                    string versionCheck = NantToVSTools.GetVisualStudioVersion(Project);
                    if(versionCheck == "7.1")
                    {
                        platformName = "Xenon";
                    }
                    else
                    {
                        platformName = "Xbox 360";
                    }

                    break;
                case "ps2":
                case "ps3":
                    platformName = "Win32";
                    break;
                case "rev":
                    platformName = "Win32";
                    break;
                default:
                    platformName = "unknown";
                    break;
            }
			
			return platformName;
            
        }

        #endregion

        #region user file generation
        /// <summary>
        /// Splits free text into one "Key=value" string per known key, ordered by where each key
        /// first appears. Each entry runs to the next key's position or the end of the text. A key
        /// followed by "=" more than once aborts the build. Entries with zero or several "=" only
        /// print a warning and are kept. Worked case: "HomeDir =c:\p\nFileServDir=c:\q" gives
        /// "HomeDir=c:\p" and "FileServDir=c:\q".
        /// </summary>
        private ArrayList ParsePS3UserFileOption(string userFileOptions, string[] options)
        {
            // remember the option order in userFileOptions
            ArrayList indices = new ArrayList();

            foreach (string option in options)
            {
                MatchCollection matches = Regex.Matches(userFileOptions, option + @"[\s|\n|\t|\r\n]*=");
                if (matches.Count > 1)
                {
                    // The number of options identifies the caller: two keys for the working
                    // directory, four for command arguments.
                    if (options.Length == 2)
                        throw new BuildException("\n\nError: Detected duplicate PS3 working directory options '" + option + "'!\n\n");
                    else
                        throw new BuildException("\n\nError: Detected duplicate PS3 command arguments options '" + option + "'!\n\n");
                }
                else if (matches.Count == 1)
                {
                    int index = userFileOptions.IndexOf(option);
                    indices.Add(index);
                }
            }

            // sort indices in increasing order
            indices.Sort();

            ArrayList parsedOptions = new ArrayList();
            // The end is trimmed first, so the last entry carries no trailing whitespace into its
            // substring.
            userFileOptions = userFileOptions.TrimEnd(new Char[] { '\n', '\r', '\t', ' ' });
            for (int i = 0; i < indices.Count; i++)
            {
                int begin = (int)indices[i];
                int end = userFileOptions.Length;
                if (i < indices.Count - 1)
                    end = (int)indices[i + 1];
                string str = userFileOptions.Substring(begin, end - begin);
                                
                    MatchCollection match = Regex.Matches(str, "=");
                    if(match.Count > 1 || match.Count == 0)
                    {
                      if (options.Length == 2)
                        System.Console.WriteLine("\n\nWARNING: Invalid working directory found for PS3.\n\n'" + str + 
                            "'\n\nOnly 'HomeDir' or 'FileServDir' are valid options for setting PS3 working direcotry, and they are case sensitive!\n" +
                            "Example:\n" +
                            "<property name=\"runtime.module.workingdir\">\n" +
                            "\tHomeDir=c:\\packages\n" +
                            "\tFileServDir=c:\\packages\n</property>\n");
                      else
                        System.Console.WriteLine("\n\nWARNING: Invalid command arguments found for PS3.\n\n'" + str + 
                            "'\n\nOnly 'DbgCmdLine', 'DbgElfArgs', 'RunCmdLin', and 'RunElfArgs' are valid options for setting PS3 command line args, and they are case sensitive!\n" +
                            "Example:\n" +
                            "<property name=\"runtime.module.commandargs\">\n" +
                            "\tDbgCmdLine=-r\n" +
                            "\tDbgElfArgs=-e\n</property>\n");
                    }
                
                // replace any whitespace before '=' with '='
                str = Regex.Replace(str, @"[\s|\n|\t|\r\n]*=", "=");
                parsedOptions.Add(str.Trim());
            }
            return parsedOptions;
        }

        /// <summary>
        /// Writes &lt;vcproj&gt;.user with one Configuration holding DebugSettings, but only when
        /// some debug field is non-empty. For "Xbox 360" the DebugSettings get fixed macros and the
        /// real values go into an extra DebuggerTool element. ps3- configs turn the working
        /// directory and arguments into "?Key=value" lines in HttpUrl. Other platforms get the
        /// values verbatim. Any failure is rethrown as BuildException naming the project.
        /// </summary>
        protected void WriteUserFile(string vcprojPath)
        {
            XmlWriter vcprojUserWriter = null;
            try
            {
                if (WorkingDirectory != System.String.Empty ||
                    RemoteMachine != System.String.Empty ||
                    CommandProgram != System.String.Empty ||
                    CommandArgs != System.String.Empty)
                {
                    string vcprojUserPath = vcprojPath + ".user";

                    XmlWriterSettings xmlSettings = new XmlWriterSettings();
                    xmlSettings.Indent = true;
                    xmlSettings.IndentChars = new string(' ', 2);
                    xmlSettings.NewLineOnAttributes = true;
                    xmlSettings.CloseOutput = true;

                    vcprojUserWriter = XmlWriter.Create(vcprojUserPath, xmlSettings);

                    if (vcprojUserWriter == null)
                    {
                        Console.WriteLine("Warning: Cannot create '" + vcprojUserPath + "' for " + vcprojPath +
                            "!\nYou might have to set working directory or remote machine manually in Visual Studio IDE!");

                        return;
                    }

                    string configPlatform = GetConfigPlatform(ConfigName);
                    string ps3HttpUrl = "";

                    vcprojUserWriter.WriteStartDocument();
                    vcprojUserWriter.WriteStartElement("VisualStudioUserFile");
                    vcprojUserWriter.WriteAttributeString("ProjectType", "Visual C++");
                    // ExecuteTask calls this only when the version is not 7.1, so the user file
                    // version is 9.00 or 8.00.
                    if(Version == "9.0")
                    {
                        vcprojUserWriter.WriteAttributeString("Version", "9.00");
                    }
                    else
                    {
                        vcprojUserWriter.WriteAttributeString("Version", "8.00");
                    }

                    vcprojUserWriter.WriteAttributeString("ShowAllFiles", "false");

                    vcprojUserWriter.WriteStartElement("Configurations");

                    vcprojUserWriter.WriteStartElement("Configuration");
                    vcprojUserWriter.WriteAttributeString("Name", ConfigName + "|" + configPlatform);

                    vcprojUserWriter.WriteStartElement("DebugSettings");

                    // Write command/program
                    if (CommandProgram != System.String.Empty)
                    {
                        if (configPlatform == "Xbox 360")
                        {
                            vcprojUserWriter.WriteAttributeString("Command", @"$(TargetPath)");
                        }
                        else
                        {
                            vcprojUserWriter.WriteAttributeString("Command", CommandProgram);
                        }
                    }

                    // Write working dir
                    if (WorkingDirectory != System.String.Empty)
                    {
                        if (configPlatform == "Xbox 360")
                        {
                            vcprojUserWriter.WriteAttributeString("WorkingDirectory", "");
                        }
                        else if (ConfigName.StartsWith("ps3-"))
                        {
                            string[] ps3WorkingDirOptions = { "HomeDir", "FileServDir" };
                            ArrayList workingDirStructs = ParsePS3UserFileOption(WorkingDirectory, ps3WorkingDirOptions);

                            foreach (string workingDirStruct in workingDirStructs)
                            {
                                // Working-directory entries are appended in order, each followed
                                // by a CR, e.g. "?HomeDir=c:\p\r?FileServDir=c:\q".
                                ps3HttpUrl += @"?" + workingDirStruct + "\r";
                            }
                            ps3HttpUrl = ps3HttpUrl.Trim();
                        }
                        else
                        {
                            vcprojUserWriter.WriteAttributeString("WorkingDirectory", WorkingDirectory);
                        }
                    }

                    // write command args
                    if (CommandArgs != System.String.Empty)
                    {
                        if (configPlatform == "Xbox 360")
                        {
                            vcprojUserWriter.WriteAttributeString("CommandArguments", "");
                        }
                        else if (ConfigName.StartsWith("ps3-"))
                        {
                            string[] ps3CmdArgOptions = { "DbgCmdLine", "DbgElfArgs", "RunCmdLine", "RunElfArgs" };
                            ArrayList commandArgStructs = ParsePS3UserFileOption(CommandArgs, ps3CmdArgOptions);

                            foreach (string commandArgStruct in commandArgStructs)
                            {
                                // Argument entries are prepended one at a time, so they end up in
                                // reverse order ahead of the working-directory entries. Trim
                                // removes the outer CRs.
                                ps3HttpUrl = @"?" + commandArgStruct + "\r" + ps3HttpUrl;
                            }
                            ps3HttpUrl = ps3HttpUrl.Trim();
                        }
                        else
                        {
                            vcprojUserWriter.WriteAttributeString("CommandArguments", CommandArgs);
                        }
                    }

                    // write remote machine
                    if (RemoteMachine != System.String.Empty)
                    {
                        if (configPlatform == "Xbox 360")
                        {
                            vcprojUserWriter.WriteAttributeString("RemoteMachine", @"$(DefaultConsole)");
                        }
                        else
                        {
                            vcprojUserWriter.WriteAttributeString("RemoteMachine", RemoteMachine);
                        }
                    }

                    // write additional PS3 settings
                    if (ps3HttpUrl != string.Empty)
                    {
                        vcprojUserWriter.WriteAttributeString("HttpUrl", ps3HttpUrl);
                    }

                    vcprojUserWriter.WriteEndElement();

                    // The DebuggerTool element always gets all three values, even empty ones, for
                    // "Xbox 360".
                    if (configPlatform == "Xbox 360")
                    {
                        // For Xenon add another DebuggerTool tag with the proper commandline
                        vcprojUserWriter.WriteStartElement("DebuggerTool");

                        vcprojUserWriter.WriteAttributeString("Command", CommandProgram);

                        vcprojUserWriter.WriteAttributeString("CommandArguments", CommandArgs);

                        vcprojUserWriter.WriteAttributeString("RemoteMachine", RemoteMachine);

                        vcprojUserWriter.WriteEndElement();
                    }

                    vcprojUserWriter.WriteEndElement();
                    vcprojUserWriter.WriteEndElement();
                    vcprojUserWriter.WriteEndElement();
                    vcprojUserWriter.WriteEndDocument();

                    vcprojUserWriter.Close();
                }
            }
            catch (System.Exception ex)
            {
                throw new BuildException("Failed generating user file for '" + vcprojPath + "'!\n" + ex);
            }
            finally
            {
                if (vcprojUserWriter != null)
                    vcprojUserWriter.Close();
            }
        }
            #endregion

        /// <summary>
        /// True only when ConfigPlatform is rev and the vcproj.wii-makestyle property equals
        /// "true", ignoring case. It enables the MakeFileProj keyword, the revMakefile build task,
        /// file entries without Tool elements, and the rev globals.
        /// </summary>
        protected bool IsWiiMakeStyle()
        {
            bool isWiiMakeStyle = false;

            if (ConfigPlatform == "rev" && Project.Properties.Contains(@"vcproj.wii-makestyle")
                && string.Equals(@"true", Project.Properties[@"vcproj.wii-makestyle"], StringComparison.InvariantCultureIgnoreCase))
            {
                isWiiMakeStyle = true;
            }

            return isWiiMakeStyle;
        }

        protected override void ExecuteTask()
        {
            // Location of data\options.xml. It must be set before GetRulesAndAdd, because the
            // options document is loaded lazily from here.
            _myPackagePath = Project.Properties["package.nantToVSTools.dir"];

            // Assigned early so that error paths have a target. It is recomputed the same way with
            // a literal backslash later.
            _vcprojPath = Path.GetFullPath(ProjectRoot) + Path.DirectorySeparatorChar + OutputName + ".vcproj";
            NAnt.Core.Logging.Log.WriteLine("{0}Making '{1}.vcproj'", LogPrefix, OutputName);

            // The package must be listed in the package map and not be marked non-buildable in its
            // manifest.
            Release release = PackageMap.Instance.Releases.FindByNameAndVersion(Project.Properties["package.name"], Project.Properties["package.version"]);
            if (release == null)
            {
                CloseFileAndThrowError(null, string.Format("ERROR: Package '{0}-{1}' listed in masterconfig not found.  Maybe the version number is wrong in the masterconfig.xml?", Project.Properties["package.name"], Project.Properties["package.version"]));
            }
            if (release.Buildable == "false")
            {
                CloseFileAndThrowError(null, "Error generating VCPROJ: Package's buildable attribute is set to false in it's Manifest.xml.");
            }

            // Task attributes take precedence, and unset ones take the cc.*, link.* and lib.*
            // properties. Nested property elements are then prepended with a newline. With no
            // defines attribute, cc.defines "A" and a <defines> element "B", the result is "B\nA".
            if (_defines == null)
            {
                _defines = Project.Properties["cc.defines"];
            }
            if (_includedirs == null)
            {
                _includedirs = Project.Properties["cc.includedirs"];
            }
            if (_ccoptions == null)
            {
                _ccoptions = Project.Properties["cc.options"];
            }
            if (_linkoptions == null)
            {
                _linkoptions = Project.Properties["link.options"];
            }
            if (_liboptions == null)
            {
                _liboptions = Project.Properties["lib.options"];
            }
            if (_libraries == null)
            {
                _libraries = Project.Properties["link.libraries"];
            }
            if (_librarydirs == null)
            {
                _librarydirs = Project.Properties["link.librarydirs"];
            }

            if (_ccoptionsProp.Value != null)
            {
                _ccoptions = Project.ExpandProperties(_ccoptionsProp.Value) + "\n" + _ccoptions;
            }
            if (_includedirsProp.Value != null)
            {
                _includedirs = Project.ExpandProperties(_includedirsProp.Value) + "\n" + _includedirs;
            }
            if (_usingdirsProp.Value != null)
            {
                _usingdirs = Project.ExpandProperties(_usingdirsProp.Value) + "\n" + UsingDirs;
            }
            if (_definesProp.Value != null)
            {
                _defines = Project.ExpandProperties(_definesProp.Value) + "\n" + _defines;
            }

            // Library file names from the fileset come before the text list, each after a newline.
            if (_librariesFSet != null)
            {
                string libraries = string.Empty;
                foreach (FileItem fileItem in _librariesFSet.FileItems)
                {
                    libraries = libraries + "\n" + NantToVSTools.TrimBlanks(fileItem.FileName);
                }
                _libraries = libraries + "\n" + _libraries;
            }

            if (_objectsFSet != null)
            {
                string objects = string.Empty;
                foreach (FileItem fileItem in _objectsFSet.FileItems)
                {
                    objects = objects + "\n" + NantToVSTools.TrimBlanks(fileItem.FileName);
                }
                _objects = objects + "\n" + _objects;
            }

            string platformName = string.Empty;
            string compilerToolName = "VCCLCompilerTool";
            string linkerToolName = "VCLinkerTool";
            string makeToolName = "VCNMakeTool";

            // The platform name becomes the Configuration and Platform name. For xenon on versions
            // other than 7.1, the X360 compiler and linker tool names are also chosen.
            switch (ConfigPlatform)
            {
                case "pc":
                    platformName = "Win32";
                    break;
                case "pc64":
                    platformName = "x64";
                    break;
                case "xbox":
                    platformName = "Xbox";
                    break;
                case "xenon":
                    if (Version == "7.1")
                    {
                        platformName = "Xenon";
                        break;
                    }
                    platformName = "Xbox 360";
                    compilerToolName = "VCCLX360CompilerTool";
                    linkerToolName = "VCX360LinkerTool";
                    break;
                case "ps2":
                case "ps3":
                    platformName = "Win32";
                    break;
                case "rev":
                    platformName = "Win32";
                    break;
                default:
                    CloseFileAndThrowError(null, string.Format("Platform {0} is not a recognized platform.", ConfigPlatform));
                    break;
            }

            // The compiler family picks which options.xml groups apply. Family rules are loaded
            // before the platform-specific ones into the same list, so the family rules are tried
            // first for each switch.
            string compilerFamily = null;
            if (ConfigPlatform == "pc" || ConfigPlatform == "xbox" || ConfigPlatform == "xenon" || ConfigPlatform == "pc64")
            {
                compilerFamily = "vc";
            }
            else if (ConfigPlatform == "ps3")
            {
                compilerFamily = "gcc";
            }
            else if (ConfigPlatform == "gc" || ConfigPlatform == "ps2")
            {
                compilerFamily = "sn";
            }
            else if (ConfigPlatform == "rev")
            {
                compilerFamily = "mw";
            }
            else
            {
                CloseFileAndThrowError(null, string.Format("Platform {0} is not a recognized platform.", ConfigPlatform));
            }

            GetRulesAndAdd(_generalParseDirectives, "/rules/general/rule");
            GetRulesAndAdd(_ccParseDirectives, "/rules/compiler/" + compilerFamily + "/rule");
            GetRulesAndAdd(_ccParseDirectives, "/rules/compiler/" + ConfigPlatform + "/rule");
            GetRulesAndAdd(_linkParseDirectives, "/rules/linker/" + compilerFamily + "/rule");
            GetRulesAndAdd(_linkParseDirectives, "/rules/linker/" + ConfigPlatform + "/rule");
            GetRulesAndAdd(_libParseDirectives, "/rules/librarian/" + compilerFamily + "/rule");
            GetRulesAndAdd(_libParseDirectives, "/rules/librarian/" + ConfigPlatform + "/rule");
            GetRulesAndAdd(_ximgParseDirectives, "/rules/imagebuilder/" + compilerFamily + "/rule");
            GetRulesAndAdd(_ximgParseDirectives, "/rules/imagebuilder/" + ConfigPlatform + "/rule");
            GetRulesAndAdd(_midlParseDirectives, "/rules/midl/" + compilerFamily + "/rule");
            GetRulesAndAdd(_midlParseDirectives, "/rules/midl/" + ConfigPlatform + "/rule");

            // With no output binary given, the type's link or lib options must reference
            // %outputname%, because the name is then taken from OutputName. A type whose
            // build.tasks contain link but whose link.options lack the token aborts the build.
            if (_outputbinary == string.Empty)
            {
                OptionSet typeOptions = Project.NamedOptionSets[Type];
                if (typeOptions != null && typeOptions.Options["build.tasks"] != null)
                {
                    string typeBuildTasks = typeOptions.Options["build.tasks"];
                    if (typeBuildTasks.IndexOf("link") != -1)
                    {
                        if (typeOptions.Options["link.options"] != null && typeOptions.Options["link.options"].IndexOf("%outputname%") == -1)
                        {
                            throw new BuildException("outputbinary can't be empty when " + Type + " doesn't have %outputname% in link.options. Either set outputbinary in <nanttovcproj> or %outputname% in " + Type);
                        }
                    }
                    else if (typeBuildTasks.IndexOf("lib") != -1 && typeOptions.Options["lib.options"] != null && typeOptions.Options["lib.options"].IndexOf("%outputname%") == -1)
                    {
                        throw new BuildException("outputbinary can't be empty when " + Type + " doesn't have %outputname% in lib.options. Either set outputbinary in <nanttovcproj> or %outputname% in " + Type);
                    }
                }
                _outputbinary = OutputName;
            }

            _vcprojPath = Path.GetFullPath(ProjectRoot) + "\\" + OutputName + ".vcproj";
            Directory.CreateDirectory(Path.GetDirectoryName(_vcprojPath));

            // The XML is built in memory. StringWriterUTF8 makes the declaration say utf-8, and
            // the finished text can be compared with the file already on disk.
            StringWriterUTF8 stringWriter = new StringWriterUTF8();
            XmlTextWriter writer = new XmlTextWriter(stringWriter);
            writer.Formatting = System.Xml.Formatting.Indented;
            // Tabs for 7.1 and two spaces otherwise. Any change here alters the text and so
            // triggers a rewrite and deletion of .obj files.
            if (Version == "7.1")
            {
                writer.IndentChar = '\t';
                writer.Indentation = 1;
            }
            else
            {
                writer.IndentChar = ' ';
                writer.Indentation = 2;
            }

            // Path-to-excluded-flag table, case-insensitive. The add order matters: excluded files
            // come last so their true flag wins. asm sources are only added for 8.0 and 9.0.
            Hashtable allFiles = CollectionsUtil.CreateCaseInsensitiveHashtable();
            _bulkBuildFileHt = CollectionsUtil.CreateCaseInsensitiveHashtable();
            AddBulkBuildFilesToHashtable(_bulkBuildFileHt, _bulkbuildfiles);
            AddFileSetToHashtable(allFiles, _sources, false);
            if (Version == "8.0" || Version == "9.0")
            {
                AddFileSetToHashtable(allFiles, _asmsources, false);
            }
            AddFileSetToHashtable(allFiles, _resources, false);
            AddFileSetToHashtable(allFiles, _excludedfiles, true);

            Hashtable commonRoots = null;
            Hashtable commonRootsBuildable = null;
            // Bulk-build files are removed from the folder tree and from the common-root
            // calculation.
            Hashtable nonBulkFiles = CollectionsUtil.CreateCaseInsensitiveHashtable();
            foreach (DictionaryEntry fileEntry in allFiles)
            {
                if (!_bulkBuildFileHt.Contains(fileEntry.Key))
                {
                    nonBulkFiles.Add(fileEntry.Key, fileEntry.Value);
                }
            }
            // When there are no files at all, both root tables stay null. WriteFileList returns
            // early in that case, but the Perforce branch below reads commonRoots.
            if (allFiles.Count > 0)
            {
                commonRoots = NantToVSTools.CalculateCommonRoots(nonBulkFiles.Keys);
                commonRootsBuildable = CalculateCommonRootsBuildable(nonBulkFiles);
            }

            writer.WriteStartDocument();
            writer.WriteStartElement("VisualStudioProject");
            writer.WriteAttributeString("ProjectType", "Visual C++");
            if (Version == "7.1")
            {
                writer.WriteAttributeString("Version", "7.10");
            }
            else if (Version == "9.0")
            {
                writer.WriteAttributeString("Version", "9.00");
            }
            else
            {
                writer.WriteAttributeString("Version", "8.00");
            }
            writer.WriteAttributeString("Name", OutputName);
            writer.WriteAttributeString("ProjectGUID", NantToVSTools.MakeGUIDfromString(OutputName));

            if (IsUsingPerforce)
            {
                string packageDrive = NantToVSTools.GetDriveLetter(Project.Properties["package.dir"]);
                string packageRoot = (string)commonRoots[packageDrive];
                NantToVSTools.WritePerforceSettings(writer, ProjectRoot, packageRoot, _vcprojPath, "7.1");
            }

            // Utility types and make-style rev projects are marked MakeFileProj. Other projects
            // get the platform name followed by "Proj".
            if (Type == "Utility" || IsWiiMakeStyle())
            {
                writer.WriteAttributeString("Keyword", "MakeFileProj");
            }
            else
            {
                writer.WriteAttributeString("Keyword", platformName + "Proj");
            }

            // For 9.0, a DotNet master version starting with 2.0 or 3.0 maps to its own
            // TargetFrameworkVersion value. Any other version, or no DotNet entry, gets the third
            // value.
            if (Version == "9.0")
            {
                string dotNetVersion = PackageMap.Instance.GetMasterVersion("DotNet", Project);
                if (dotNetVersion != null)
                {
                    if (dotNetVersion.StartsWith("2.0"))
                    {
                        writer.WriteAttributeString("TargetFrameworkVersion", "131072");
                    }
                    else if (dotNetVersion.StartsWith("3.0"))
                    {
                        writer.WriteAttributeString("TargetFrameworkVersion", "196608");
                    }
                    else
                    {
                        writer.WriteAttributeString("TargetFrameworkVersion", "196613");
                    }
                }
                else
                {
                    writer.WriteAttributeString("TargetFrameworkVersion", "196613");
                }
            }

            writer.WriteStartElement("Platforms");
            writer.WriteStartElement("Platform");
            writer.WriteAttributeString("Name", platformName);
            writer.WriteEndElement();
            writer.WriteEndElement();

            writer.WriteStartElement("ToolFiles");
            foreach (FileItem toolFile in CustomBuildRules.FileItems)
            {
                string toolFileName = toolFile.FileName.Trim();
                if (toolFileName.Length > 0)
                {
                    writer.WriteStartElement("ToolFile");
                    writer.WriteAttributeString("RelativePath", toolFileName);
                    writer.WriteEndElement();
                }
            }
            writer.WriteEndElement();

            OptionSet buildOptions = Project.NamedOptionSets[Type];
            // Make-style mode forces build.tasks to revMakefile, creating an option set if the
            // type has none. That value replaces whatever tasks the type listed.
            if (IsWiiMakeStyle())
            {
                if (buildOptions == null)
                {
                    buildOptions = new OptionSet();
                }
                buildOptions.Options["build.tasks"] = "revMakefile";
                string buildSetName = buildOptions.Options["buildset.name"];
                if (buildSetName != null)
                {
                    if (buildSetName.ToLower().Contains("library"))
                    {
                        revType = "library";
                    }
                }
                else
                {
                    revType = "application";
                }
            }

            // Without a named option set, or for utility types, a minimal set is built from the
            // lowercased type name: program, library, dll or utility. Any other type aborts the
            // build.
            if (buildOptions == null || Type.ToLower() == "utility")
            {
                buildOptions = new OptionSet();
                string typeName = Type.ToLower();
                if (typeName == "program")
                {
                    buildOptions.Options["build.tasks"] = "asm cc link";
                }
                else if (typeName == "library")
                {
                    buildOptions.Options["build.tasks"] = "asm cc lib";
                }
                else if (typeName == "dll")
                {
                    buildOptions.Options["build.tasks"] = "cc link";
                }
                else if (typeName == "utility")
                {
                    buildOptions.Options["build.tasks"] = "utility";
                }
                else
                {
                    CloseFileAndThrowError(writer, string.Format("Cannot find named option set for type '{0}'.", Type));
                }
            }
            else
            {
                // Values in the type option set replace the task and property values. For defines
                // and cc options the property element text follows the set's value. For include
                // dirs it precedes it, and the earlier task-level value is dropped.
                if (buildOptions.Options["cc.defines"] != null)
                {
                    _defines = buildOptions.Options["cc.defines"];
                    if (_definesProp.Value != null)
                    {
                        _defines = _defines + "\n" + Project.ExpandProperties(_definesProp.Value);
                    }
                }
                if (buildOptions.Options["cc.includedirs"] != null)
                {
                    _includedirs = "";
                    if (_includedirsProp.Value != null)
                    {
                        _includedirs = _includedirs + "\n" + Project.ExpandProperties(_includedirsProp.Value);
                    }
                    _includedirs = _includedirs + "\n" + buildOptions.Options["cc.includedirs"];
                }
                if (buildOptions.Options["cc.options"] != null)
                {
                    _ccoptions = buildOptions.Options["cc.options"];
                    if (_ccoptionsProp.Value != null)
                    {
                        _ccoptions = _ccoptions + "\n" + Project.ExpandProperties(_ccoptionsProp.Value);
                    }
                }
                _ccoptions = CleanCCOptions(_ccoptions);
                if (buildOptions.Options["link.options"] != null)
                {
                    _linkoptions = buildOptions.Options["link.options"];
                }
                if (buildOptions.Options["lib.options"] != null)
                {
                    _liboptions = buildOptions.Options["lib.options"];
                }
                if (buildOptions.Options["link.libraries"] != null)
                {
                    _libraries = buildOptions.Options["link.libraries"];
                    // When the set supplies its own libraries, the libraries fileset is prepended
                    // again, because the earlier combined value has been replaced.
                    if (_librariesFSet != null)
                    {
                        string typeLibraries = string.Empty;
                        foreach (FileItem fileItem in _librariesFSet.FileItems)
                        {
                            typeLibraries = typeLibraries + "\n" + NantToVSTools.TrimBlanks(fileItem.FileName);
                        }
                        _libraries = typeLibraries + "\n" + _libraries;
                    }
                }
                if (buildOptions.Options["link.librarydirs"] != null)
                {
                    _librarydirs = buildOptions.Options["link.librarydirs"];
                }
                if (buildOptions.Options["midl.options"] != null)
                {
                    _midloptions = buildOptions.Options["midl.options"];
                }
            }

            // Defines containing UNICODE or _UNICODE as a whole whitespace-separated word, where
            // newlines count, set CharacterSet to 1. Otherwise it is 2. A semicolon-joined
            // "A;UNICODE" does not match.
            string characterSet = "2";
            if (!string.IsNullOrEmpty(Defines))
            {
                Match unicodeMatch = Regex.Match(Defines, @"(^|\s)_?UNICODE(\s|$)");
                if (unicodeMatch.Success)
                {
                    characterSet = "1";
                }
            }

            writer.WriteStartElement("Configurations");
            writer.WriteStartElement("Configuration");
            writer.WriteAttributeString("Name", ConfigName + "|" + platformName);
            writer.WriteAttributeString("OutputDirectory", CCOutputPath);
            writer.WriteAttributeString("IntermediateDirectory", CCIntermediatePath);
            writer.WriteAttributeString("CharacterSet", characterSet);

            // Every type must supply build.tasks, including the synthesized sets.
            if (buildOptions.Options["build.tasks"] == null)
            {
                throw new BuildException("ERROR: 'build.tasks' not defined for '" + OutputName + "' of type '" + Type + "'");
            }

            string[] buildTasks = NantToVSTools.TrimAndSplit(buildOptions.Options["build.tasks"]);
            bool hasCompile = false;
            bool hasLink = false;
            foreach (string task in buildTasks)
            {
                if (task == "cc")
                {
                    hasCompile = true;
                }
                if (task == "link")
                {
                    hasLink = true;
                }
            }

            // General configuration attributes come from the cc options, plus the link options
            // when linking, matched against the general rules with unknown switches ignored. For
            // 7.1 the attributes ManagedExtensions, ExceptionHandling and WholeProgramOptimization
            // are rewritten from "1" to "TRUE".
            if (hasCompile)
            {
                Hashtable generalOptions = new Hashtable();
                ProcessSwitches(writer, _generalParseDirectives, generalOptions, _ccoptions, "general", false);
                if (hasLink)
                {
                    ProcessSwitches(writer, _generalParseDirectives, generalOptions, _linkoptions, "general", false);
                }
                if (Version == "7.1" && (string)generalOptions["ManagedExtensions"] == "1")
                {
                    generalOptions["ManagedExtensions"] = "TRUE";
                }
                if (Version == "7.1" && (string)generalOptions["ExceptionHandling"] == "1")
                {
                    generalOptions["ExceptionHandling"] = "TRUE";
                }
                if (Version == "7.1" && (string)generalOptions["WholeProgramOptimization"] == "1")
                {
                    generalOptions["WholeProgramOptimization"] = "TRUE";
                }
                IDictionaryEnumerator generalAttributes = generalOptions.GetEnumerator();
                while (generalAttributes.MoveNext())
                {
                    string normalizedValue = NantToVSTools.NormalizeParametersWithPathStrings((string)generalAttributes.Key, (string)generalAttributes.Value, PARAMETERS_WITH_PATH);
                    writer.WriteAttributeString((string)generalAttributes.Key, normalizedValue);
                }
            }

            // At most one of link, lib, utility or revMakefile may appear, and a second one aborts
            // the build. link writes 2 when the link options contain a standalone -DLL or /DLL in
            // any case, otherwise 1. Other task names are skipped here.
            bool configurationTypeSet = false;
            foreach (string task in buildTasks)
            {
                string taskName = NantToVSTools.TrimBlanks(task);
                if (taskName.Length == 0)
                {
                    continue;
                }
                if (taskName == "link")
                {
                    Regex dllRegex = new Regex(@"((^\s*)|(\s+))[-/]DLL((\s+)|(\s*$))", RegexOptions.IgnoreCase);
                    if (dllRegex.IsMatch(_linkoptions))
                    {
                        writer.WriteAttributeString("ConfigurationType", "2");
                    }
                    else
                    {
                        writer.WriteAttributeString("ConfigurationType", "1");
                    }
                }
                else if (taskName == "lib")
                {
                    writer.WriteAttributeString("ConfigurationType", "4");
                }
                else if (taskName == "utility")
                {
                    // Utility type value 10 applies to 7.1 and to xenon. All other cases write 1.
                    if (Version == "7.1")
                    {
                        writer.WriteAttributeString("ConfigurationType", "10");
                    }
                    else if (ConfigPlatform.Equals("xenon"))
                    {
                        writer.WriteAttributeString("ConfigurationType", "10");
                    }
                    else
                    {
                        writer.WriteAttributeString("ConfigurationType", "1");
                    }
                }
                else if (taskName == "revMakefile")
                {
                    writer.WriteAttributeString("ConfigurationType", "0");
                }
                else
                {
                    continue;
                }

                if (configurationTypeSet)
                {
                    CloseFileAndThrowError(writer, string.Format("Task '{0}' conflicts with previous tasks.", taskName));
                }
                configurationTypeSet = true;
            }

            foreach (DictionaryEntry ruleEntry in CustomBuildRulesOptions.Options)
            {
                string ruleToolName = (string)ruleEntry.Key;
                string ruleOptionSetName = (string)ruleEntry.Value;
                OptionSet ruleOptions = Project.NamedOptionSets[ruleOptionSetName];
                if (ruleOptions != null)
                {
                    writer.WriteStartElement("Tool");
                    writer.WriteAttributeString("Name", ruleToolName);
                    foreach (DictionaryEntry ruleOption in ruleOptions.Options)
                    {
                        string ruleOptionName = (string)ruleOption.Key;
                        string ruleOptionValue = (string)ruleOption.Value;
                        writer.WriteAttributeString(ruleOptionName, ruleOptionValue);
                    }
                    writer.WriteEndElement();
                }
            }

            // The pre-build and project custom build tools are written even when empty, as
            // name-only elements.
            writer.WriteStartElement("Tool");
            writer.WriteAttributeString("Name", "VCPreBuildEventTool");
            if (_prebuildstep != null && _prebuildstep.Length > 0)
            {
                writer.WriteAttributeString("CommandLine", _prebuildstep);
            }
            writer.WriteEndElement();

            writer.WriteStartElement("Tool");
            writer.WriteAttributeString("Name", "VCCustomBuildTool");
            StringBuilder customDependencies = new StringBuilder();
            foreach (FileItem depFile in CustomBuildDependencies.FileItems)
            {
                customDependencies.AppendFormat("{0};", depFile.FileName);
            }
            // The command and outputs must both be non-empty. Otherwise no CommandLine,
            // dependencies or outputs are written.
            if (CustomBuildTool.Length > 0 && CustomBuildOutputs.Length > 0)
            {
                writer.WriteAttributeString("CommandLine", CustomBuildTool);
                writer.WriteAttributeString("AdditionalDependencies", customDependencies.ToString());
                writer.WriteAttributeString("Outputs", CustomBuildOutputs);
            }
            writer.WriteEndElement();

            if (Version == "8.0" || Version == "9.0")
            {
                writer.WriteStartElement("Tool");
                writer.WriteAttributeString("Name", "MASM");
                writer.WriteEndElement();

                writer.WriteStartElement("Tool");
                writer.WriteAttributeString("Name", "VCXMLDataGeneratorTool");
                writer.WriteEndElement();

                writer.WriteStartElement("Tool");
                writer.WriteAttributeString("Name", "VCWebServiceProxyGeneratorTool");
                writer.WriteEndElement();

                writer.WriteStartElement("Tool");
                writer.WriteAttributeString("Name", "VCMIDLTool");
                Hashtable midlOptions = new Hashtable();
                // MIDL switches are parsed leniently, with unknown ones ignored. A null option
                // string produces no attributes.
                ProcessSwitches(writer, _midlParseDirectives, midlOptions, _midloptions, "MIDL", false);
                IDictionaryEnumerator midlAttributes = midlOptions.GetEnumerator();
                while (midlAttributes.MoveNext())
                {
                    string normalizedValue = NantToVSTools.NormalizeParametersWithPathStrings((string)midlAttributes.Key, (string)midlAttributes.Value, PARAMETERS_WITH_PATH);
                    writer.WriteAttributeString((string)midlAttributes.Key, normalizedValue);
                }
                writer.WriteEndElement();
            }

            string linkOutputFileName = "";
            string linkIncremental = "";
            string generateManifest = "";
            // One Tool element per task: the setter fills explicit and default attributes,
            // switches are parsed with that tool's rules (unknown ones ignored), defaults fill the
            // gaps, and all values are written. asm writes nothing, while utility and revMakefile
            // write fixed elements and skip parsing.
            foreach (string task in buildTasks)
            {
                string taskName = NantToVSTools.TrimBlanks(task);
                if (taskName.Length == 0)
                {
                    continue;
                }

                ArrayList parseDirectives = new ArrayList();
                Hashtable nameToXMLValue = new Hashtable();
                Hashtable nameToDefaultXMLValue = new Hashtable();
                string options = null;

                switch (taskName)
                {
                    case "asm":
                        continue;
                    case "cc":
                        parseDirectives = _ccParseDirectives;
                        SetCCToolInfo(nameToXMLValue, nameToDefaultXMLValue, null, null, null);
                        options = _ccoptions;
                        writer.WriteStartElement("Tool");
                        writer.WriteAttributeString("Name", compilerToolName);
                        break;
                    case "link":
                        parseDirectives = _linkParseDirectives;
                        SetLinkToolInfo(nameToXMLValue, nameToDefaultXMLValue, OutputDir);
                        options = _linkoptions;
                        writer.WriteStartElement("Tool");
                        writer.WriteAttributeString("Name", linkerToolName);
                        if (linkerToolName == "VCLinkerTool" || linkerToolName == "VCX360LinkerTool")
                        {
                            // The trimmed, lowercased value is compared, so " ON " also enables
                            // the setting.
                            if (UseLibraryDependencyInputs.Trim().ToLower() == "on" || UseLibraryDependencyInputs.Trim().ToLower() == "true")
                            {
                                writer.WriteAttributeString("UseLibraryDependencyInputs", "true");
                            }
                            if (KeyFile.Trim() != string.Empty)
                            {
                                writer.WriteAttributeString("KeyFile", KeyFile);
                            }
                        }
                        break;
                    case "lib":
                        parseDirectives = _libParseDirectives;
                        SetLibToolInfo(nameToXMLValue, nameToDefaultXMLValue, OutputDir);
                        options = _liboptions;
                        writer.WriteStartElement("Tool");
                        writer.WriteAttributeString("Name", "VCLibrarianTool");
                        break;
                    case "utility":
                        // This fixed linker element is skipped for 7.1 and xenon utility projects.
                        if (Version != "7.1" && !ConfigPlatform.Equals("xenon"))
                        {
                            writer.WriteStartElement("Tool");
                            writer.WriteAttributeString("Name", linkerToolName);
                            writer.WriteAttributeString("IgnoreLibraryLibrary", "true");
                            writer.WriteAttributeString("LinkLibraryDependencies", "false");
                            writer.WriteEndElement();
                        }
                        continue;
                    case "revMakefile":
                        writer.WriteStartElement("Tool");
                        writer.WriteAttributeString("Name", makeToolName);
                        writer.WriteAttributeString("BuildCommandLine", "\"$(CW_NET_INTEGRATION)\\CwclTool.exe\" -build \"$(SolutionPath)\" \"$(ProjectPath)\" $(ConfigurationName) $(PlatformName) GCN");
                        writer.WriteAttributeString("ReBuildCommandLine", "\"$(CW_NET_INTEGRATION)\\CwclTool.exe\" -rebuild \"$(SolutionPath)\" \"$(ProjectPath)\" $(ConfigurationName) $(PlatformName) GCN");
                        writer.WriteAttributeString("CleanCommandLine", "\"$(CW_NET_INTEGRATION)\\CwclTool.exe\" -clean \"$(SolutionPath)\" \"$(ProjectPath)\" $(ConfigurationName) $(PlatformName) GCN");
                        writer.WriteEndElement();
                        continue;
                    default:
                        CloseFileAndThrowError(writer, string.Format("Unknown task name '{0}'.", taskName));
                        break;
                }

                ProcessSwitches(writer, parseDirectives, nameToXMLValue, options, taskName, false);

                // Defaults are merged last, so any value from the setter or the switches keeps
                // priority over them.
                IDictionaryEnumerator xmlAttributes = nameToDefaultXMLValue.GetEnumerator();
                while (xmlAttributes.MoveNext())
                {
                    if (!nameToXMLValue.Contains(xmlAttributes.Key))
                    {
                        nameToXMLValue.Add(xmlAttributes.Key, xmlAttributes.Value);
                    }
                }

                xmlAttributes = nameToXMLValue.GetEnumerator();
                while (xmlAttributes.MoveNext())
                {
                    string normalizedValue = NantToVSTools.NormalizeParametersWithPathStrings((string)xmlAttributes.Key, (string)xmlAttributes.Value, PARAMETERS_WITH_PATH);
                    writer.WriteAttributeString((string)xmlAttributes.Key, normalizedValue);

                    if (Version == "8.0" || Version == "9.0")
                    {
                        if (taskName == "link" && (string)xmlAttributes.Key == "OutputFile")
                        {
                            // The last path component of OutputFile is recorded, so
                            // "$(OutDir)\game.exe" gives "game.exe". ManifestFile is added only if
                            // OutputFile was already enumerated when GenerateManifest is reached,
                            // which depends on Hashtable enumeration order.
                            Match outputMatch = Regex.Match((string)xmlAttributes.Value, @"[\\/]([^\\/]*)$");
                            linkOutputFileName = outputMatch.Groups[1].ToString();
                        }
                        if (taskName == "link" && linkOutputFileName != "" && (string)xmlAttributes.Key == "GenerateManifest" && ((string)xmlAttributes.Value).ToUpper() == "TRUE")
                        {
                            generateManifest = "TRUE";
                            writer.WriteAttributeString("ManifestFile", ConfigName + "\\" + linkOutputFileName + ".intermediate.manifest");
                        }
                        if (taskName == "link" && (string)xmlAttributes.Key == "LinkIncremental")
                        {
                            linkIncremental = (string)xmlAttributes.Value;
                        }
                    }
                }

                writer.WriteEndElement();
            }

            // If no task set a configuration type, an empty linker Tool element is still written.
            if (!configurationTypeSet)
            {
                writer.WriteStartElement("Tool");
                writer.WriteAttributeString("Name", linkerToolName);
                writer.WriteEndElement();
            }

            // Any task list without link counts as a library, which suppresses the xbox and xenon
            // tools.
            bool isLibrary = !hasLink;
            if (ConfigPlatform == "xbox")
            {
                WriteXboxTools(writer, isLibrary);
            }
            if (ConfigPlatform == "xenon")
            {
                WriteXenonTools(writer, isLibrary);
            }
            if (ConfigPlatform == "pc")
            {
                WritePcTools(writer);
            }

            if (Version == "8.0" || Version == "9.0")
            {
                // The manifest tool is written only when LinkIncremental was "2" and
                // GenerateManifest was TRUE in the linker pass.
                if (linkIncremental == "2" && generateManifest.ToUpper() == "TRUE")
                {
                    WriteManifestTool(writer, ConfigName, linkOutputFileName);
                }

                writer.WriteStartElement("Tool");
                writer.WriteAttributeString("Name", "VCManagedResourceCompilerTool");
                writer.WriteEndElement();

                writer.WriteStartElement("Tool");
                writer.WriteAttributeString("Name", "VCResourceCompilerTool");
                writer.WriteEndElement();
            }

            writer.WriteStartElement("Tool");
            writer.WriteAttributeString("Name", "VCPreLinkEventTool");
            if (PreLinkStep != null && PreLinkStep.Length > 0)
            {
                writer.WriteAttributeString("CommandLine", PreLinkStep);
            }
            writer.WriteEndElement();

            if (Version == "8.0" || Version == "9.0")
            {
                writer.WriteStartElement("Tool");
                writer.WriteAttributeString("Name", "VCALinkTool");
                writer.WriteEndElement();

                writer.WriteStartElement("Tool");
                writer.WriteAttributeString("Name", "VCXDCMakeTool");
                writer.WriteEndElement();

                writer.WriteStartElement("Tool");
                writer.WriteAttributeString("Name", "VCBscMakeTool");
                writer.WriteEndElement();

                writer.WriteStartElement("Tool");
                writer.WriteAttributeString("Name", "VCFxCopTool");
                writer.WriteEndElement();
            }

            writer.WriteStartElement("Tool");
            writer.WriteAttributeString("Name", "VCPostBuildEventTool");
            if (_postbuildstep != null && _postbuildstep.Length > 0)
            {
                writer.WriteAttributeString("CommandLine", _postbuildstep);
            }
            writer.WriteEndElement();

            // Closes Configuration and Configurations before references, files and globals.
            writer.WriteEndElement();
            writer.WriteEndElement();

            WriteReferences(writer);
            // Files use VCCLCompilerTool as their per-file tool name, independent of the
            // compilerToolName chosen for the configuration.
            WriteFileList(writer, nonBulkFiles, commonRoots, commonRootsBuildable, ConfigName, platformName, "VCCLCompilerTool", allFiles);

            writer.WriteStartElement("Globals");
            WriteToolGlobals(writer);
            // Rev globals also write the .crf and linking.rsp side files, so they run whenever a
            // make-style project is generated, even if the .vcproj text is unchanged.
            if (IsWiiMakeStyle())
            {
                WriteRevGlobals(writer);
            }
            writer.WriteFullEndElement();

            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Close();

            // The disk file is compared as text. The reader is closed before any rewrite so the
            // file can be opened for writing.
            string vcprojContent = stringWriter.ToString();
            bool isChanged = true;
            if (File.Exists(_vcprojPath))
            {
                StreamReader reader = new StreamReader(_vcprojPath);
                string existingContent = reader.ReadToEnd();
                isChanged = existingContent != vcprojContent;
                reader.Close();
            }

            if (isChanged)
            {
                // When the content changed, every .obj in the top-level intermediate directory,
                // not its subfolders, is deleted. Each delete gets up to four attempts, one second
                // apart after a failure, before the build gives up.
                if (Directory.Exists(CCIntermediatePath))
                {
                    string[] objFiles = Directory.GetFiles(CCIntermediatePath, "*.obj");
                    foreach (string objFile in objFiles)
                    {
                        int retry = 1;
                        do
                        {
                            try
                            {
                                if (File.Exists(objFile))
                                {
                                    File.Delete(objFile);
                                }
                            }
                            catch (Exception)
                            {
                                Thread.Sleep(1000);
                                NAnt.Core.Logging.Log.WriteLine("${0} failed ... retry #{1}", LogPrefix, retry);
                            }
                            retry++;
                        } while (File.Exists(objFile) && retry < 5);

                        if (File.Exists(objFile))
                        {
                            throw new BuildException("ERROR: Cannot delete '" + objFile + "'.  Giving up.");
                        }
                    }
                }

                // Opening the project for writing uses the same four-attempt scheme, and only
                // IOException is retried. Encoding.UTF8 writes a byte-order mark, which
                // StreamReader strips on the next comparison.
                int attempt = 1;
                StreamWriter vcprojWriter = null;
                do
                {
                    try
                    {
                        vcprojWriter = new StreamWriter(_vcprojPath, false, Encoding.UTF8);
                    }
                    catch (IOException)
                    {
                        Thread.Sleep(1000);
                        NAnt.Core.Logging.Log.WriteLine("{0} failed ... retry #{1}", LogPrefix, attempt);
                    }
                    attempt++;
                } while (vcprojWriter == null && attempt < 5);

                if (vcprojWriter == null)
                {
                    throw new BuildException("ERROR: Cannot create '" + _vcprojPath + "'.  Giving up.");
                }
                vcprojWriter.Write(vcprojContent);
                vcprojWriter.Close();
            }

            // The user file is written for every version except 7.1, even when the project text
            // was unchanged.
            if (Version != "7.1")
            {
                WriteUserFile(_vcprojPath);
            }
        }

        #region fields
        /// <summary>
        /// Rule lists filled by GetRulesAndAdd. They are instance fields, so every task instance
        /// starts with empty lists.
        /// </summary>
        private ArrayList _generalParseDirectives = new ArrayList();
        private ArrayList _ccParseDirectives = new ArrayList();
        private ArrayList _linkParseDirectives = new ArrayList();
        private ArrayList _libParseDirectives = new ArrayList();
        private ArrayList _ximgParseDirectives = new ArrayList();
        private ArrayList _midlParseDirectives = new ArrayList();

        /// <summary>
        /// Empty by default. ExecuteTask treats empty as "derive from OutputName".
        /// </summary>
        private string _outputbinary = string.Empty;
		private string _workingdir	= string.Empty;
        private string _remotemachine = string.Empty;
        private string _commandprogram = string.Empty;
        private string _commandargs = string.Empty;

        /// <summary>
        /// Text flag, not a bool. Only "on" or "true" enable the linker setting.
        /// </summary>
        private string _uselibrarydependencyinputs = "false";
        private string _keyfile = string.Empty;

        private FileSet _excludedfiles = new FileSet();
        private FileSet _sources = new FileSet();
        private FileSet _bulkbuildfiles = new FileSet();
        private FileSet _asmsources = new FileSet();
        private FileSet _librariesFSet = new FileSet();
        private FileSet _objectsFSet = new FileSet();
        private FileSet _references = new FileSet();
        private FileSet _copylocalreferences = new FileSet();
        private FileSet _com_references = new FileSet();
        private FileSet _resources = new FileSet();

        private OptionSet _projectreferences = new OptionSet();
        private OptionSet _copylocalprojectreferences = new OptionSet();

        /// <summary>
        /// Both tables are case-insensitive and keyed by the backslash path. They are filled by
        /// AddFileSetToHashtable and read by WriteFileElement.
        /// </summary>
        private Hashtable _fileoptionsets = CollectionsUtil.CreateCaseInsensitiveHashtable();
        private Hashtable _filecustom_rules = CollectionsUtil.CreateCaseInsensitiveHashtable();

		// Compiler property accessors
        private PropertyElement _ccoptionsProp = new PropertyElement();
        private PropertyElement _includedirsProp = new PropertyElement();
        private PropertyElement _usingdirsProp = new PropertyElement();
        private PropertyElement _definesProp = new PropertyElement();
        // Custom Build Tool Attributes
        private string _custombuildtool = "";
        private FileSet _custombuilddependencies = new FileSet();
        private string _custombuildoutputs = "";
        private FileSet _custombuildrules = new FileSet();
        private OptionSet _customBuildRulesOptions = new OptionSet();
        #endregion
        /// <summary>
        /// Reports UTF-8 so XmlTextWriter writes encoding="utf-8" in the declaration. The content
        /// itself stays a .NET string until the file is written.
        /// </summary>
        private class StringWriterUTF8 : StringWriter
        {
            public override System.Text.Encoding Encoding
            {
                get
                {
                    return System.Text.Encoding.UTF8;
                }
            }
        }

        /// <summary>
        /// Values for LoadTypeLibEx. Only RegKind_None is passed in this class.
        /// </summary>
        private enum RegKind : int
        {
            RegKind_Default = 0,
            RegKind_Register = 1,
            RegKind_None = 2
        }

        // All special strings that should be removed from the command line
        private static string[] stringsToDump = 
        {
            @"-o ""%objectfile%""",
            @"-c ""%sourcefile%"""
        };

        private static char[] PathSeparator = @"\".ToCharArray();
    }

}
