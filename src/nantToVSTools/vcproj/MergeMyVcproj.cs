using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.IO;
using System.Security.Principal;
using System.Collections;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Threading;

using NAnt.Core;
using NAnt.Core.Logging;
using NAnt.Core.Attributes;

using DRASANEX.PackageSystem.PackageCore;

namespace DRASANEX.nantToVSTools
{
	/// <summary>
	/// This is a new and improved mergemyvcproj that correctly merges child sln/project files.
	/// It is meant to replace the old mergemyvcproj.
	/// </summary>
	[TaskName("mergemyvcproj")]
	public class MergeMyVcproj : Task
	{
		private FileSet _inputs = new FileSet();
		private Hashtable _fileCompilerToolNodes = new Hashtable();
        private Hashtable _configToIntDirMapping = new Hashtable();

		[TaskAttribute("output", Required = false)]
		public string Output
		{
			get
			{
                // In a tool-config build, "-tools" goes before the extension. For example,
                // "C:\b\foo.vcproj" becomes "C:\b\foo-tools.vcproj".
                if (this._output != null)
                {
                    if (NantToVSTools.IsToolConfigBuild(Project.Properties["package.configs"]))
                    {
                        string extension = Path.GetExtension(_output);
                        string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(_output);
                        string directoryName = Path.GetDirectoryName(_output);
                        return Path.Combine(directoryName, fileNameWithoutExtension + "-tools" + extension);
                    }
                    return this._output;
                }
                else
                {
                    if (NantToVSTools.IsToolConfigBuild(Project.Properties["package.configs"]))
                        return Project.Properties["package.builddir"] + Path.DirectorySeparatorChar + _name + "-tools.vcproj";
                    else
                        return Project.Properties["package.builddir"] + Path.DirectorySeparatorChar + _name + ".vcproj";
                }
			}
			set
			{
				// Stored as a full path, so a relative value is resolved against the current
				// directory when it is set.
				this._output = Path.GetFullPath(value);
			}
		}

		[FileSet("inputs", Required = true)]
		public FileSet Inputs
		{
			get
			{
				return _inputs;
			}
			set
			{
				_inputs = value;
			}
		}

		private string _output;
		private string _name;

		[TaskAttribute("name", Required = false)]
		public string OutputName
		{
			get
			{
                if (this._name != null)
                {
                    if (NantToVSTools.IsToolConfigBuild(Project.Properties["package.configs"]))
                    {
                        string extension = Path.GetExtension(_name);
                        string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(_name);
                        return fileNameWithoutExtension + "-tools" + extension;
                    }
                    else
                    {
                        return _name;
                    }
                }
                else
                {
                    // Reads the stored output path, so no "-tools" suffix is added in this branch.
                    return Path.GetFileNameWithoutExtension(this._output);
                }
			}
			set
			{
                _name = value;
			}
		}

		public string GetConfigPlatform(string config)
		{
			string cfgPlatform = "";
			if (config.StartsWith("pc-")) 
				cfgPlatform = "pc";
			else if(config.StartsWith("pc64-"))
				cfgPlatform = "pc64";
			else if(config.StartsWith("xenon-"))
				cfgPlatform = "xenon";
			else if(config.StartsWith("xbox-")) 
				cfgPlatform = "xbox";
			else if(config.StartsWith("ps3-"))
				cfgPlatform = "ps3";
			else if(config.StartsWith("ps2-")) 
				cfgPlatform = "ps2";
			else if(config.StartsWith("rev") || config.StartsWith("wii")) 
				cfgPlatform = "rev";

			string cfgMappedPlatform;
			// "pc64-" cannot match "pc-", so the prefix order above does not matter. A config
			// matching no prefix maps to "unknown", which callers skip.
			switch(cfgPlatform)
			{
				case "pc":
					cfgMappedPlatform = "Win32";
					break;
				case "xbox":
					cfgMappedPlatform = "Xbox";
					break;
				case "xenon":
                    // The xenon platform name depends on the Visual Studio version: "7.1" gets one
                    // spelling, any other version the other.
                    string version = NantToVSTools.GetVisualStudioVersion(Project);
                    if (version == "7.1")
                        cfgMappedPlatform = "Xenon";
                    else
                        cfgMappedPlatform = "Xbox 360";
					break;
				case "pc64":
					cfgMappedPlatform = "x64";
					break;
				case "ps2":
				case "rev":
				case "ps3":
					cfgMappedPlatform = "Win32";
					break;
				default:
					cfgMappedPlatform = "unknown";
					break;
			}

			return cfgMappedPlatform;
		}

        /// <summary>
        /// Verify that the project files to merge all have the name
        /// </summary>
        /// <returns>The projects common base name</returns>
        protected string ValidateProjectsCommonName()
        {
            bool bCommonName = true;
            if (Inputs.FileItems.Count > 0)
            {
                string firstName = Path.GetFileName(((FileItem)Inputs.FileItems[0]).FileName);
                for (int i = 1; i < Inputs.FileItems.Count; i++)
                {
                    string curName = Path.GetFileName(((FileItem)Inputs.FileItems[i]).FileName);
                    // File names, with extension, are compared case-insensitively. The returned
                    // name has the extension removed.
                    if (string.Compare(firstName, curName, true) != 0)
                    {
                        bCommonName = false;
                        break;
                    }
                }

                // All project files share the base name
                if (bCommonName)
                    return Path.GetFileNameWithoutExtension(firstName);
                
                // Throw exception, we don't which project name to use
                else
                    throw new BuildException("The projects to merge don't share the same base name");
            }
            else
            {
                // No project files specified, most likely an error
                throw new BuildException("No projects to merge");
            }
        }

		/// <summary>
		/// Calculates the longest common path in an array of filepaths
		/// </summary>
		/// <param name="folderPaths">An array of filepaths</param>
		/// <returns>The longest common path as a string</returns>
		protected string CalculateCommonBaseFolder(ICollection folderPaths)
		{
			// Start by calculating the root of the first file on its own as this provides the base
			// that we can test against, thereafter we simply reduce that base if the others don't
			// match it.
			string commonRoot = null;
			foreach (string curRoot in folderPaths)
			{
				if (null == commonRoot)
				{
					commonRoot = curRoot;
					continue;
				}

				// Shrinks commonRoot to its parent until it is a prefix of curRoot ending at a
				// separator. "C:\foo" is therefore not taken as a prefix of "C:\foobar". For
				// example, "C:\a\b\x" and "C:\a\c" give "C:\a".
				while (string.Empty != commonRoot && ((curRoot != commonRoot) && (string.Compare(curRoot, 1, commonRoot, 1, commonRoot.Length -1, true) != 0 || (curRoot.Length > commonRoot.Length && curRoot[commonRoot.Length] != Path.DirectorySeparatorChar))))
				{
					commonRoot = Path.GetDirectoryName(commonRoot);
				}
			}

			// Also thrown for an empty collection. A single path is returned as is.
			if (null == commonRoot || commonRoot == string.Empty)
			{
				throw new BuildException("Unable to work out common scc folder prefix. (Files on different drives??)");
			}

			return commonRoot;
		}

		/// <summary>
		/// Merges existing user files into a single file for the resulting projects.
        /// This function returns user profile specific file.
		/// </summary>
        protected void MergeUserFiles(string finalVcprojFilePath)
        {
            XmlDocument userMergeXML = null;
            try
            {
                string finalUserFilePath = finalVcprojFilePath + ".user";
                // Create user specific file name
                WindowsIdentity currentIden = WindowsIdentity.GetCurrent();
                if (currentIden != null)
                {
                    string userName = currentIden.Name;
                    userName = userName.Replace(@"\", ".");
                    userName = userName.Replace("/", ".");
                    finalUserFilePath = finalVcprojFilePath + "." + userName + ".user";
                }

                foreach (FileItem file in Inputs.FileItems)
                {
                    if (File.Exists(file.FullPath + ".user"))
                    {
                        // The first .user file found is kept whole. Later ones only contribute
                        // their Configuration nodes.
                        if (userMergeXML == null)
                        {
                            userMergeXML = new XmlDocument();
                            userMergeXML.Load(file.FileName + ".user");
                        }
                        else
                        {
                            XmlDocument sourceDoc = new XmlDocument();
                            sourceDoc.Load(file.FileName + ".user");
                            XmlNodeList configNodes = sourceDoc.SelectNodes("/VisualStudioUserFile/Configurations/Configuration");

                            for (int i = 0; i < configNodes.Count; ++i)
                            {
                                XmlNode configNode = configNodes[i].Clone();
                                userMergeXML.DocumentElement.SelectSingleNode("/VisualStudioUserFile/Configurations").AppendChild(userMergeXML.ImportNode(configNode, true));
                            }
                        }
                    }
                }
                // Nothing is written when no input had a .user file.
                if (userMergeXML != null)
                {
                    // Save user specific file
                    userMergeXML.Save(finalUserFilePath);
                }
            }
            catch (Exception e)
            {
                // Any failure, including XML load errors, is rethrown as a BuildException.
                throw new BuildException("Failed generating user file for '" + Output + "'!\n" + e.ToString());
            }
        }

		/// <summary>
		/// Reads the array of input filenames specified with the task. Detailed information is
		/// collected from all input files, and then a final .vcproj is written.
		/// Old input files are not deleted after merging.
		/// </summary>
		protected override void ExecuteTask()
		{
			// Validate input
            if (_name == null && _output == null)
            {
                // Both output and name are not specified, we should get name from the project file names.
                _name = ValidateProjectsCommonName();
            }
            else if (_name != null && _output != null)
            {
                throw new BuildException("You must specify only one of 'output=<filePath>', 'name=<project name>', or none");
            }

			string startStr = "{0}Merging '{1}.vcproj'";
			Log.WriteLine(startStr, LogPrefix, OutputName);

			// Ensure output folder exists
			System.IO.Directory.CreateDirectory(Path.GetDirectoryName(Output));

			// The first file will be the main body of the .sln, it also defines the 'SccLocalPath'
			// which we'll modify for other input files. Lastly we also use its VisualStudioProject
			// nodes as a base, in 7.10 we don't need to do this , but if a project in VC8/9 contains only
			// a single configuration then merging projects into it results in the VS6 schema, and so it
			// blows up
			ArrayList inputFilePaths = new ArrayList();
			ArrayList xmldocs = new ArrayList();

			// Open and store each input document
			foreach (FileItem curDoc in Inputs.FileItems)
			{
				XmlDocument doc = new XmlDocument();

				try
				{
					doc.Load(curDoc.FileName);
				}
				catch (XmlException ex)
				{
					// The writer is null here, so this only throws a BuildException with the
					// message. I/O errors other than file-not-found propagate unchanged.
					CloseFileAndThrowError(null, string.Format("Error trying to open " + curDoc.FileName + ": {0}", ex.Message));
				}
				catch (FileNotFoundException ex)
				{
					CloseFileAndThrowError(null, string.Format("Error trying to open " + curDoc.FileName + ": {0}", ex.Message));
				}

				xmldocs.Add(doc);
				inputFilePaths.Add(curDoc.FileName);
			}

			// Reached when output or name was given; otherwise ValidateProjectsCommonName has
			// already thrown on empty inputs.
			if (inputFilePaths.Count == 0) 
				CloseFileAndThrowError(null, "The merge inputs are empty.");

			// The first input's root attributes form the base. Any attribute another input gives a
			// different value is dropped. If inputs disagree on Version, it is removed, and the
			// project is treated as 7.1 below.
			Hashtable mergedAttributes = GetAttributes(((XmlDocument)xmldocs[0]).DocumentElement);
			for (int i = 1; i < xmldocs.Count; i++)
				GetMergedAttributes(((XmlDocument)xmldocs[i]).DocumentElement, mergedAttributes);

			// Check if all project files do contain scc paths
			bool bContainsScc = true;
			for (int i = 0; i < xmldocs.Count; i++)
				if (((XmlDocument)xmldocs[i]).DocumentElement.Attributes["SccLocalPath"] == null)
				{
					bContainsScc = false;
					break;
				}

			string VCVersion = "7.1";
			if (mergedAttributes.ContainsKey("Version") && ((string)mergedAttributes["Version"]) == "8.00")
				VCVersion = "8.0";
			if (mergedAttributes.ContainsKey("Version") && ((string)mergedAttributes["Version"]) == "9.00")
				VCVersion = "9.0";

			XmlTextWriter writer = null;
			int iterations = 1;

			// Up to four attempts one second apart, for IOException only. Any other exception from
			// the constructor propagates at once.
			do //--> Merging projects works
			{
				//failsafe
				try
				{
					writer = new XmlTextWriter(Output, Encoding.UTF8);
				}
				catch (System.IO.IOException)
				{
					Thread.Sleep(1000);
					Log.WriteLine("{0} failed ... retry #{1}", LogPrefix, iterations);
				}
			}
			while (writer == null && ++iterations < 5);

			// Reached only after the last attempt failed.
			if (writer == null)
			{
				throw new BuildException("ERROR: Cannot create '" + Output + "'.  Giving up.");
			}

			try
			{
			writer.Formatting = Formatting.Indented;

			if (VCVersion == "7.1")
			{
				writer.IndentChar = '\t';
				writer.Indentation = 1;
			}
			else
			{
				writer.IndentChar = ' ';
				writer.Indentation = 2;
			}

			writer.WriteStartDocument();

			// Write the main document
			writer.WriteStartElement("VisualStudioProject");
			{
				// If we have valid scc paths in the project files, and if there are more than one project file
				// we need to calculate the common root path, which is used to create the relative paths
				// to the files in the projects. Thid enables us to gather source files in the project
				// that not exist in the 'root project' directory.
				if (bContainsScc)
				{
					string[] sccPaths = new string[xmldocs.Count];

					for (int i = 0; i < xmldocs.Count; i++)
					{
						sccPaths[i] = Path.Combine(Path.GetDirectoryName((string)inputFilePaths[i]), ((XmlDocument)xmldocs[i]).DocumentElement.Attributes["SccLocalPath"].InnerText);
						sccPaths[i] = Path.GetFullPath(sccPaths[i]);
					}

					string commonBaseFolder = CalculateCommonBaseFolder(sccPaths);
					string relativePath = NantToVSTools.GetRelativeFileName(commonBaseFolder, Path.GetDirectoryName(Output));

					mergedAttributes["SccLocalPath"] = relativePath.TrimEnd('\\');
				}

                // Ensure that we don't keep the name of the child project but instead use the new project name
                mergedAttributes["Name"] = OutputName;
                // The Name and GUID come from the output name, never from an input, so children's
                // identities do not leak into the merged project.
                mergedAttributes["ProjectGUID"] = NantToVSTools.MakeGUIDfromString(mergedAttributes["Name"].ToString());
                // Only one instance of the visual studio project node is written to the vcproj file,
                // because each of the merge inputs is essentially the same project and shares the
                // aforementioned one line nonsensical element.
                foreach (string xmlAttributeName in mergedAttributes.Keys)
                    writer.WriteAttributeString( xmlAttributeName, (string) mergedAttributes[xmlAttributeName] );

                // For each input project, go through the platforms available and
                // add to a collection starting with the existing platform list.
                // For each configuration merge the list of available platforms.
				Hashtable detailedPlatforms = new Hashtable();
				for (int i = 0; i < xmldocs.Count; i++)
					GetMergedPlatforms(((XmlDocument)xmldocs[i]).DocumentElement, detailedPlatforms);

				WriteMergedPlatforms(writer, detailedPlatforms);

				// Only 8.0 and 9.0 projects get ToolFiles. The masm.rules default is always listed
				// so the MASM tool forced on .asm files can be found.
				if (VCVersion == "8.0" || VCVersion == "9.0")
				{
					writer.WriteStartElement("ToolFiles");

					writer.WriteStartElement("DefaultToolFile");
					writer.WriteAttributeString("FileName", "masm.rules");
					writer.WriteEndElement();

					Hashtable detailedToolFiles = new Hashtable();
					for (int i = 0; i < xmldocs.Count; i++)
						GetMergedToolFiles(((XmlDocument)xmldocs[i]).DocumentElement, detailedToolFiles);

					WriteMergedToolFiles(writer, detailedToolFiles);

					writer.WriteEndElement();	// Close ToolFiles
				}

				// Go through each child .sln/.vcproj and merge their <Configuration> nodes
				{
					// detailedConfigs is actually useless here, as one cannot merge 2 <Configuration> nodes,
					// however, it's here now so that if in the future we need it, the code
					// is already written.
					ArrayList detailedConfigLists = new ArrayList();
					ArrayList detailedConfigPrefixes = new ArrayList();

					Hashtable detailedConfigs = new Hashtable();
					writer.WriteStartElement("Configurations");
					{
						// One ArrayList per input is appended to detailedConfigLists in input
						// order. GetMergedFiles and WriteFileElement index bitsets by that order.
						for (int i = 0; i < xmldocs.Count; i++)
							WriteMergedConfig(writer, ((XmlDocument)xmldocs[i]).DocumentElement, detailedConfigLists, detailedConfigPrefixes, detailedConfigs);
					}

					// Write out 'empty' Configurations for configs that we don't have in our master list
					// and write out 'empty' Configurations for known (in the Platforms element) but
					// not used platforms.
					ArrayList neededPlatforms = new ArrayList();

					// Platforms are gathered from package.configs. Configs GetConfigPlatform
					// cannot map give "unknown", which WriteEmptyConfigs skips.
					foreach (string cfg in NantToVSTools.TrimAndSplit(Project.Properties["package.configs"]))
					{
						string platform = GetConfigPlatform(cfg);
						if (!neededPlatforms.Contains(platform))
							neededPlatforms.Add(platform);
					}

					// A config no input produced gets a placeholder for every needed platform. A
					// produced one gets placeholders only for the platforms other than its own.
					foreach (string configuration in NantToVSTools.TrimAndSplit(Project.Properties["package.configs"]))
					{
                        if (!detailedConfigPrefixes.Contains(configuration))
						{
							foreach (string platform in neededPlatforms.ToArray())
							{
								WriteEmptyConfigs(writer, configuration, platform);
							}
						}
                        else
						{
							foreach (string platform in neededPlatforms.ToArray())
							{
								if ((GetConfigPlatform(configuration) != platform))
								{
									WriteEmptyConfigs(writer, configuration, platform);
								}
							}
						}
					}

					writer.WriteEndElement(); // close Configurations

					// For each reference in the merged configuration lists the non-matching
					// references in other configurations and insert them. Putting files in
					// references where they don't exist....
					Hashtable detailedReferences = new Hashtable();
					Hashtable detailedAXReferences = new Hashtable();

					// use the fullpath of the merged vcproj for getting the correct relative path
					for (int i = 0; i < xmldocs.Count; i++)
						GetMergedReferences(((XmlDocument)xmldocs[i]).DocumentElement, detailedReferences, detailedAXReferences, Path.GetFullPath(Path.GetDirectoryName((string)inputFilePaths[i])));

					WriteMergedReferences(writer, detailedReferences, detailedAXReferences, Path.GetDirectoryName(Output));

					// For each file in all projects we add configuration blocks to the
					// proper file entry based on the detailed config file list
					Hashtable detailedFiles = new Hashtable();

					Hashtable detailedFilenamePaths = new Hashtable();
                    // to store the paths to bulkbuild files to ignore
                    Hashtable detailedBulkbuildFilePaths = new Hashtable();
					// use the fullpath of the merged vcproj for getting the correct relative path
					for (int i = 0; i < xmldocs.Count; i++)
						GetMergedFiles(((XmlDocument)xmldocs[i]).DocumentElement, detailedFiles, detailedFilenamePaths, detailedBulkbuildFilePaths, detailedConfigLists, Path.GetFullPath(Path.GetDirectoryName((string)inputFilePaths[i])), i);

					WriteFileList(writer, detailedFiles, detailedFilenamePaths, detailedBulkbuildFilePaths, detailedConfigLists, Path.GetDirectoryName(Output), VCVersion);

					Hashtable detailedGlobals = new Hashtable();
					for (int i = 0; i < xmldocs.Count; i++)
						WriteMergedGlobals(writer, ((XmlDocument)xmldocs[i]).DocumentElement, detailedGlobals);
					if (detailedGlobals.Count > 0)
						writer.WriteEndElement();

					// Close the main project element
					writer.WriteEndElement();
				}
			}
			}
			catch
			{
				writer.Close();
				File.Delete(Output);
				throw;
			}

			writer.Close();

			// User files are merged only for 8.0 and 9.0 projects, after the project file is
			// closed.
			if (VCVersion != "7.1")
			{
                MergeUserFiles(Output);
			}
		}

        /// <summary>
        /// Writes empty configuration node for specified configuration
        /// </summary>
        protected void WriteEmptyConfigs(XmlTextWriter writer, string config, string platform)
        {
            if (platform != "unknown")
            {
                // A makefile-type config whose build, rebuild and clean commands only echo a
                // message. Every config/platform pair listed in package.configs then exists in the
                // project.
                string configPlatform = config + "|" + platform;

                writer.WriteStartElement("Configuration");
                writer.WriteAttributeString("Name", configPlatform);
                writer.WriteAttributeString("ConfigurationType", "0");

                writer.WriteStartElement("Tool");
                writer.WriteAttributeString("Name", "VCNMakeTool");
                writer.WriteAttributeString("BuildCommandLine", "echo \"This combination of platform and configuration is invalid.\"");
                writer.WriteAttributeString("ReBuildCommandLine", "echo \"This combination of platform and configuration is invalid.\"");
                writer.WriteAttributeString("CleanCommandLine", "echo \"This combination of platform and configuration is invalid.\"");
                writer.WriteEndElement();

                writer.WriteEndElement();
            }
        }

        protected void MakeAttribRelativePaths(XmlNode node, string attribName, char separator, bool toQuote)
        {
            XmlAttribute toolAttrib = node.Attributes[attribName];

            if (toolAttrib != null)
            {
                // Get attrib value
                string attribValue = toolAttrib.InnerText.Trim();

                if (attribValue != string.Empty)
                {
                    // Update outputs attribute with relative paths
                    toolAttrib.InnerText = NantToVSTools.GetRelativeFilePaths(attribValue, Path.GetDirectoryName(Output), separator, toQuote);
                }
            }
        }

        protected void MakeRelativePaths(XmlNode xmlNode)
        {
            // Select all "Tool" nodes in configurations
            XmlNodeList toolNodes = xmlNode.SelectNodes("./Configurations/Configuration/Tool");

            for (int i = 0; i < toolNodes.Count; ++i)
            {
                // Check tool name
                string toolName = toolNodes[i].Attributes["Name"].InnerText;

                if (toolName == "VCLinkerTool")
                {
                    // check
                    // AdditionalLibraryDirectories
                    // AdditionalDependencies
                    // OutputFile

                    MakeAttribRelativePaths(toolNodes[i], "AdditionalLibraryDirectories", ';', true);
                    MakeAttribRelativePaths(toolNodes[i], "AdditionalDependencies", ' ', true);
                    MakeAttribRelativePaths(toolNodes[i], "OutputFile", ';', false);
                }
            }
        }

		protected void WriteMergedGlobals(XmlTextWriter writer, XmlNode xmlNode, Hashtable detailedGlobals)
		{
            MakeRelativePaths(xmlNode);

            XmlNodeList globalNodes = xmlNode.SelectNodes("./Globals/Global");
            if (globalNodes.Count > 0)
			{
				if (detailedGlobals.Count == 0)
				{
					writer.WriteStartElement("Globals");
				}

                for (int globalNum = 0; globalNum < globalNodes.Count; globalNum++)
				{
                    string globalName = globalNodes[globalNum].Attributes["Name"].InnerText;
					// The first Global of each name is written and later ones are ignored.
					if (detailedGlobals.Contains(globalName) == false)
					{
						detailedGlobals.Add(globalName, "");
                        globalNodes[globalNum].WriteTo(writer);
					}
				}
			}
		}

        protected void WriteMergedConfig(XmlTextWriter writer, XmlNode xmlNode, ArrayList configList, ArrayList configPrefixes, Hashtable detailedConfigs)
        {
            // Rewrites the linker paths in the input's own document before WriteTo. The copied
            // Configuration nodes then hold paths relative to the merged output folder.
            MakeRelativePaths(xmlNode);
            ArrayList newConfigs = new ArrayList();
            XmlNodeList configNodes = xmlNode.SelectNodes("./Configurations/Configuration");
            for (int configNum = 0; configNum < configNodes.Count; configNum++)
            {
                string configName = configNodes[configNum].Attributes["Name"].InnerText;

                string intDir = "";
                if (configNodes[configNum].Attributes["IntermediateDirectory"] != null)
                    intDir = configNodes[configNum].Attributes["IntermediateDirectory"].InnerText;

                // For the tools build, these will not be unique as we are collapsing
                // several different configs into one .vcproj file...we need reduce
                // this down...
                if (detailedConfigs.Contains(configName) == false)
                {
                    newConfigs.Add(configName);
                    detailedConfigs.Add(configName, "");
                    _configToIntDirMapping.Add(configName, intDir);
                    configNodes[configNum].WriteTo(writer);

                    // store configurations prefix, not suffix
                    configPrefixes.Add(configName.Substring(0, configName.IndexOf('|')));
                                
                }
                else
                {
                    Log.WriteLine("{0}!!! Configuration '{1}' already exists !!!", LogPrefix, configName);
                }
            }
            configList.Add(newConfigs);
        }
		// Should do single file configuration overrides.
		// Puts a new Attribute in the file tag.
		/// <summary>
		/// Detailed gathering of all 'File' nodes in the current .sln/.vcproj
		/// </summary>
		protected void GetMergedFiles(XmlNode xmlNode, Hashtable filePathsToConfigs, Hashtable filePathsToObjpaths, Hashtable bulkbuildFilePaths, ArrayList configsList, string curProjRoot, int curConfigIndex)
		{
			// All configs that must exist for all files
			int folderLeadConfigs = 0;
			int totalConfigs = 0;

			// Compile config bitsets for SCC and Lead folders
			for (int i = 0; i < configsList.Count; ++i)
			{
				// Count total files in both arrays
				if (i < curConfigIndex)
					folderLeadConfigs += ((ArrayList)configsList[i]).Count;

				totalConfigs += ((ArrayList)configsList[i]).Count;
			}

			// New file configuration bit mask
			BitArray newFileBitset = new BitArray(totalConfigs, false);

			for (int i = 0; i < ((ArrayList)configsList[curConfigIndex]).Count; ++i)
			{
				newFileBitset.Set(i + folderLeadConfigs, true);
			}
            
            // retrieve bulkbuild files and store them
            XmlNodeList bulkbuildFileNodes = xmlNode.SelectNodes(".//Files//Filter[@Name='BulkBuild']//File");

            for (int fileNum = 0; fileNum < bulkbuildFileNodes.Count; fileNum++)
            {
                string relFileName = bulkbuildFileNodes[fileNum].Attributes["RelativePath"].InnerText;
                // Keys are normalized absolute paths with backslashes, so the same file reached
                // through different relative paths or separators merges into one entry. The
                // Hashtable is case-sensitive, so paths differing only in letter case stay
                // separate.
                string absFileName = Normalize(Path.Combine(curProjRoot, relFileName));
                absFileName = Path.GetFullPath(absFileName).Replace('/', '\\');
                bulkbuildFilePaths[absFileName] = true;
            }

			XmlNodeList fileNodes = xmlNode.SelectNodes(".//File");

			// For all files, merge the configuration bitset so all files will
			// contain all configs. Note that custom build rules in the original child configurations
			// are setting the excluded from build, but are setting all configurations....
			for (int fileNum = 0; fileNum < fileNodes.Count; fileNum++)
			{
				string relFileName = fileNodes[fileNum].Attributes["RelativePath"].InnerText;
				string absFileName = Normalize(Path.Combine(curProjRoot, relFileName));
				absFileName = Path.GetFullPath(absFileName).Replace('/', '\\');
                string resxFileName = Path.GetDirectoryName(absFileName) + "\\" + Path.GetFileNameWithoutExtension(absFileName) + ".resX";

                // ignore resx files in a source file group, because they never end up in the VCPROJ files
                if (Path.GetExtension(absFileName).ToLower() != ".resx")
                {
                    BitArray mergedFileConfigurations;

                    // If this filename already exists merge in the filesBitSet, otherwise
                    // clone the filesBitSet to start from the node clump so we can continue to
                    // merge.
                    if (filePathsToConfigs.Contains(absFileName))
                    {
                        // BitArray.Or changes the stored bitset in place and returns it. A file
                        // listed by several inputs therefore ends up with the union of their
                        // configs.
                        mergedFileConfigurations = ((BitArray)filePathsToConfigs[absFileName]).Or(newFileBitset);
                    }
                    else
                    {
                        mergedFileConfigurations = new BitArray(newFileBitset);
                    }

                    XmlNodeList fileConfigurations = fileNodes[fileNum].SelectNodes(".//FileConfiguration");

                    for (int configNum = 0; configNum < fileConfigurations.Count; configNum++)
                    {
                        XmlAttribute excludedAttrib = fileConfigurations[configNum].Attributes["ExcludedFromBuild"];

                        // The value is compared case-insensitively against "True", so "TRUE" and
                        // "true" both count. The bit is cleared only if the config is among this
                        // input's new configs. An exclusion on a config name already taken by an
                        // earlier input is ignored.
                        if (excludedAttrib != null && 0 == string.Compare(excludedAttrib.InnerText, true.ToString(), true))
                        {
                            // find this configuration in the 'detailed' list of configurations for the current project
                            // 'curProjRoot'
                            int bitsetIndex;

                            for (bitsetIndex = 0; bitsetIndex < ((ArrayList)configsList[curConfigIndex]).Count; bitsetIndex++)
                            {
                                if ((string)(((ArrayList)configsList[curConfigIndex])[bitsetIndex]) == fileConfigurations[configNum].Attributes["Name"].InnerText)
                                {
                                    break;
                                }
                            }

                            if (bitsetIndex < ((ArrayList)configsList[curConfigIndex]).Count)
                                mergedFileConfigurations.Set(bitsetIndex + folderLeadConfigs, false);
                        }
                        else
                        {
                            // Record the objpaths for use later. This is somewhat messy, we could have several
                            // configurations each with different values for the output file path. We'll record
                            // them as processed, but only the first config for a project is serialized to the 
                            // corresponding .vcproj file.
                            string file_compiler_tool_id = "ObjectFile";

                            // Files with a sibling .resX and an extension not starting with ".c"
                            // (for example a .h form header) carry their output in
                            // ResourceFileName instead of ObjectFile.
                            if (File.Exists(resxFileName) && !Path.GetExtension(absFileName).ToLower().StartsWith(".c"))
                                file_compiler_tool_id = "ResourceFileName";

                            XmlNode toolNode = fileConfigurations[configNum].SelectSingleNode("./Tool");
                            if (toolNode != null)   // only interested in file-specific overrides
                            {
                                XmlAttribute fileObjpathAttrib = toolNode.Attributes[file_compiler_tool_id];
                                XmlAttribute fileCmdlineAttrib = toolNode.Attributes["CommandLine"];

                                if ((fileObjpathAttrib != null) || (fileCmdlineAttrib != null))
                                {
                                    string cfgProjKeyName = fileConfigurations[configNum].Attributes["Name"].InnerText;

                                    cfgProjKeyName = cfgProjKeyName + ":" + absFileName;

                                    if (fileObjpathAttrib != null)
                                    {
                                        string objfilepath = fileObjpathAttrib.InnerText;

                                        // Keyed as "<config name>:<absolute file path>". A later
                                        // input with the same config and file replaces the earlier
                                        // entry in both tables.
                                        filePathsToObjpaths[cfgProjKeyName] = objfilepath;
                                    }
                                    // The Tool node is stored whenever it has an object/resource
                                    // path or a CommandLine. filePathsToObjpaths only gets an
                                    // entry when the path attribute exists, so an objpath entry
                                    // always has a matching Tool entry.
                                    _fileCompilerToolNodes[cfgProjKeyName] = fileConfigurations[configNum].SelectSingleNode("./Tool");
                                }
                            }
                        }
                    }

                    filePathsToConfigs[absFileName] = mergedFileConfigurations;
                }
			}
		}

		protected int GetCommonStartChars(string str1, string str2)
		{
			int result = 0;

			// For example, "abcx" and "abdy" give 2. The comparison is case-sensitive.
			for (; result < str1.Length && result < str2.Length && str1[result] == str2[result]; ++result)
			{}

			return result;
		}

		protected void WriteFileElement(XmlTextWriter writer, string filePath, Hashtable filePathsToConfigs, Hashtable filePathsToObjpaths, ArrayList configList, string projroot)
		{
			string relativeFileName = NantToVSTools.GetRelativeFileName(filePath, projroot);
			writer.WriteStartElement("File");
			writer.WriteAttributeString("RelativePath", relativeFileName);

			string ext = Path.GetExtension(filePath).ToLower();

			// if *.resX file exists, check if c# file
			string resxFileName = Path.GetDirectoryName(filePath) + @"\" + Path.GetFileNameWithoutExtension(filePath) + ".resX";
			string relativeResourceFileName = Path.GetDirectoryName(relativeFileName) + @"\" + Path.GetFileNameWithoutExtension(relativeFileName) + ".resX";
			bool isManagedWithSubItems = false;

			if (File.Exists(resxFileName))
			{
				// Managed code files - must be .h
				if (ext == ".h" || ext == ".hpp" || ext == ".hxx")
				{
					isManagedWithSubItems = true;
					writer.WriteAttributeString("FileType", "3");

					// open a subitem node
					writer.WriteStartElement("File");
					writer.WriteAttributeString("RelativePath", relativeResourceFileName);
				}
			}

			BitArray mergedFileConfigurations = (BitArray)filePathsToConfigs[filePath];

			// Each bit stands for one config in the concatenated configList. For example, with
			// lists of sizes 2 and 3, bit 3 maps to list 1, index 1.
			for (int fileConfigNum = 0; fileConfigNum < mergedFileConfigurations.Length; ++fileConfigNum)
			{
				// if this is a C++ or C# file then write out the file configuration's,
				// up to now only .cpp had file confs
				bool fileNotInConfiguration = (mergedFileConfigurations[fileConfigNum] == false);

				// Compilable extensions, managed headers and configs the file is excluded from get
				// a FileConfiguration in every config. Other files fall to the else branch and
				// only get one where a stored Tool override exists.
				if (ext == ".cpp" || ext == ".c" || ext == ".cxx" || ext == ".cs"
					|| ext == ".asm" || ext == ".ld" || ext == ".s" || fileNotInConfiguration || isManagedWithSubItems)
				{
					string currentConfig = "";

					writer.WriteStartElement("FileConfiguration");

					// Get the config name out of the configList
					int configOffset = 0;

					for (int i = 0; i < configList.Count; ++i)
					{
						if (fileConfigNum < (configOffset + ((ArrayList)configList[i]).Count))
						{
							currentConfig = ((ArrayList)configList[i])[fileConfigNum - configOffset].ToString();
							writer.WriteAttributeString("Name", currentConfig);
							break;
						}
						else
						{
							configOffset += ((ArrayList)configList[i]).Count;
						}
					}

					if (fileNotInConfiguration)
					{
						writer.WriteAttributeString("ExcludedFromBuild", "TRUE");
					}

					bool bIsCustomTool = false;
					string tmpFilePropKey = currentConfig + ":" + filePath;
                    XmlNode custTool = (XmlNode)_fileCompilerToolNodes[tmpFilePropKey];
					// Configs starting with "rev" or "wii" get no Tool element when the
					// wii-makestyle property is "true". Their FileConfiguration still carries Name
					// and ExcludedFromBuild.
					if(!IsWiiMakeStyle(currentConfig))
					{
						writer.WriteStartElement("Tool");

                        if (custTool != null)
                        {
                            for (int i = 0; i < custTool.Attributes.Count; i++)
                            {
                                string name = custTool.Attributes[i].LocalName;
                                string value = custTool.Attributes[i].InnerText;

                                if ((!string.IsNullOrEmpty(name)) &&
                                    (name.Trim().Equals("Name", System.StringComparison.InvariantCultureIgnoreCase)) &&
                                    (!string.IsNullOrEmpty(value)) &&
                                    (value.Trim().Equals("VCCustomBuildTool", System.StringComparison.InvariantCultureIgnoreCase)))
                                {
                                    bIsCustomTool = true;
                                    break;
                                }
                            }

                            // A stored custom build tool is copied verbatim, with all its
                            // attributes. No compiler tool name is forced for that config.
                            if (bIsCustomTool)
                            {
                                for (int i = 0; i < custTool.Attributes.Count; i++)
                                {
                                    string name = custTool.Attributes[i].LocalName;
                                    string value = custTool.Attributes[i].InnerText;
                                    writer.WriteAttributeString(name, value);
                                }
                            }
                        }
                    }
					
                    if (bIsCustomTool == false)
					{
						if (!IsWiiMakeStyle(currentConfig))
						{
							// Later checks win: ".asm" gives MASM over a managed resource header,
							// which wins over the platform-specific compiler, which wins over the
							// default. The MASM choice pairs with the masm.rules default tool file
							// written for 8.0 and 9.0.
							string forcedToolType = "VCCLCompilerTool";

							// Matches the platform part after '|' that GetConfigPlatform produces
							// for "xenon" configs on versions other than 7.1.
							if (currentConfig.EndsWith("Xbox 360"))
								forcedToolType = "VCCLX360CompilerTool";

							if (isManagedWithSubItems == true)
								forcedToolType = "VCManagedResourceCompilerTool";
					
							if (ext == ".asm")
								forcedToolType = "MASM";

							writer.WriteAttributeString("Name", forcedToolType);
						}

						// Get the base attributes of the tool we override first (from the first
						// .sln/.vcproj file that has file entries, rather than always from the detailed version...
						if (fileNotInConfiguration == false)
						{
							// Overwrite the default output with one from a custom rule....
							string objPathTemp = (string)filePathsToObjpaths[tmpFilePropKey];

							if (objPathTemp != null)
							{
								// The stored object path is relative to the input's project
								// folder. It is rebased onto the merged output's folder before
								// being written.
								string relativeObjFile = NantToVSTools.GetRelativeFileName(objPathTemp, Path.GetDirectoryName(Output));
								string fullObjFileDir = Path.Combine(Path.GetDirectoryName(Output), relativeObjFile);

                                string finalObjFile = Path.Combine(fullObjFileDir, Path.GetFileNameWithoutExtension(filePath) + ".obj");
                                if (isManagedWithSubItems == true)
                                {
                                    // for compiling resources
                                    finalObjFile = Path.Combine(fullObjFileDir, OutputName + "." + Path.GetFileNameWithoutExtension(filePath) + ".resources");
                                }
                                // 255 characters is used as the path length limit. When the
                                // rebased object path is longer, the ObjectFile attribute is left
                                // out, so the compiler default under the config's
                                // IntermediateDirectory applies. That default path is itself
                                // checked against the same limit.
                                if (finalObjFile.Length > 255)
                                {
                                    string configIntDirVal = (string)_configToIntDirMapping[currentConfig];
                                    if (configIntDirVal == null)
                                        continue; 

                                    string defaultObjFile = Path.Combine(configIntDirVal, Path.GetFileNameWithoutExtension(filePath) + ".obj");

                                    if (defaultObjFile.Length > 255)
                                    {
                                        throw new BuildException("Error: the length of the default obj file '" + defaultObjFile + "' has exceeded OS path length limit (255 characters)'!");
                                    }

                                    // Don't write out the modified objfilepath because it is way too long
                                    if (isManagedWithSubItems == false)
                                    {
                                        custTool = (XmlNode)_fileCompilerToolNodes[tmpFilePropKey];
                                        for (int i = 0; i < custTool.Attributes.Count; i++)
                                        {
                                            string name = custTool.Attributes[i].LocalName;
                                            string value = custTool.Attributes[i].InnerText;
                                            if (name != "Name" && name != "ObjectFile")
                                            {
                                                writer.WriteAttributeString(name, value);
                                            }
                                        }
                                    }
                                }
                                else if (isManagedWithSubItems == true)
                                {
                                    // for compiling resources
                                    writer.WriteAttributeString("ResourceFileName", relativeObjFile);
                                }
                                else
                                {
                                    // Non-null here because an objpath entry is only recorded
                                    // together with its Tool node. Name and ObjectFile are skipped
                                    // because both are written separately.
                                    custTool = (XmlNode)_fileCompilerToolNodes[tmpFilePropKey];
                                    for (int i = 0; i < custTool.Attributes.Count; i++)
                                    {
                                        string name = custTool.Attributes[i].LocalName;
                                        string value = custTool.Attributes[i].InnerText;
                                        if (name != "Name" && name != "ObjectFile")
                                        {
                                            writer.WriteAttributeString(name, value);
                                        }
                                    }
                                    writer.WriteAttributeString("ObjectFile", relativeObjFile);
                                }
                            }
						}
					}

					if (!IsWiiMakeStyle(currentConfig))
					{
						writer.WriteEndElement();
					}

					writer.WriteEndElement(); // close FileConfiguration
				}
				else
				{
					// otherwise write what we gathered in the parse, there is something special
					// that can't be overridden in this file configuration...
					string currentConfig = "";

					int configOffset = 0;

					for (int i = 0; i < configList.Count; ++i)
					{
						if (fileConfigNum < (configOffset + ((ArrayList)configList[i]).Count))
						{
							currentConfig = ((ArrayList)configList[i])[fileConfigNum - configOffset].ToString();
							break;
						}
						else
						{
							configOffset += ((ArrayList)configList[i]).Count;
						}
					}

					string tmpFilePropKey = currentConfig + ":" + filePath;
					// Included configs of non-compilable files only get a FileConfiguration when a
					// Tool override was recorded for them, and it is copied verbatim.
					XmlNode custTool = (XmlNode)_fileCompilerToolNodes[tmpFilePropKey];

					if (custTool != null)
					{
						writer.WriteStartElement("FileConfiguration");
						writer.WriteAttributeString("Name", currentConfig);

						writer.WriteStartElement("Tool");
						for (int i = 0; i < custTool.Attributes.Count; i++)
						{
							string name = custTool.Attributes[i].LocalName;
							string value = custTool.Attributes[i].InnerText;
							writer.WriteAttributeString(name, value);
						}
						writer.WriteEndElement();

						writer.WriteEndElement(); // close FileConfiguration
					}
				}
			}

			// A managed header holds a nested File element for its .resX, so that inner element
			// closes first.
			if (isManagedWithSubItems == true)
				writer.WriteFullEndElement();

			writer.WriteFullEndElement(); // close File
		}
		/// <summary>
		/// Writes out the files that were collected from each project. OK to call without having collected any files
		/// </summary>
		/// <param name="writer">The XmlTextWriter for the final .vcproj file</param>
		/// <param name="filePathsToConfigs">The file patsh to their various configuration bitsets</param>
		/// <param name="filePathsToObjpaths">The file paths to their object configuration output path</param>
		/// <param name="bulkbuildFilePaths">The file paths list that have been marked for bulk build</param>
		/// <param name="configList">An arraylist of adequately sized bitset objects representing the configuration for each file </param>
		/// <param name="projroot">Root path of all the child vcproj/sln files</param>
		/// <param name="version">Version of the .vcproj file being processed, so we can optimize for the special case</param>
	    protected void WriteFileList(XmlTextWriter writer, Hashtable filePathsToConfigs, Hashtable filePathsToObjpaths, Hashtable bulkbuildFilePaths, ArrayList configList, string projroot, string version)
		{
			// An empty Files element is still written, so the project keeps its structure.
			if (filePathsToConfigs.Count == 0)
			{
				writer.WriteStartElement("Files");
				writer.WriteEndElement();
				return;
			}

			writer.WriteStartElement("Files");

            // Handle bulk build files
            ArrayList nobulkbuildFilePaths = null;

            // Bulk build files are written once, under a single "BulkBuild" filter. They are left
            // out of the folder tree built below.
            if (bulkbuildFilePaths.Count > 0)
            {
                nobulkbuildFilePaths = new ArrayList();
                // make list of non-bulkbuild files first
                foreach (string curName in filePathsToConfigs.Keys)
                {
                    if (bulkbuildFilePaths.Contains(curName) == false)
                        nobulkbuildFilePaths.Add(curName);
                }
                // now write out the bulkbuild filter
                writer.WriteStartElement("Filter");
                writer.WriteAttributeString("Name", "BulkBuild");
                writer.WriteAttributeString("Filter", string.Empty);
                foreach (string curName in bulkbuildFilePaths.Keys)
                {
                    WriteFileElement(writer, curName, filePathsToConfigs, filePathsToObjpaths, configList, projroot);
                }
                writer.WriteEndElement();
            }
            else
            {
                nobulkbuildFilePaths = new ArrayList(filePathsToConfigs.Keys);
            }
            // Reduce the number of used availableProjects to a minimum so that if only 2 projects
            // are used then the appropriate configurations are shown, not more than that.

            // sort the filenames before adding the filters
            nobulkbuildFilePaths.Sort(new FilenameSorter());

            Hashtable commonSourceRoots = NantToVSTools.CalculateCommonRoots(nobulkbuildFilePaths);

            // Generate the rooted item names
            Hashtable itemNames = CollectionsUtil.CreateCaseInsensitiveHashtable();
			
            // and any names which map to multiple directories (to uniquify them)
            Hashtable commonNames = CollectionsUtil.CreateCaseInsensitiveHashtable();

			// First compare files and see if their names are uniqu, and build up the names as we go (costly)
			foreach (string driveLetter in commonSourceRoots.Keys)
			{
				string commonRootPath = (string)commonSourceRoots[driveLetter];

				Hashtable curSourceFolder = CollectionsUtil.CreateCaseInsensitiveHashtable();

				foreach (string singlePath in nobulkbuildFilePaths)
				{
					if (NantToVSTools.GetDriveLetter(singlePath).Equals(driveLetter))
					{
						string normalizedFilePath = singlePath.Substring(0, singlePath.LastIndexOf('\\') + 1);

						string uniqueFolderName = string.Empty;

						// For example, root "C:\src\" and folder "C:\src\a\b\" give
						// uniqueFolderName "a". A file directly in the root gives an empty name
						// and adds nothing.
						if (string.Compare(normalizedFilePath, 0, commonRootPath, 0, normalizedFilePath.Length, true) != 0)
						{
							int nextSeparator = normalizedFilePath.IndexOf('\\', commonRootPath.Length);
							if (nextSeparator >= 0)
								uniqueFolderName = normalizedFilePath.Substring(commonRootPath.Length, nextSeparator - commonRootPath.Length);
							else
								uniqueFolderName = normalizedFilePath.Substring(commonRootPath.Length);
						}

						if (!string.IsNullOrEmpty(uniqueFolderName))
						{
							// We don't know the distance to the new 'root' folder yet...
							curSourceFolder[uniqueFolderName] = driveLetter;

							if (commonNames.ContainsKey(uniqueFolderName))
								itemNames[uniqueFolderName] = driveLetter;
						}
					}
				}

				// Record the current project names, so they and sub-directories can be uniquified
				foreach (string uniqueName in curSourceFolder.Keys)
				{
					commonNames[uniqueName] = driveLetter;
				}
			}

			// Second output the project nodes with new collected names
			foreach (string driveLetter in commonSourceRoots.Keys)
			{
				string commonRootPath = (string)commonSourceRoots[driveLetter];

				// Iterate through all the files to make the filters
				Stack filterStack = new Stack();

				foreach (string singlePath in nobulkbuildFilePaths)
				{
					if (NantToVSTools.GetDriveLetter(singlePath).Equals(driveLetter))
					{
						string normalizedFilePath = singlePath.Substring(0, singlePath.LastIndexOf('\\') + 1);

						// Remove all filters until we're at the correct point in the folder tree...
						// We know one of our substrings will not match...
						while (0 != string.Compare(normalizedFilePath, 0, commonRootPath, 0, commonRootPath.Length, true))
						{
							writer.WriteEndElement();

							commonRootPath = (string)filterStack.Pop();
						}

						// Create new filters (if filters match we skip this)
						while (0 != string.Compare(normalizedFilePath, 0, commonRootPath, 0, normalizedFilePath.Length, true))
						{
							int nextSeparator = normalizedFilePath.IndexOf('\\', commonRootPath.Length);

							string uniqueFolderName;

							if (nextSeparator >= 0)
								uniqueFolderName = normalizedFilePath.Substring(commonRootPath.Length, nextSeparator - commonRootPath.Length);
							else
								uniqueFolderName = normalizedFilePath.Substring(commonRootPath.Length);

                            string finalFilterName = uniqueFolderName;

							// Only use the 'driveLetter:\' syntax if we have multiple output folders
                            if (filterStack.Count == 0 && itemNames.ContainsKey(uniqueFolderName))
							{
								finalFilterName = driveLetter + ":\\" + uniqueFolderName;
							}

							filterStack.Push(commonRootPath);

							writer.WriteStartElement("Filter");
							writer.WriteAttributeString("Name", finalFilterName);
							writer.WriteAttributeString("Filter", string.Empty);

							commonRootPath = commonRootPath + uniqueFolderName + "\\";
						}

						// Include the file, now that we're at the correct nesting
						WriteFileElement(writer, singlePath, filePathsToConfigs, filePathsToObjpaths, configList, projroot);
					}
				}

				// Closes whatever filters remain open for this drive before the next drive starts
				// from its own root.
				while (filterStack.Count > 0)
				{
					writer.WriteEndElement(); // close Filter
					commonRootPath = (string)filterStack.Pop();
				}
			}

            // WORKAROUND FOR SN VSI ISSUE 
            if (version == "8.0" || version == "9.0")
                WorkaroundForIssueWithVSI(writer, configList, projroot);

            // close Files
			writer.WriteEndElement();
		}

        /// <summary>
        /// Runs only for 8.0 and 9.0 projects. It adds a filter holding one placeholder file,
        /// "vsi.nul", which is written into projroot. Each distinct config whose name starts with
        /// "ps3" gets a custom build step on that file that only echoes to nul and declares
        /// $(IntDir)\vsi.out as its output.
        /// </summary>
        private void WorkaroundForIssueWithVSI(XmlTextWriter writer, ArrayList configList, string projroot)
        {
            bool shouldAddWorkaround = false;

            // check if config list contains any native configs (ps3-nocross-...)
            for (int configNum = 0; configNum < configList.Count; configNum++)
            {
                for (int i = 0; i < ((ArrayList)configList[configNum]).Count; ++i)
                {
                    string currentConfig = ((ArrayList)configList[configNum])[i].ToString();

                    // Triggers when any config name contains "ps3" and does not contain "cross".
                    // The filter and build steps further down only use names that start with
                    // "ps3", so a config matching here but not there adds nothing.
                    if ((currentConfig.LastIndexOf("ps3") != -1) && (currentConfig.IndexOf("cross") == -1))   // contains ps3 and not contains cross - e.g. ps3-nocross-...
                    {
                        shouldAddWorkaround = true;
                    }
                }
            }

            if (shouldAddWorkaround == false)
                return; // nothing to do

            // check if current SNVSI version is in range 1.6.0 - 1.7.dev
            // if false then no workaround is needed
            string toolVersion = PackageMap.Instance.GetMasterVersion("snvsi", this.Project);

            // Error checking and simple decision making in case the supplied version doesn't follow the format specified
            bool useWorkaround = false;
            if (Regex.IsMatch(toolVersion, @"\d+\.\d+\.(.*)"))
            {
                // ok, version seems correct - e.g. 1.7.24 or 1.8.dev etc.
                useWorkaround = CompareVersions("1.7", toolVersion, ComparisonFlag.GREATER);
            }
            else
            {
                Console.WriteLine("\n\nWARNING: Could not decide whether to use the 'Work around for SNVSI issue' based on the current SNVSI version '" + toolVersion + "'!\n" +
                                  "Please specify SNVSI version in the following format [digit(s)].[digit(s)].*\n" +
                                  "For example: 1.6.23 or 1.7.8 or 1.7.dev etc.\n" + "\nThe SNVSI workaround will be used in this build!\n" + "\n\n");
                // When the version cannot be read, the workaround is applied rather than skipped,
                // and a warning goes to the console.
                useWorkaround = true;
            }

            bool shouldAddFilter = false;

            if (useWorkaround == true)
            {
                // create helper file (just for having the filter here, though it's not important for the whole decoupling concept)
                using (StreamWriter file = new StreamWriter(Path.Combine(projroot, "vsi.nul")))
                {
                    file.WriteLine("IMPORTANT: Do not delete or change Custom Build steps");
                }

                for (int configNum = 0; configNum < configList.Count; configNum++)
                {
                    for (int i = 0; i < ((ArrayList)configList[configNum]).Count; ++i)
                    {
                        string currentConfig = ((ArrayList)configList[configNum])[i].ToString();
                        bool startsWithPS3 = currentConfig.StartsWith("ps3");
                    
                        if (startsWithPS3)
                        {
                            writer.WriteStartElement("Filter");
                            writer.WriteAttributeString("Name", "Workaround for SN VSI issue");
                            writer.WriteStartElement("File");
                            writer.WriteAttributeString("RelativePath", @".\vsi.nul");
                            shouldAddFilter = true;
                            // add filter node if needed, filter is used only here we can break the loop
                            break;
                        }
                    }
                    // The filter and its single File element are opened at most once, on the first
                    // "ps3" config found. They stay open so the FileConfiguration nodes below are
                    // nested inside them.
                    if (shouldAddFilter)
                        break;
                }
            }

            {
                // Config names are already unique across the lists, because WriteMergedConfig only
                // records names it has not seen. This set still keeps each FileConfiguration to
                // one per name.
                Hashtable usedConfigs = new Hashtable();
                for (int configNum = 0; configNum < configList.Count; configNum++)
                {
                    for (int i = 0; i < ((ArrayList)configList[configNum]).Count; ++i)
                    {
                        string currentConfig = ((ArrayList)configList[configNum])[i].ToString();

                        if (usedConfigs.ContainsKey(currentConfig) == false)
                        {
                            bool startsWithPS3 = currentConfig.StartsWith("ps3");

                            if (startsWithPS3)
                            {
                                if (useWorkaround == true)
                                {
                                    //custom build step
                                    writer.WriteStartElement("FileConfiguration");
                                    writer.WriteAttributeString("Name", currentConfig);
                                        writer.WriteStartElement("Tool");
                                        writer.WriteAttributeString("Name", "VCCustomBuildTool");
                                        writer.WriteAttributeString("Description", @"Workaround for SN VSI issue");
                                        writer.WriteAttributeString("CommandLine", @"echo > nul");
                                        writer.WriteAttributeString("Outputs", @"$(IntDir)\vsi.out");
                                        writer.WriteEndElement();
                                    writer.WriteEndElement();
                                }
                            }

                            usedConfigs[currentConfig] = true;
                        }
                    }
                }
                
                // Closes the File with an explicit end tag and then the Filter. This pairs with
                // the elements opened above, which exist only when both flags are set.
                if (shouldAddFilter)
                {
                    if (useWorkaround == true)
                    {
                        writer.WriteFullEndElement();
                        writer.WriteEndElement();
                    }
                }
            }
             // END OF WORKAROUND
        }



		/// <summary>
		/// Utility function to detect if this .vcproj is outputting native wii makefiles, so we don't
		/// write out programs/libraries that have two different linker/compiler choices
		/// </summary>
		/// <param name="config">The config in the form &lt;config &gt; or &lt;config&gt;|&lt;platform&gt;</param>
		/// <returns>true if the project file is a wii make file style project</returns>
		protected bool IsWiiMakeStyle(string config)
		{
            bool bResult = false;
            if (config.StartsWith("rev") || config.StartsWith("wii"))
            {
                // True only for configs starting with "rev" or "wii" when the property equals
                // "true", ignoring case.
                if (Project.Properties.Contains("vcproj.wii-makestyle") && 
                    string.Equals("true", Project.Properties["vcproj.wii-makestyle"], System.StringComparison.InvariantCultureIgnoreCase))
                    bResult = true;
            }
            return bResult;
		}

        /// <summary>
        /// Walks only as many fragments as leftOp has, so rightOp must have at least that many.
        /// Each fragment visited must parse as an int; a shorter rightOp or a non-numeric fragment
        /// throws. Returns true when the loop finishes without deciding, so GREATER relies on its
        /// last-fragment check to return false for equal versions.
        /// </summary>
        private bool CompareVersions(string leftOp, string rightOp, ComparisonFlag flag)
        { 
            string[] leftOpFragments = leftOp.Split('.');
            string[] rightOpFragments = rightOp.Split('.');
            
            for (int i = 0; i < leftOpFragments.Length; i++)
            {
                switch (flag)
                {
                    case ComparisonFlag.EQUAL:
                        if (int.Parse(leftOpFragments[i]) != int.Parse(rightOpFragments[i]))
                            return false;
                        break;

                    case ComparisonFlag.GREATER:
                        // left operand must be greater in every fragment than right operand
                        if (int.Parse(leftOpFragments[i]) < int.Parse(rightOpFragments[i]))
                            return false;

                        if (int.Parse(leftOpFragments[i]) == int.Parse(rightOpFragments[i]))
                        {
                            if (i == leftOpFragments.Length - 1) // if they equals in last fragment and thus equal
                                return false;
                        }
                        else
                        {
                            return true;
                        }
                        break;

                    case ComparisonFlag.GREATER_OR_EQUAL:
                        if (int.Parse(leftOpFragments[i]) < int.Parse(rightOpFragments[i]))
                            return false;
                        if (int.Parse(leftOpFragments[i]) > int.Parse(rightOpFragments[i]))
                            return true;
                        break;
                }
            }
            return true;
        }

		protected void GetMergedReferences(XmlNode xmlNode, Hashtable existingRefs, Hashtable existingAXRefs, string curProjRoot)
		{
			// Requires every input to contain a References element; SelectSingleNode returns null
			// otherwise.
			XmlNodeList refs = xmlNode.SelectSingleNode("./References").SelectNodes("./ProjectReference");

			for (int i = 0; i < refs.Count; ++i)
			{
				string guid = refs.Item(i).Attributes["ReferencedProjectIdentifier"].InnerText;
				string relativePathToProject = refs.Item(i).Attributes["RelativePathToProject"].InnerText;
                string referencekey = relativePathToProject;
                if (!Path.IsPathRooted(relativePathToProject))
                {
                    referencekey = Path.GetFullPath(Normalize(Path.Combine(curProjRoot, relativePathToProject)) );
                    if (!File.Exists(referencekey))
                        referencekey = relativePathToProject;
                }
                
				bool copyLocal = false;

				if (refs.Item(i).Attributes["CopyLocal"] != null)
				{
					string copyLocalLowercase = refs.Item(i).Attributes["CopyLocal"].InnerText.ToLower();

					if (copyLocalLowercase == "true")
						copyLocal = true;
					else if (copyLocalLowercase != "false")
						CloseFileAndThrowError(null, "CopyLocal must be true or false for reference " + relativePathToProject);
				}

                // The key is the absolute path when the combined file exists, otherwise the path
                // exactly as written. The first input to name a key keeps its CopyLocal value.
                if (existingRefs[referencekey] == null)
                    existingRefs.Add(referencekey, copyLocal.ToString().ToUpper() + guid);
            }

			refs = xmlNode.SelectSingleNode("./References").SelectNodes("./AssemblyReference");

			// Copy the AssemblyReferences into our existing reference list -- particularly important in C# and ASP projects
			for (int i = 0; i < refs.Count; ++i)
			{
				string referencedAssemblyIdentifier = refs.Item(i).Attributes["RelativePath"].InnerText;
                string referencekey = referencedAssemblyIdentifier;
                if (!Path.IsPathRooted(referencedAssemblyIdentifier))
                {
                    referencekey = Path.GetFullPath(Normalize(Path.Combine(curProjRoot, referencedAssemblyIdentifier)));
                    // An "AsIs" attribute keeps the path exactly as written instead of resolving
                    // it against the input's folder.
                    if (refs.Item(i).Attributes["AsIs"] != null)
                        referencekey = referencedAssemblyIdentifier;
                }
				bool copyLocal = false;

				if (refs.Item(i).Attributes["CopyLocal"] != null)
				{
					string copyLocalLowercase = refs.Item(i).Attributes["CopyLocal"].InnerText.ToLower();

					if (copyLocalLowercase == "true")
						copyLocal = true;
					else if (copyLocalLowercase != "false")
                        CloseFileAndThrowError(null, "CopyLocal must be true or false for reference " + referencedAssemblyIdentifier);
				}

                if (existingRefs[referencekey] == null)
                    existingRefs.Add(referencekey, copyLocal);
			}

			// Copy ActiveX references into our existing reference list, which we'll
			// inject as a localized token to look for later on so we can add
			// the appropriate bits to the output manifest.
			refs = xmlNode.SelectSingleNode("./References").SelectNodes("./ActiveXReference");

			for (int i = 0; i < refs.Count; ++i)
			{
				string guid = string.Empty;
				foreach (XmlNode attrib in refs.Item(i).Attributes)
				{
					if (attrib.Name == "ControlGUID")
					{
						guid = attrib.InnerXml;
						break;
					}
				}

                // ActiveX references without a ControlGUID are dropped. For a repeated GUID, the
                // first node seen is the one written later, with all its attributes copied.
                if (guid == string.Empty)
                    continue;

				if (existingAXRefs[guid] == null)
					existingAXRefs.Add( guid, refs.Item(i));
			}
		}

        protected void WriteMergedReferences(XmlTextWriter writer, Hashtable existingRefs, Hashtable existingAXRefs, string projroot)
        {
            writer.WriteStartElement("References");

            Hashtable needed = new Hashtable();

            ArrayList writtenRefs = new ArrayList();

            foreach (string reference in existingRefs.Keys)
            {
                string currentReference = reference;
                bool copyLocal = false;
                string referencedProjectIdentifier = "";
                string extension = Path.GetExtension(currentReference);
                // Project references keep a string value (CopyLocal flag plus GUID), while
                // assembly references keep a bool. The kind is told apart only by the key's
                // extension ending in "proj".
                if (extension.EndsWith("proj"))
                    referencedProjectIdentifier = (string)existingRefs[reference];
                else
                    copyLocal = (bool)existingRefs[reference];
                // Get a relative path from our current processing file project
                // to the current reference, which will be ready to fixup the paths
                string trimChars = @"""" + "\n\r" + " ";
                currentReference = currentReference.Trim(trimChars.ToCharArray());
                // References on another root than the output folder are written with their
                // absolute path.
                if (Path.GetPathRoot(currentReference) == Path.GetPathRoot(projroot))
                {
                    if (referencedProjectIdentifier != "")
                    {
                        // we want to test if a slnmerge mode is enabled, and only update ext paths in this case
                        // default behaviour should still result in source build style u:/trunk/packages/ext/msdev9/... references in the vcproj
                        if (Project.Properties.Contains("package." + Project.Properties["package.name"] + ".slngeneratormode") && extension == ".vcproj")
                            currentReference = Path.GetFullPath(Path.GetDirectoryName(currentReference) + "\\..\\..\\" + Path.GetFileName(currentReference));

                        currentReference = NantToVSTools.GetRelativeFileName(currentReference, projroot);
                    }
                    else
                    {
                        currentReference = NantToVSTools.GetRelativeFileName(currentReference, projroot);
                    }
                }

                if (referencedProjectIdentifier != "")
                {
                    // The value has the form "TRUE{guid}" or "FALSE{guid}", as built in
                    // GetMergedReferences. The greedy first group leaves the last brace-delimited
                    // part as the id. A value with no '{' does not match, and that reference is
                    // not written.
                    Match picker = Regex.Match(referencedProjectIdentifier, @"(.+)({.+})");
                    if (picker.Success)
                    {
                        string copyLocalText = picker.Groups[1].ToString();
                        string id = picker.Groups[2].ToString();

                        // Several keys can carry the same GUID. Only the first one met in
                        // Hashtable order is written.
                        if (writtenRefs.Contains(id) == false)
                        {
                            writer.WriteStartElement("ProjectReference");
                            writer.WriteAttributeString("ReferencedProjectIdentifier", id );
                            writer.WriteAttributeString("CopyLocal", copyLocalText);
                            writer.WriteAttributeString("RelativePathToProject", currentReference);
                            writer.WriteEndElement();

                            writtenRefs.Add(id);
                        }
                    }
                }
                else
                {
                    // Add throws if two assembly keys reduce to the same relative path.
                    needed.Add(currentReference, copyLocal);
                }
            }

            // Write out the AssemblyReferences for the merged .sln/.vcproj file....
            foreach (string assembly in needed.Keys)
            {
                writer.WriteStartElement("AssemblyReference");
                writer.WriteAttributeString("RelativePath", assembly);

                if ((bool)needed[assembly] == true)
                    writer.WriteAttributeString("CopyLocal", "TRUE");
                else
                    writer.WriteAttributeString("CopyLocal", "FALSE");

                writer.WriteEndElement();
            }

            // Write out the ActiveX references collected from the child projects
            foreach (string guid in existingAXRefs.Keys)
            {
                XmlNode axRef = (XmlNode)existingAXRefs[guid];

                writer.WriteStartElement("ActiveXReference");

                foreach (XmlNode attrib in axRef.Attributes)
                    writer.WriteAttributeString(attrib.Name, attrib.InnerXml);

                writer.WriteEndElement();
            }

            // Close the references
            writer.WriteFullEndElement();
        }

		protected void GetMergedPlatforms(XmlNode xmlNode, Hashtable existingPlatforms)
		{
			// Requires every input to contain a Platforms element. Platforms from package.configs
			// are added as well, except "unknown".
			XmlNodeList platforms = xmlNode.SelectSingleNode("./Platforms").SelectNodes("./Platform");

			for (int i = 0; i < platforms.Count; ++i)
			{
                if (existingPlatforms[platforms.Item(i).Attributes["Name"].InnerText] == null)
                    existingPlatforms.Add(platforms.Item(i).Attributes["Name"].InnerText, "");
			}

            // go trough the config list and add any platforms not already in play
            foreach (string cfg in NantToVSTools.TrimAndSplit(Project.Properties["package.configs"]))
            {
                string platform = GetConfigPlatform(cfg);
                if (!existingPlatforms.Contains(platform) && platform != "unknown")
                    existingPlatforms.Add(platform, "");
            }
		}

		protected void WriteMergedPlatforms(XmlTextWriter writer, Hashtable existingPlatforms)
		{
			writer.WriteStartElement("Platforms");

            // Written in Hashtable order, which is not the order of the inputs.
            foreach (string name in existingPlatforms.Keys)
			{
				writer.WriteStartElement("Platform");
                writer.WriteAttributeString("Name", name);
				writer.WriteEndElement();
			}

			writer.WriteEndElement();
		}

		protected void GetMergedToolFiles( XmlNode xmlNode, Hashtable toolFiles)
		{
            // Requires a ToolFiles element in each input. Paths are deduplicated by their exact
            // text, as written in each input.
            XmlNodeList files = xmlNode.SelectSingleNode("./ToolFiles").SelectNodes("./ToolFile");

            foreach (XmlNode file in files )
            {
                string relPath = file.Attributes["RelativePath"].InnerText;
                if (toolFiles[relPath] == null)
                    toolFiles.Add(relPath, "");
            }
		}

		protected void WriteMergedToolFiles(XmlTextWriter writer, Hashtable toolFiles)
		{
			foreach (string relPath in toolFiles.Keys)
			{
				writer.WriteStartElement("ToolFile");
                writer.WriteAttributeString("RelativePath", relPath);
				writer.WriteEndElement();
			}
		}

		protected Hashtable GetAttributes(XmlNode xmlNode)
		{
			Hashtable ret = new Hashtable();

            IEnumerator atts = xmlNode.Attributes.GetEnumerator();
			while( atts.MoveNext() )
			{
				string attribName = ((XmlAttribute)atts.Current).Name;
				string attribValue = ((XmlAttribute)atts.Current).Value;
                
                ret.Add(attribName, attribValue);
			}

			return ret;
		}

		protected void GetMergedAttributes(XmlNode xmlNode, Hashtable existingAtts)
		{
			ArrayList badAtts = new ArrayList();

			// Offending keys are collected first and removed afterwards, because removing from a
			// Hashtable while enumerating it throws. An attribute missing from this input is kept,
			// and one only this input has is never added.
			IDictionaryEnumerator atts = existingAtts.GetEnumerator();
			while( atts.MoveNext() )
			{
				if (xmlNode.Attributes[(string)atts.Key] != null && xmlNode.Attributes[(string)atts.Key].InnerText != (string)atts.Value)
				{
					badAtts.Add(atts.Key);
				}
			}

			foreach (string badAtt in badAtts)
			{
				existingAtts.Remove(badAtt);
			}
		}

		protected void CloseFileAndThrowError(XmlTextWriter writer, string errorText)
		{
			// Every caller in this class passes null, so this only throws.
			if (writer != null)
			{
				writer.Close();

				// Delete the useless non VS .vcproj file
				FileInfo nonVSProject = new FileInfo(this.Output);
				nonVSProject.Delete();
			}

			throw new BuildException(errorText);
		}

        /// <summary>
        /// Removes extraneous "." and ".." items from a path.  Example:
        /// smartslot.platformlib.source/package/ps3/../../source/bink/video/dummy/binkvideo.cpp
        /// becomes
        /// smartslot.platformlib.source/source/bink/video/dummy/binkvideo.cpp
        /// </summary>
        /// <param name="path">path to munge</param>
        /// <returns>munged path</returns>
        public static string ResolveRelativePath(string path)
        {
            if (path == null)
                return null;
            string newPath = null;
            string[] parts = SplitPath(path);
            string prevPart = null;
            for (int i = 0; i < parts.Length; ++i)
            {
                string part = parts[i];
                // ".." drops the last kept segment unless nothing precedes it or the previous kept
                // part was "..". For example, "a/b/../c" gives "a/c" and "../../x" stays
                // "../../x". "." segments are kept, and the result uses '/'.
                if (part == ".." && newPath != null && prevPart != "..")
                {
                    newPath = GetDirectoryName(newPath);
                }
                else
                {
                    if (newPath == null)
                    {
                        newPath = part;
                    }
                    else
                    {
                        newPath = newPath + "/" + part;
                    }
                    prevPart = part;
                }
            }
            return newPath;
        }

        /// <summary>
        /// Munges a path into a "normal" format
        /// </summary>
        /// <param name="path">path to munge</param>
        /// <returns>A normalized implementation of the specified path</returns>
        public static string Normalize(string path) 
        { 
            // A non-empty path is read at index 1, so it needs at least two characters.
            if (path == null || path == "")
                return path;
                
            path = ResolveRelativePath(path);

            // A drive letter is upper-cased: "c:/x" becomes "C:/x".
            if (path[1] == Path.VolumeSeparatorChar)
            {
                string upper = path[0].ToString().ToUpper();
                path = upper + path.Substring(1);
            }

            if (path[path.Length - 1] == '/')
                path = path.Substring(0, path.Length - 1);

            if (IsPathRooted(path) && path[1]=='/' && GetDirectoryName(path) == null)
            {
                path += "/";
            }
            return path; 
        }

        static char[] mSlashChars = new char[] { '\\', '/' };

        /// <summary>
        /// Splits a path into its components, using any / or \ as separators.  Note
        /// that it also ignores leading and trailing slashes.
        /// </summary>
        /// <param name="path">path to split</param>
        /// <returns>A string array of path components</returns>
        public static string[] SplitPath(string path)
        {
            // A leading '/' yields an empty first element: "/a/b" gives "", "a", "b".
            return FrontSlash(path).Split(mSlashChars);
        }

        /// <summary>
        /// Returns true if the path is rooted, meaning it contains either a drive letter or a network share
        /// name.
        /// </summary>
        /// <param name="path">Path to be checked.</param>
        /// <returns>true path is rooted</returns>
        public static bool IsPathRooted(string path)
        {
            return path != null && path != "" && (path.StartsWith("/") || path.StartsWith("\\") || path[1] == ':');
        }

        /// <summary>
        /// Gets the directory portion of a path.  Unlike Path.GetDirectoryName(), this version returns
        /// "" when the entire path refers to a root directory, rather than returning null.
        /// </summary>
        /// <param name="path">Path to be parsed.</param>
        /// <returns>Directory portion of the path.</returns>
        public static string GetDirectoryName(string path)
        {
            if( path == null )
                return null;
            // "a/b/c" gives "a/b", and a path with no separator gives "".
            int idx = path.LastIndexOfAny(mSlashChars);
            if (idx >= 0)
                return path.Substring(0, idx);
            return string.Empty;
        }

        /// <summary>
        /// Transforms backslashes into forward slashes, and also removes trailing slashes and
        /// replaces two slashes one slash.
        /// </summary>
        /// <param name="path">path to be converted</param>
        /// <returns>converted path</returns>
        public static string FrontSlash(string path)
        {
            if( path == null )
                return null;
            path = path.Replace('\\', '/').TrimEnd( mSlashChars );
            string front = "";
            // A leading "//", as in a network share path, is kept. Backslashes become '/', and
            // trailing slashes are trimmed before this.
            if (path.StartsWith("//"))
            {
                front = "//";
                path = path.Substring(2);
            }
            front += path.Replace("//", "/");
            return front;
        }

        private enum ComparisonFlag { EQUAL, GREATER, GREATER_OR_EQUAL };
	}
}
