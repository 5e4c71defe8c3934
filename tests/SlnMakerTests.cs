/*
 * Tests the <slnmaker> task by way of BuildRunner against stub project files and checks the text
 * of game/game.sln. Runner writes four .vcproj files into the game, corelib and tool build folders
 * named by Properties, each with a fixed GUID and one configuration. Tests then add csproj files
 * and properties for modules, build types, dependencies and solution folders. They compare exact
 * solution lines after removing carriage returns. Other tests cover leaving out missing modules
 * when failonmissing is false, SccLocalPath cleanup, and invalid input that must fail without
 * writing a solution.
 */
using System;
using Xunit;

namespace DRASANEX.nantToVSTools.Tests
{
    public class SlnMakerTests
    {
        /// <summary>
        /// Every build folder is under ${root}, so each test defines the root property before
        /// inserting Properties. The game package's builddir is given twice, once as
        /// package.builddir and once as package.game.builddir, with the same value.
        /// </summary>
        const string Properties =
            "<property name=\"package.name\" value=\"game\"/>\n" +
            "<property name=\"package.builddir\" value=\"${root}/game\"/>\n" +
            "<property name=\"package.game.builddir\" value=\"${root}/game\"/>\n" +
            "<property name=\"package.corelib.builddir\" value=\"${root}/corelib\"/>\n" +
            "<property name=\"package.tool.builddir\" value=\"${root}/tool\"/>\n" +
            "<property name=\"config-system\" value=\"pc\"/>\n";

        /// <summary>
        /// The stub holds only a GUID, an SccLocalPath and one Configuration named "config|Win32",
        /// which is all these tests need from a project.
        /// </summary>
        static string Vcproj(string guid, string config)
        {
            return "<VisualStudioProject ProjectGUID=\"{" + guid + "}\" SccLocalPath=\"..\"><Configurations>" +
                "<Configuration Name=\"" + config + "|Win32\"/></Configurations></VisualStudioProject>";
        }

        /// <summary>
        /// The csproj has a ProjectGuid and one conditional PropertyGroup for pc-vc-debug|AnyCPU.
        /// The solution is expected to write that platform as "Any CPU".
        /// </summary>
        static string Csproj(string guid)
        {
            return "<Project xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\"><PropertyGroup><ProjectGuid>{" + guid +
                "}</ProjectGuid></PropertyGroup><PropertyGroup Condition=\" '$(Configuration)|$(Platform)' == 'pc-vc-debug|AnyCPU' \"/></Project>";
        }

        /// <summary>
        /// engine and app go in game, core in corelib, and editor in tool. editor's only config is
        /// pc-vc-dev-opt, so it has no pc-vc-debug of its own.
        /// </summary>
        static BuildRunner Runner()
        {
            BuildRunner runner = new BuildRunner();
            runner.Write("game/engine.vcproj", Vcproj("11111111-1111-1111-1111-111111111111", "pc-vc-debug"));
            runner.Write("game/app.vcproj", Vcproj("22222222-2222-2222-2222-222222222222", "pc-vc-debug"));
            runner.Write("corelib/core.vcproj", Vcproj("33333333-3333-3333-3333-333333333333", "pc-vc-debug"));
            runner.Write("tool/editor.vcproj", Vcproj("44444444-4444-4444-4444-444444444444", "pc-vc-dev-opt"));
            return runner;
        }

        [Fact]
        public void WritesSolutionWithDependenciesConfigsFoldersAndUnitTests()
        {
            BuildRunner r = Runner();
            // tests.csproj sits inside the game build folder. other.csproj sits outside every
            // package folder and is added only by its path.
            r.Write("game/tests/tests.csproj", Csproj("55555555-5555-5555-5555-555555555555"));
            r.Write("other/other.csproj", Csproj("66666666-6666-6666-6666-666666666666"));
            // app depends on engine through moduledependencies, and engine depends on the corelib
            // package, whose module is core. The tool project's editor depends on corelib.
            // missing.vcproj is optional through failonmissing="false", and ghost is skipped by
            // if="false". Folder Tools/Editors holds readme.txt, and folder Game holds the game
            // package.
            string body = "<property name=\"root\" value=\"" + r.Dir + "\"/>\n" + Properties +
                "<property name=\"runtime.buildmodules\" value=\"app engine tests\"/>\n" +
                "<property name=\"runtime.engine.buildtype\" value=\"Library\"/>\n" +
                "<property name=\"runtime.app.buildtype\" value=\"Program\"/>\n" +
                "<property name=\"runtime.tests.buildtype\" value=\"CSharpLibrary\"/>\n" +
                "<property name=\"package.game.runtime.tests.vsprojtype\" value=\"csproj\"/>\n" +
                "<property name=\"runtime.tests.csproj.unittest\" value=\"true\"/>\n" +
                "<property name=\"runtime.engine.builddependencies\" value=\"corelib\"/>\n" +
                "<property name=\"package.corelib.runtime.buildmodules\" value=\"core\"/>\n" +
                "<property name=\"runtime.app.runtime.moduledependencies\" value=\"engine\"/>\n" +
                "<property name=\"package.sln.folders\" value=\"Tools/Editors Game\"/>\n" +
                "<property name=\"package.sln.folders.Game.packages\" value=\"game\"/>\n" +
                "<property name=\"package.sln.folders.Tools/Editors.items\" value=\"readme.txt\"/>\n" +
                "<slnmaker perforce=\"true\">\n" +
                "  <configmap><config prefix=\"pc-vc-debug\" bestmatch=\"pc-vc-dev-opt\"/></configmap>\n" +
                "  <project group=\"runtime\"/>\n" +
                "  <project name=\"tool\" modules=\"editor\">\n" +
                "    <depends name=\"corelib\"/>\n" +
                "    <depends path=\"${root}/missing.vcproj\" failonmissing=\"false\"/>\n" +
                "  </project>\n" +
                "  <project path=\"${root}/other/other.csproj\"/>\n" +
                "  <project name=\"ghost\" if=\"false\"/>\n" +
                "</slnmaker>";
            // With VisualStudio at 9.0.21022, the solution header is expected to read Format
            // Version 10.00 and Visual Studio 2008.
            string masterconfig = "<project><masterversions><package name=\"VisualStudio\" version=\"9.0.21022\"/>" +
                "<package name=\"corelib\" version=\"1.0\"/></masterversions></project>";

            Assert.True(r.Run(body, masterconfig) == 0, r.Output);
            // Carriage returns are removed so the expected strings can use \n alone.
            string sln = r.Read("game/game.sln").Replace("\r", "");
            Assert.StartsWith("Microsoft Visual Studio Solution File, Format Version 10.00\n# Visual Studio 2008\n", sln);
            // Each of the six project names must appear as a quoted name followed by a comma.
            foreach (string name in new string[] { "engine", "app", "core", "editor", "tests", "other" })
                Assert.Contains("\"" + name + "\", ", sln);
            // The optional missing.vcproj must be left out entirely rather than failing the build.
            Assert.DoesNotContain("missing.vcproj", sln);
            // app -> engine (moduledependencies), engine -> core (builddependencies), editor -> core (depends)
            Assert.Contains("\"app\", \"app.vcproj\", \"{22222222-2222-2222-2222-222222222222}\"\n\tProjectSection(ProjectDependencies) = postProject\n" +
                "\t\t{11111111-1111-1111-1111-111111111111} = {11111111-1111-1111-1111-111111111111}\n", sln);
            // engine's dependency section lists core's GUID.
            Assert.Contains("{11111111-1111-1111-1111-111111111111}\"\n\tProjectSection(ProjectDependencies) = postProject\n" +
                "\t\t{33333333-3333-3333-3333-333333333333} = {33333333-3333-3333-3333-333333333333}\n", sln);
            // EndProjectSection follows right after core, so editor depends on core alone.
            Assert.Contains("{44444444-4444-4444-4444-444444444444}\"\n\tProjectSection(ProjectDependencies) = postProject\n" +
                "\t\t{33333333-3333-3333-3333-333333333333} = {33333333-3333-3333-3333-333333333333}\n\tEndProjectSection", sln);
            // The solution itself has the pc-vc-debug|Win32 configuration.
            Assert.Contains("\t\tpc-vc-debug|Win32 = pc-vc-debug|Win32\n", sln);
            // editor has no pc-vc-debug, so the configmap's bestmatch maps that solution config to
            // its pc-vc-dev-opt.
            Assert.Contains("{44444444-4444-4444-4444-444444444444}.pc-vc-debug|Win32.ActiveCfg = pc-vc-dev-opt|Win32\n", sln);
            Assert.Contains("{55555555-5555-5555-5555-555555555555}.pc-vc-debug|Any CPU.Build.0 = pc-vc-debug|Any CPU\n", sln);
            // The folder Tools/Editors appears as a folder entry named "Editors".
            Assert.Contains("\"Editors\", \"Editors\"", sln);
            // engine, first reached through app's moduledependencies, is nested in the folder of its package
            Assert.Contains("\t\t{11111111-1111-1111-1111-111111111111} = {5120D763-01E9-69C0-F8AA-1B32AA0C43BB}\n", sln);
            // readme.txt, from the Tools/Editors items property, is listed as a solution item.
            Assert.Contains("\t\treadme.txt = readme.txt\n", sln);
            // Because tests.csproj is marked as a unit test, the solution references game.vsmdi,
            // and that file is written next to it.
            Assert.Contains("\t\tCategoryFile = game.vsmdi\n", sln);
            Assert.Contains("localtestrun.testrunconfig", r.Read("game/game.vsmdi"));
            // perforce="true" adds source-control entries for each project, numbered from 0.
            Assert.Contains("\t\tSccProjectName0 = Perforce Project\n", sln);
            Assert.Contains("\t\tSccProvider0 = MSSCCI:Perforce SCM\n", sln);
        }

        /// <summary>
        /// Row 1 gives corelib a ghost module, and editor still depends only on core. Row 2 gives
        /// ghost a dependency on app, and app has no dependency section. Row 3 lists ghost among
        /// game's modules, and app depends on core. Row 4 has app depend optionally on itself, and
        /// again app has no dependency section. No row may mention ghost.
        /// </summary>
        [Theory]
        [InlineData("<property name=\"package.corelib.runtime.buildmodules\" value=\"core ghost\"/>",
            "<project name=\"tool\" modules=\"editor\"><depends name=\"corelib\" failonmissing=\"false\"/></project>",
            "{44444444-4444-4444-4444-444444444444}\"\n\tProjectSection(ProjectDependencies) = postProject\n" +
            "\t\t{33333333-3333-3333-3333-333333333333} = {33333333-3333-3333-3333-333333333333}\n\tEndProjectSection")]
        [InlineData("<property name=\"runtime.buildmodules\" value=\"ghost app\"/><property name=\"runtime.ghost.buildtype\" value=\"Library\"/>" +
            "<property name=\"runtime.app.buildtype\" value=\"Program\"/><property name=\"runtime.ghost.runtime.moduledependencies\" value=\"app\"/>",
            "<project group=\"runtime\" failonmissing=\"false\"/>",
            "\"app\", \"app.vcproj\", \"{22222222-2222-2222-2222-222222222222}\"\nEndProject")]
        [InlineData("", "<project name=\"game\" modules=\"ghost app engine\" failonmissing=\"false\"><depends name=\"corelib\" modules=\"core\"/></project>",
            "\"app\", \"app.vcproj\", \"{22222222-2222-2222-2222-222222222222}\"\n\tProjectSection(ProjectDependencies) = postProject\n" +
            "\t\t{33333333-3333-3333-3333-333333333333} = {33333333-3333-3333-3333-333333333333}\n")]
        [InlineData("", "<project path=\"${root}/game/app.vcproj\"><depends path=\"${root}/game/app.vcproj\" failonmissing=\"false\"/></project>",
            "\"app\", \"app.vcproj\", \"{22222222-2222-2222-2222-222222222222}\"\nEndProject")]
        public void LeavesOutMissingModulesWithFailOnMissingFalse(string properties, string projects, string expected)
        {
            BuildRunner r = Runner();
            string body = "<property name=\"root\" value=\"" + r.Dir + "\"/>\n" + Properties + properties + "<slnmaker>" + projects + "</slnmaker>";
            // Only corelib is in the masterconfig, as its package is the one the rows refer to by
            // name.
            Assert.True(r.Run(body, "<project><masterversions><package name=\"corelib\" version=\"1.0\"/></masterversions></project>") == 0, r.Output);
            string sln = r.Read("game/game.sln").Replace("\r", "");
            Assert.Contains(expected, sln);
            Assert.DoesNotContain("ghost", sln);
        }

        [Fact]
        public void SccLocalPathDropsDoubledSeparators()
        {
            BuildRunner r = Runner();
            // SccLocalPath "src//..//inc" is expected to be written as "inc": the doubled
            // separators are dropped and src/.. cancels out.
            r.Write("game/app.vcproj", Vcproj("22222222-2222-2222-2222-222222222222", "pc-vc-debug").Replace("SccLocalPath=\"..\"", "SccLocalPath=\"src//..//inc\""));
            string body = "<property name=\"root\" value=\"" + r.Dir + "\"/>\n" + Properties + "<slnmaker perforce=\"true\"><project path=\"${root}/game/app.vcproj\"/></slnmaker>";
            Assert.True(r.Run(body, null) == 0, r.Output);
            Assert.Contains("\t\tSccLocalPath0 = inc\n", r.Read("game/game.sln").Replace("\r", ""));
        }

        /// <summary>
        /// Row 1 has an unknown child element. Row 2 depends on a missing path without
        /// failonmissing, so the error names the path. Row 3 gives both name and path. Row 4 uses
        /// bad.vcproj, and with empty message and file strings only BUILD FAILED and the missing
        /// solution are checked.
        /// </summary>
        [Theory]
        [InlineData("<project path=\"${root}/game/app.vcproj\"/><bogus/>", "Invalid node(s) 'bogus' are found under <slnmaker>", "")]
        [InlineData("<project path=\"${root}/game/app.vcproj\"><depends path=\"${root}/nothere.vcproj\"/></project>", "is missing: ", "nothere.vcproj")]
        [InlineData("<project name=\"game\" path=\"${root}/game/app.vcproj\"/>", "Cannot specify 'path' and 'name' attributes", "")]
        [InlineData("<project path=\"${root}/game/bad.vcproj\"/>", "", "")]
        public void FailsOnInvalidInput(string projects, string message, string file)
        {
            BuildRunner r = Runner();
            // bad.vcproj's only configuration is named "pc-vc-debug", with no "|platform" part.
            r.Write("game/bad.vcproj", Vcproj("77777777-7777-7777-7777-777777777777", "pc-vc-debug").Replace("|Win32", ""));
            string body = "<property name=\"root\" value=\"" + r.Dir + "\"/>\n" + Properties + "<slnmaker>" + projects + "</slnmaker>";
            Assert.Equal(1, r.Run(body, null));
            Assert.Contains("BUILD FAILED", r.Output);
            Assert.Contains(message, r.Output);
            Assert.Contains(file, r.Output);
            // A failed run must not leave a game.sln behind.
            Assert.False(System.IO.File.Exists(System.IO.Path.Combine(r.Dir, "game/game.sln")));
        }
    }
}
