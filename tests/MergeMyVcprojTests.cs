/*
 * Tests the <mergemyvcproj> task by way of BuildRunner, which writes a NAnt build file into a new
 * temporary folder and runs it in a child process. Each test first gets per-config .vcproj files,
 * either by running <nanttovcproj> once per config or by writing them with the Vcproj helper. It
 * then merges them with the element that Task builds, and loads the merged file back to check its
 * configurations, platforms, exclusions, filters and SccLocalPath. The failing cases check for
 * exit code 1, the expected message in Output, and the absence of out/m.vcproj.
 */
using System.IO;
using System.Xml;
using Xunit;

namespace DRASANEX.nantToVSTools.Tests
{
    public class MergeMyVcprojTests
    {
        // A small per-config .vcproj shaped like the one <nanttovcproj> writes
        static string Vcproj(string name, string config, string platform, params string[] files)
        {
            // The same "config|platform" string, for example "pc-vc-debug|Win32", names the
            // Configuration and every FileConfiguration, so each file is tied to the project's one
            // config.
            string cfg = config + "|" + platform;
            // Only files[0] decides whether \sub is added to SccLocalPath, so an empty files array
            // throws here. Keyword is the platform plus "Proj", for example "Win32Proj".
            string text = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<VisualStudioProject ProjectType=\"Visual C++\" Version=\"8.00\" Name=\"" + name +
                "\" SccLocalPath=\"..\\..\\src" + (files[0].StartsWith("sub") ? "\\sub" : "") + "\" Keyword=\"" + platform + "Proj\">\n<Platforms><Platform Name=\"" + platform + "\"/></Platforms><ToolFiles/>\n" +
                "<Configurations><Configuration Name=\"" + cfg + "\" IntermediateDirectory=\"obj\" ConfigurationType=\"4\">" +
                "<Tool Name=\"VCCLCompilerTool\"/></Configuration></Configurations>\n<References/>\n<Files>\n";
            // Each file gets one FileConfiguration whose ObjectFile ends in a backslash, which the
            // first test expects to survive the merge.
            foreach (string file in files)
                text += "<File RelativePath=\"..\\..\\src\\" + file + "\"><FileConfiguration Name=\"" + cfg +
                    "\"><Tool Name=\"VCCLCompilerTool\" ObjectFile=\"obj\\\"/></FileConfiguration></File>\n";
            return text + "</Files>\n<Globals/>\n</VisualStudioProject>\n";
        }

        /// <summary>
        /// The attributes text goes right after the element name, so it must be empty or start with
        /// a space. package.configs lists pc-vc-opt, which no input project supplies, so the merge
        /// must fill that config in by itself.
        /// </summary>
        static string Task(string attributes, string inputs)
        {
            return "<property name=\"package.configs\" value=\"pc-vc-debug xenon-vc-debug ps3-gcc-debug pc-vc-opt\"/>\n" +
                "<mergemyvcproj" + attributes + "><inputs><includes name=\"" + inputs + "\"/></inputs></mergemyvcproj>";
        }

        // <nanttovcproj> for one config of Library foo, with config-system set for it
        static string NantToVcproj(string config, string system, string sources)
        {
            // config-system is set again before each <nanttovcproj>, so each config's project is
            // written with its own system value. Sources are taken relative to ${package.dir}/src.
            return "<property name=\"config-system\" value=\"" + system + "\"/>\n<nanttovcproj configname=\"" + config +
                "\" name=\"foo\" type=\"Library\" perforce=\"true\"><sources basedir=\"${package.dir}/src\">" + sources + "</sources></nanttovcproj>\n";
        }

        [Fact]
        public void MergesTheConfigsAndExcludesFilesMissingInAConfig()
        {
            BuildRunner runner = new BuildRunner();
            foreach (string file in new string[] { "src/a.cpp", "src/x.cpp", "src/sub/b.cpp" })
                runner.Write(file, "//\n");
            string body = "<property name=\"package.name\" value=\"foo\"/>\n<property name=\"package.version\" value=\"1.0\"/>\n" +
                "<property name=\"package.dir\" value=\"" + runner.Dir + "\"/>\n<property name=\"package.builddir\" value=\"" + runner.Dir + "/build\"/>\n" +
                "<optionset name=\"Library\"><option name=\"build.tasks\" value=\"cc lib\"/></optionset>\n" +
                NantToVcproj("pc-vc-debug", "pc", "<includes name=\"a.cpp\"/><includes name=\"sub/b.cpp\"/>") +
                NantToVcproj("xenon-vc-debug", "xenon", "<includes name=\"a.cpp\"/><includes name=\"x.cpp\"/>") +
                NantToVcproj("ps3-gcc-debug", "ps3", "<includes name=\"sub/b.cpp\"/>") +
                Task("", runner.Dir + "/build/*/foo.vcproj");
            string masterconfig = "<project><masterversions><package name=\"foo\" version=\"1.0\"/><package name=\"snvsi\" version=\"1.6.1\"/></masterversions></project>";

            // Output is passed as the assertion message, so a failed run shows NAnt's log.
            Assert.True(runner.Run(body, masterconfig) == 0, runner.Output);

            XmlDocument doc = new XmlDocument();
            // The merged project lands in build/, one level above the per-config folders, and is
            // named after their shared base name.
            doc.Load(Path.Combine(runner.Dir, "build/foo.vcproj"));
            XmlElement project = doc.DocumentElement;
            Assert.Equal("foo", project.GetAttribute("Name"));
            // Because the merged file sits in build/, SccLocalPath is rewritten relative to it, as
            // ..\src.
            Assert.Equal("..\\src", project.GetAttribute("SccLocalPath"));
            // The pc and ps3 configs both use Win32 and xenon uses Xbox 360, which gives two
            // platforms.
            Assert.Equal(2, project.SelectNodes("Platforms/Platform").Count);
            // The three configs that were built keep the ConfigurationType "4" taken from their
            // inputs.
            foreach (string cfg in new string[] { "pc-vc-debug|Win32", "xenon-vc-debug|Xbox 360", "ps3-gcc-debug|Win32" })
                Assert.Equal("4", ((XmlElement)project.SelectSingleNode("Configurations/Configuration[@Name='" + cfg + "']")).GetAttribute("ConfigurationType"));
            // Combinations of a package config and a platform that no input built get
            // ConfigurationType "0". Three of them are checked here.
            foreach (string cfg in new string[] { "xenon-vc-debug|Win32", "pc-vc-opt|Win32", "pc-vc-opt|Xbox 360" })
                Assert.Equal("0", ((XmlElement)project.SelectSingleNode("Configurations/Configuration[@Name='" + cfg + "']")).GetAttribute("ConfigurationType"));

            // x.cpp is built only in xenon, so its other FileConfigurations are marked excluded.
            // In xenon the attribute is absent, and GetAttribute returns "" for an absent
            // attribute.
            string x = "Files/File[@RelativePath='..\\src\\x.cpp']/FileConfiguration";
            Assert.Equal("TRUE", ((XmlElement)project.SelectSingleNode(x + "[@Name='pc-vc-debug|Win32']")).GetAttribute("ExcludedFromBuild"));
            Assert.Equal("TRUE", ((XmlElement)project.SelectSingleNode(x + "[@Name='ps3-gcc-debug|Win32']")).GetAttribute("ExcludedFromBuild"));
            Assert.Equal("", ((XmlElement)project.SelectSingleNode(x + "[@Name='xenon-vc-debug|Xbox 360']")).GetAttribute("ExcludedFromBuild"));
            // a per-file object folder keeps its trailing '\'
            Assert.EndsWith("\\", ((XmlElement)project.SelectSingleNode(x + "[@Name='xenon-vc-debug|Xbox 360']/Tool")).GetAttribute("ObjectFile"));
            // sub/b.cpp is built in pc and ps3 but not in xenon. It therefore sits in the 'sub'
            // filter with exactly one excluded FileConfiguration.
            Assert.Equal(1, project.SelectNodes("Files/Filter[@Name='sub']/File[@RelativePath='..\\src\\sub\\b.cpp']/FileConfiguration[@ExcludedFromBuild='TRUE']").Count);
            Assert.NotNull(project.SelectSingleNode("Files/Filter[@Name='Workaround for SN VSI issue']/File/FileConfiguration[@Name='ps3-gcc-debug|Win32']"));
        }

        /// <summary>
        /// The only input config contains "-tool-". With name="foo", the output is expected at
        /// out/foo-tools.vcproj and named foo-tools. Passing null as masterconfig leaves
        /// -masterconfigfile off the command line.
        /// </summary>
        [Fact]
        public void NameWithToolConfigsAddsToolsOnce()
        {
            BuildRunner runner = new BuildRunner();
            runner.Write("in/foo.vcproj", Vcproj("foo", "pc-vc-tool-debug", "Win32", "a.cpp"));
            string body = "<property name=\"package.configs\" value=\"pc-vc-tool-debug pc-vc-tool-opt\"/>\n" +
                "<property name=\"package.builddir\" value=\"" + runner.Dir + "/out\"/>\n" +
                "<mergemyvcproj name=\"foo\"><inputs><includes name=\"" + runner.Dir + "/in/foo.vcproj\"/></inputs></mergemyvcproj>";

            Assert.True(runner.Run(body, null) == 0, runner.Output);
            Assert.Contains("Name=\"foo-tools\"", runner.Read("out/foo-tools.vcproj"));
        }

        [Fact]
        public void SccPathsDifferingInCaseShareTheirFolder()
        {
            // The two inputs differ only in the case of SccLocalPath ("src" and "SRC"). The merge
            // must still succeed and write the lower-case form.
            BuildRunner runner = new BuildRunner();
            runner.Write("in/a/foo.vcproj", Vcproj("foo", "pc-vc-debug", "Win32", "a.cpp"));
            runner.Write("in/b/foo.vcproj", Vcproj("foo", "pc-vc-opt", "Win32", "a.cpp").Replace("SccLocalPath=\"..\\..\\src", "SccLocalPath=\"..\\..\\SRC"));
            string body = "<property name=\"package.builddir\" value=\"" + runner.Dir + "/out\"/>\n" + Task("", runner.Dir + "/in/*/foo.vcproj");

            Assert.True(runner.Run(body, null) == 0, runner.Output);
            Assert.Contains("SccLocalPath=\"..\\src\"", runner.Read("out/foo.vcproj"));
        }

        /// <summary>
        /// Row 1's glob matches files with four different base names. Row 2 sets both name and
        /// output. Row 3's input is not XML. Row 4's input has a ProjectReference whose CopyLocal
        /// is "maybe".
        /// </summary>
        [Theory]
        [InlineData("", "differ/*.vcproj", "don't share the same base name")]
        [InlineData(" name=\"m\" output=\"m.vcproj\"", "differ/foo.vcproj", "only one of 'output=<filePath>', 'name=<project name>', or none")]
        [InlineData(" name=\"m\"", "differ/bad.vcproj", "Error trying to open")]
        [InlineData(" name=\"m\"", "differ/copy.vcproj", "CopyLocal must be true or false for reference bar.vcproj")]
        public void FailsOnBadInputsOrNames(string attributes, string inputs, string error)
        {
            BuildRunner runner = new BuildRunner();
            // All four files are written for every row, but each row's inputs pattern selects only
            // the file or files that row is about.
            runner.Write("differ/copy.vcproj", Vcproj("foo", "pc-vc-debug", "Win32", "a.cpp").Replace("<References/>",
                "<References><ProjectReference ReferencedProjectIdentifier=\"{11111111-1111-1111-1111-111111111111}\" RelativePathToProject=\"bar.vcproj\" CopyLocal=\"maybe\"/></References>"));
            runner.Write("differ/foo.vcproj", Vcproj("foo", "pc-vc-debug", "Win32", "a.cpp"));
            runner.Write("differ/bar.vcproj", Vcproj("bar", "xenon-vc-debug", "Xbox 360", "a.cpp"));
            runner.Write("differ/bad.vcproj", "not xml");
            string body = "<property name=\"package.builddir\" value=\"" + runner.Dir + "/out\"/>\n" + Task(attributes, runner.Dir + "/" + inputs);

            // For row 1, which passes no name, the out/m.vcproj check is trivially met. For the
            // other rows it confirms that nothing was written.
            Assert.Equal(1, runner.Run(body, null));
            Assert.Contains("BUILD FAILED", runner.Output);
            Assert.Contains(error, runner.Output);
            Assert.False(File.Exists(Path.Combine(runner.Dir, "out/m.vcproj")));
        }
    }
}
