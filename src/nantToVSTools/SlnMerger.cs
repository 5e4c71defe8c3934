using System;
using System.IO;
using System.Text.RegularExpressions;
using NAnt.Core;
using NAnt.Core.Attributes;
using NAnt.Core.Logging;


namespace DRASANEX.nantToVSTools {
[TaskName("slnmerger")]
public class SlnMerger : Task {

    ASolutionFile[] SolutionFiles;
    
    string version = null;
    string _output = null;

    // keep track of our project
    Project project;

    // the actual file set that will be filled based on our specifications
    FileSet _inputs = new FileSet();

    /// <summary>
    /// Required so that the NAnt parser doesn't use some other overload.
    /// </summary>
    public SlnMerger()  : base () {
    }
    
    /// <summary>
    /// Required so that the NAnt parser can get to us. All overloads need it.
    /// </summary>
    /// <param name="proj"></param>
    public SlnMerger(Project proj) : base () {
       project = proj;
    }
    
    /// <summary>
    /// The name of the merged files for the output.
    /// </summary>
    [TaskAttribute("output", Required=false)]
    public string Output {
        get {
            // With builddir "C:\build" and name "core" this gives "C:\build\core_merged.sln".
            if (_output == null)
                return Project.Properties["package.builddir"] + System.IO.Path.DirectorySeparatorChar + Project.Properties["package.name"] + "_merged.sln";
            return _output;
        }
        set {
            // A relative value is resolved against the current directory.
            _output = Path.GetFullPath(value);
        }
    }

    /// <summary>
    /// The set of files that will be merged.
    /// </summary>
    [FileSet("inputs", Required=true)]
    public FileSet Inputs {
        get {
            return _inputs;
        }
        set {
            _inputs = value;
        }
    }
    
    /// <summary>
    /// Reads the fileset, copies the projects to the SolutionFiles array
    /// </summary>
    bool ReadInputFileSet() {
        // The version is cleared so each run compares only its own files.
        version = null;
        
        if (Inputs.FileItems.Count != 0) {
            SolutionFiles = new ASolutionFile[Inputs.FileItems.Count];
            
            int id = 0;
            
            foreach (FileItem item in Inputs.FileItems) {
                StreamReader sr = new StreamReader(item.FullPath);
                String line;
                        
                while((line = sr.ReadLine()) != null) {
                    
                    // Figure out version
                    // Pay attention if the format differs between solution files
                    // Match: Microsoft Visual Studio Solution File, Format Version 8.00
					Match m = Regex.Match(line, @"Microsoft Visual Studio Solution File, Format Version (\d+.\d\d)");
	   
					// If we found a version number then we should start compiling a list of projects
					if(m.Success) { 
						// The first file fixes the version, and later files must match it exactly
						// as text, so "8.00" followed by "9.00" fails the merge.
						if (version == null)
							version = m.Groups[1].ToString();
						else if(!m.Groups[1].ToString().Equals(version)) {
							Console.WriteLine("Error: SlnMerger can't merge different versions of solution files!  Inconsistent version number {0} is found in {1}",
								m.Groups[1].ToString(), item.FullPath);
                            sr.Close();
                            return false;
						}
				
						string rwconfigVersion = "";
						string packageName = Path.GetFileNameWithoutExtension(item.FullPath);
                        // Only the presence of the property matters, not its value: "core.sln"
                        // checks "core.is-using-rwconfig1x" and gets "1.x", or "2" if the property
                        // is absent.
                        if (project.Properties.Contains(packageName + ".is-using-rwconfig1x")) {
                            rwconfigVersion = "1.x";
                        } else {
                            rwconfigVersion = "2";
                        }

						SolutionFiles[id] = ASolutionFile.CreateInstance(version, item.FullPath, rwconfigVersion);
						
                        if (SolutionFiles[id] == null) {
                            Console.WriteLine("Error: solution version {0} can not be recognized!", version);
                            sr.Close();
                            return false;
                        }
                        
                        // Only the first format header in a file is used, and reading stops there.
                        break;
					}
				}
				
				sr.Close();
				// The array slot stays null when no format header line was found in this file.
				if (SolutionFiles[id] == null) {
				    Console.WriteLine("Error: no solution file format version found in {0}!", item.FullPath);
				    return false;
				}
				id++;
			}
			
			return true;
		} else {
		    SolutionFiles = null;
			Console.WriteLine("Error: Input fileset doesn't contain any files in slnmerger task!");
		    return false;
		}

    }
    
    

	 /// <summary>
	 /// Execute the task.
	 /// </summary>
	 protected override void ExecuteTask() {
	 
		Log.WriteLine("{0}Merging '{1}'", LogPrefix, Output);
		
		// Process all the projects
		ASolutionFile.Initialize();
		ASolutionFile.finalSolutionFilePath = Output;
		// The parameterless constructor leaves the project field null, so it is filled here before
		// ReadInputFileSet uses it.
		project = Project;
		
		bool isOk = ReadInputFileSet();
		
		if (isOk) {
			ASolutionFile outputSolFile = null;
			// Every file is parsed in order, but only the object returned by the last
			// ParseSolutionFile call is kept and used to write the output.
			for (int i=0; i<SolutionFiles.Length; i++) {
			    outputSolFile = SolutionFiles[i].ParseSolutionFile();
			}
			
			outputSolFile.WriteSolutionFile(null);
		} else {
		    throw new BuildException("Merge failed!");
		}
	 }



    public void ExecuteSlnMergerTask()
    {

        Log.WriteLine("{0}Merging '{1}'", LogPrefix, Output);

        // Process all the projects
        ASolutionFile.Initialize();
        ASolutionFile.finalSolutionFilePath = Output;

        // ReadInputFileSet reads the project field, so it must already be set by the Project
        // constructor or an earlier ExecuteTask.
        bool isOk = ReadInputFileSet();

        if (isOk)
        {
            ASolutionFile outputSolFile = null;
            for (int i = 0; i < SolutionFiles.Length; i++)
            {
                outputSolFile = SolutionFiles[i].ParseSolutionFile();
            }

            string startupProject = project.Properties["package.sln.startupproject"];
            // A configured startup project gets the " nondefault" suffix, and the package name is
            // used when none is set.
            if (startupProject == null)
                startupProject = project.Properties["package.name"];
            else
                startupProject += " nondefault";

            startupProject = startupProject.Trim();
            ASolutionFile.packageName = project.Properties["package.name"];
            outputSolFile.WriteSolutionFile(startupProject);


        }
        else
        {
            throw new BuildException("Merge failed!");
        }
    }
     
}
}
