/*
 * Tests a solution-merging task, driven either through BuildRunner with a build-script fragment or
 * by building an SlnMerger directly on an NAnt Project. Sln produces the text of one package's
 * solution, ThreePackages writes three such files under runner.Dir, and MergeBody produces the
 * script that merges a file pattern into out/all.sln. Each test then reads the merged file back
 * and checks it with substring and occurrence-count assertions, so the exact spacing, quoting and
 * newlines in the expected strings matter.
 */
using System;
using System.IO;
using NAnt.Core;
using Xunit;

namespace DRASANEX.nantToVSTools.Tests
{
    public class SlnMergerTests
    {
        /// <summary>
        /// GUID of the "shared" project that every generated package depends on, so merging several
        /// packages must collapse its repeated definitions into one.
        /// </summary>
        const string Shared = "CCCCCCCC-0000-0000-0000-000000000003";

        // A solution of package 'name' with its project depending on the shared one, a 'Tools' folder
        // holding 'item' inside an empty 'Top' folder, and the source control settings of its project
        static string Sln(string version, string name, string guid, string item)
        {
            // Format placeholders are {0} for the package name, {1} for its project GUID and {2}
            // for Shared; tripled braces give a literal brace around a value, so "{{{1}}}" becomes
            // "{AAAAAAAA-...-000000000001}".
            string project = "Project(\"{{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}}\") = \"{0}\", \"{0}.vcproj\", \"{{{1}}}\"\n" +
                "\tProjectSection(ProjectDependencies) = postProject\n\t\t{{{2}}} = {{{2}}}\n\tEndProjectSection\nEndProject\n" +
                "Project(\"{{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}}\") = \"shared\", \"..\\shared\\shared.vcproj\", \"{{{2}}}\"\nEndProject\n";
            // Not passed through string.Format, hence single braces; the folder GUIDs are the same
            // in every package, so merged outputs have to combine the Tools items rather than
            // repeat the folder.
            string folders = "Project(\"{2150E333-8FDC-42A3-9474-1A3956D46DE8}\") = \"Tools\", \"Tools\", \"{FFFFFFFF-0000-0000-0000-000000000006}\"\n" +
                "\tProjectSection(SolutionItems) = postProject\n\t\t" + item + " = " + item + "\n\tEndProjectSection\nEndProject\n" +
                "Project(\"{2150E333-8FDC-42A3-9474-1A3956D46DE8}\") = \"Top\", \"Top\", \"{EEEEEEEE-0000-0000-0000-000000000005}\"\nEndProject\n";
            // Formatted with the name only, giving one source-control entry whose local path is
            // "." relative to the package folder.
            string scc = "\tGlobalSection(SourceCodeControl) = preSolution\n\t\tSccNumberOfProjects = 1\n\t\tSccProjectUniqueName0 = {0}.vcproj\n" +
                "\t\tSccProjectName0 = Perforce\\u0020Project\n\t\tSccLocalPath0 = .\n\t\tSccProvider0 = MSSCCI:Perforce\\u0020SCM\n" +
                "\t\tSccProjectFilePathRelativizedFromConnection0 = .\n\tEndGlobalSection\n";
            // The NestedProjects entry places the Tools folder (FFFFFFFF) inside Top (EEEEEEEE),
            // which the first test expects to survive the merge.
            string configs = "\tGlobalSection(SolutionConfigurationPlatforms) = preSolution\n\t\tpc-vc-debug|Win32 = pc-vc-debug|Win32\n\tEndGlobalSection\n" +
                "\tGlobalSection(ProjectConfigurationPlatforms) = postSolution\n" +
                "\t\t{{{1}}}.pc-vc-debug|Win32.ActiveCfg = pc-vc-debug|Win32\n\t\t{{{1}}}.pc-vc-debug|Win32.Build.0 = pc-vc-debug|Win32\n" +
                "\t\t{{{2}}}.pc-vc-debug|Win32.ActiveCfg = pc-vc-debug|Win32\n\t\t{{{2}}}.pc-vc-debug|Win32.Build.0 = pc-vc-debug|Win32\n\tEndGlobalSection\n" +
                "\tGlobalSection(NestedProjects) = preSolution\n\t\t{{FFFFFFFF-0000-0000-0000-000000000006}} = {{EEEEEEEE-0000-0000-0000-000000000005}}\n\tEndGlobalSection\n" +
                "\tGlobalSection(SolutionProperties) = preSolution\n\t\tHideSolutionNode = FALSE\n\tEndGlobalSection\n";
            // Assembles the header, projects, folders, then the Global block with source control
            // first and configurations after it.
            return "Microsoft Visual Studio Solution File, Format Version " + version + "\n" +
                string.Format(project, name, guid, Shared) + folders + "Global\n" + string.Format(scc, name) +
                string.Format(configs, name, guid, Shared) + "EndGlobal\n";
        }

        /// <summary>
        /// Three version 9.00 packages with distinct project GUIDs and distinct folder items, plus
        /// the out folder that the merge output path points into.
        /// </summary>
        static BuildRunner ThreePackages()
        {
            BuildRunner runner = new BuildRunner();
            runner.Write(@"a/a.sln", Sln("9.00", "a", "AAAAAAAA-0000-0000-0000-000000000001", "readme.txt"));
            runner.Write(@"b/b.sln", Sln("9.00", "b", "BBBBBBBB-0000-0000-0000-000000000002", "b.txt"));
            runner.Write(@"c/c.sln", Sln("9.00", "c", "DDDDDDDD-0000-0000-0000-000000000004", "z.txt"));
            Directory.CreateDirectory(Path.Combine(runner.Dir, "out"));
            return runner;
        }

        /// <summary>
        /// Sets package.name to "all", which matches none of the generated project names, and
        /// points the merger's input fileset at runner.Dir with the given include pattern.
        /// </summary>
        static string MergeBody(BuildRunner runner, string pattern)
        {
            return "<property name=\"package.name\" value=\"all\"/>\n<slnmerger output=\"" + runner.Dir + "/out/all.sln\">" +
                "<inputs basedir=\"" + runner.Dir + "\"><includes name=\"" + pattern + "\"/></inputs></slnmerger>";
        }

        [Fact]
        public void TaskMergesProjectsConfigsFoldersAndSourceControl()
        {
            BuildRunner runner = ThreePackages();
            // A zero exit code is required; runner.Output is passed as the assertion message so a
            // failed build shows its log.
            Assert.True(runner.Run(MergeBody(runner, "*/*.sln"), null) == 0, runner.Output);

            string sln = runner.Read("out/all.sln");
            Assert.StartsWith("Microsoft Visual Studio Solution File, Format Version 9.00", sln);
            // The project path "a.vcproj" from a/a.sln is rebased to the out folder, giving
            // "..\a\a.vcproj".
            Assert.Contains("= \"a\", \"..\\a\\a.vcproj\", \"{AAAAAAAA-0000-0000-0000-000000000001}\"", sln);
            Assert.Contains("= \"c\", \"..\\c\\c.vcproj\"", sln);
            // Splitting on the text and subtracting one counts its occurrences: "shared" appears
            // in all three inputs but must appear once in the output.
            Assert.Equal(1, sln.Split(new string[] { "= \"shared\"" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("{" + Shared + "} = {" + Shared + "}", sln);
            Assert.Contains("{BBBBBBBB-0000-0000-0000-000000000002}.pc-vc-debug|Win32.Build.0 = pc-vc-debug|Win32", sln);
            // the folder items of all three packages, and the empty folder closed
            Assert.Contains("\t\treadme.txt = readme.txt\n\t\tb.txt = b.txt\n\t\tz.txt = z.txt", sln.Replace("\r", ""));
            // The empty Top folder must be followed directly by EndProject on the next line,
            // written with the platform newline here while the item check above strips carriage
            // returns.
            Assert.Contains("\"Top\", \"Top\", \"{EEEEEEEE-0000-0000-0000-000000000005}\"" + Environment.NewLine + "EndProject", sln);
            Assert.Contains("{FFFFFFFF-0000-0000-0000-000000000006} = {EEEEEEEE-0000-0000-0000-000000000005}", sln);
            // The source-control counts add up, one per package giving 3, and the "." local path
            // is rebased so it starts with "..".
            Assert.Contains("SccNumberOfProjects = 3", sln);
            Assert.Contains("SccLocalPath0 = ..", sln);
        }

        [Fact]
        public void FolderItemsAndMissingPlatformConfigsAreWrittenOnce()
        {
            BuildRunner runner = new BuildRunner();
            runner.Write(@"a/a.sln", Sln("9.00", "a", "AAAAAAAA-0000-0000-0000-000000000001", "readme.txt"));
            // A solution with no projects whose Tools folder repeats readme.txt from a, and which
            // adds pc-vc-opt|Win32 and xenon-vc-debug|Xbox 360 configurations unknown to a.
            runner.Write(@"e/e.sln", "Microsoft Visual Studio Solution File, Format Version 9.00\n" +
                "Project(\"{2150E333-8FDC-42A3-9474-1A3956D46DE8}\") = \"Tools\", \"Tools\", \"{FFFFFFFF-0000-0000-0000-000000000006}\"\n" +
                "\tProjectSection(SolutionItems) = postProject\n\t\ta.txt = a.txt\n\t\tb.txt = b.txt\n\t\treadme.txt = readme.txt\n\tEndProjectSection\nEndProject\n" +
                "Global\n\tGlobalSection(SolutionConfigurationPlatforms) = preSolution\n\t\tpc-vc-opt|Win32 = pc-vc-opt|Win32\n" +
                "\t\txenon-vc-debug|Xbox 360 = xenon-vc-debug|Xbox 360\n\tEndGlobalSection\n" +
                "\tGlobalSection(ProjectConfigurationPlatforms) = postSolution\n\tEndGlobalSection\n" +
                "\tGlobalSection(SolutionProperties) = preSolution\n\t\tHideSolutionNode = FALSE\n\tEndGlobalSection\nEndGlobal\n");
            Directory.CreateDirectory(Path.Combine(runner.Dir, "out"));
            Assert.True(runner.Run(MergeBody(runner, "*/*.sln"), null) == 0, runner.Output);

            string sln = runner.Read("out/all.sln");
            Assert.Equal(1, sln.Split(new string[] { "readme.txt = readme.txt" }, StringSplitOptions.None).Length - 1);
            // Project a only defines pc-vc-debug|Win32, yet the merge must give it exactly one
            // xenon-vc-debug entry, and that entry must use the Win32 platform.
            Assert.Equal(1, sln.Split(new string[] { "{AAAAAAAA-0000-0000-0000-000000000001}.xenon-vc-debug|Win32.ActiveCfg" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void ExecuteSlnMergerTaskPutsStartupProjectFirstAndForgetsEarlierMerges()
        {
            BuildRunner runner = ThreePackages();
            // Calls the task directly without a build script, so the package name is set on a
            // fresh Project.
            Project project = new Project();
            project.Properties["package.name"] = "c";

            SlnMerger merger = new SlnMerger(project);
            merger.Inputs.BaseDirectory = runner.Dir;
            merger.Inputs.Include("*/*.sln");
            merger.Output = Path.Combine(runner.Dir, "out/all.sln");
            merger.ExecuteSlnMergerTask();
            string sln = runner.Read("out/all.sln");
            // The third output line must be project c's entry, showing that the project named by
            // package.name is written before the others.
            Assert.StartsWith("Project(\"{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}\") = \"c\"", sln.Split('\n')[2]);

            // The startup-project property wins over package.name, which is still "c".
            project.Properties["package.sln.startupproject"] = "a";
            merger = new SlnMerger(project);
            merger.Inputs.BaseDirectory = runner.Dir;
            merger.Inputs.Include("a/a.sln");
            merger.Output = Path.Combine(runner.Dir, "out/a.sln");
            merger.ExecuteSlnMergerTask();
            sln = runner.Read("out/a.sln");
            Assert.StartsWith("Project(\"{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}\") = \"a\"", sln.Split('\n')[2]);
            // b.txt came from the earlier three-package merge; a new merger over a alone must not
            // carry it over.
            Assert.DoesNotContain("b.txt", sln);
        }

        [Fact]
        public void DifferentFormatVersionsOrNoInputFailTheMerge()
        {
            BuildRunner runner = ThreePackages();
            // Overwrites c with format version 10.00, so the three inputs no longer share one
            // version and the run must exit with 1.
            runner.Write(@"c/c.sln", Sln("10.00", "c", "DDDDDDDD-0000-0000-0000-000000000004", "z.txt"));
            Assert.Equal(1, runner.Run(MergeBody(runner, "*/*.sln"), null));
            Assert.Contains("can't merge different versions of solution files", runner.Output);
            Assert.Contains("BUILD FAILED" + Environment.NewLine + "Merge failed!", runner.Output);

            // A solution text without the header line, so no format version can be read from it.
            runner.Write(@"x/x.sln", "Project\nEndProject\n");
            Assert.Equal(1, runner.Run(MergeBody(runner, "x/*.sln"), null));
            Assert.Contains("no solution file format version found in", runner.Output);

            // A pattern that matches no files must also fail the build.
            Assert.Equal(1, runner.Run(MergeBody(runner, "none/*.sln"), null));
            Assert.Contains("Input fileset doesn't contain any files", runner.Output);
            Assert.Contains("Merge failed!", runner.Output);
        }
    }
}
