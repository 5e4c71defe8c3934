using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DRASANEX.nantToVSTools.Tests
{
    /// <summary>
    /// Runs a build file with the NAnt runner, as the README does, in a new temporary folder.
    /// </summary>
    public class BuildRunner
    {
        public string Dir;
        public string Output;

        public BuildRunner()
        {
            // Each runner gets its own new folder under the temp path, so a test never sees files
            // from another test. Nothing here deletes it.
            Dir = Path.Combine(Path.GetTempPath(), "nantToVSTools-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
        }

        // Writes a file below Dir and returns its full path
        public string Write(string name, string text)
        {
            string path = Path.Combine(Dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public string Read(string name)
        {
            return File.ReadAllText(Path.Combine(Dir, name));
        }

        // The checkout's root, which holds data\options.xml
        public static string RepositoryRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test output folder to the first folder that holds "stubs". If no
            // ancestor has one, GetDirectoryName ends at null and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }

        // Runs <project> body (after a loadtasks of the tasks) and returns the exit code; Output holds what it printed
        public int Run(string body, string masterconfig)
        {
            return Run(body, masterconfig, RepositoryRoot());
        }

        // As Run, with package.nantToVSTools.dir (where data\options.xml is read) set to packageDir
        public int Run(string body, string masterconfig, string packageDir)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // The loadtasks element comes before body so the custom tasks are known when body
            // runs.
            string buildFile = Write("build.xml", "<project>\n<loadtasks assembly=\"" +
                Path.Combine(baseDir, "nantToVSTools.dll") + "\"/>\n" + body + "\n</project>");
            string args = "\"" + Path.Combine(baseDir, "NAnt.exe") + "\" -buildfile:\"" + buildFile + "\"" +
                " -D:package.nantToVSTools.dir=\"" + packageDir + "\"";
            // A null masterconfig leaves out -masterconfigfile altogether.
            if (masterconfig != null)
                args += " -masterconfigfile:\"" + Write("masterconfig.xml", masterconfig) + "\"";

            ProcessStartInfo info = new ProcessStartInfo("mono", args);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            // With MONO_IOMAP=all, mono matches paths without regard to case and accepts
            // backslashes. The build files rely on both.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process process = Process.Start(info);
            // Stderr is read asynchronously while stdout is read to its end, so neither pipe can
            // fill up and stall the child.
            System.Threading.Tasks.Task<string> stderr = process.StandardError.ReadToEndAsync();
            Output = process.StandardOutput.ReadToEnd() + stderr.Result;
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
