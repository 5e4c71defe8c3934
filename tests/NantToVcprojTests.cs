/*
 * Tests <nanttovcproj> by way of BuildRunner on a small Program package and reads back the .vcproj
 * and .vcproj.user it writes under build/<config>/. Body writes the source files and returns the
 * build-file body. Each test varies the config, the global cc.options or a.cpp's own options, or
 * edits Body by string replacement. The results are then checked through XPath with the Attribute
 * helper. The failure tests expect exit code 1 and a specific message, and one of them also checks
 * that no project file was written.
 */
using System;
using System.IO;
using System.Xml;
using Xunit;

namespace DRASANEX.nantToVSTools.Tests
{
    public class NantToVcprojTests
    {
        /// <summary>
        /// demo 1.0 matches package.name and package.version in Body.
        /// MissingOptionsXmlOrPackageFails renames it to "other" to trigger the package-not-found
        /// error.
        /// </summary>
        const string Masterconfig = "<project><masterversions><package name=\"VisualStudio\" version=\"8.0.50727\"/>" +
            "<package name=\"demo\" version=\"1.0\"/></masterversions></project>";

        // A Program of config (pc-vc-opt, ps3-gcc-opt): switches one a line, a.cpp with its own optionset, a bulk build file and a custom build step
        static string Body(BuildRunner r, string config, string ccOptions, string fileCcOptions)
        {
            // The files are written before the build runs so the sources fileset can find them. A
            // second Body call on the same runner simply rewrites them.
            foreach (string name in new string[] { "pkg/src/a.cpp", "pkg/src/b.cpp", "pkg/src/sub/c.cpp", "pkg/src/shader.fx", "pkg/bulk.cpp" })
                r.Write(name, "//\n");
            // config-system is the config name up to its first '-', for example "pc-vc-opt" gives
            // "pc" and "rev-mw-debug" gives "rev"; a name with no '-' makes Substring throw.
            // Options are joined with &#10;, a newline character reference, so each property holds
            // one switch per line. shader.fx is mapped to the tool key fxc, whose command and
            // outputs come from the two fxc properties.
            return "<property name=\"package.name\" value=\"demo\"/>\n" +
                "<property name=\"package.version\" value=\"1.0\"/>\n" +
                "<property name=\"package.builddir\" value=\"" + r.Dir + "/build\"/>\n" +
                "<property name=\"config-system\" value=\"" + config.Substring(0, config.IndexOf('-')) + "\"/>\n" +
                "<property name=\"cc.options\" value=\"" + ccOptions + "\"/>\n" +
                "<property name=\"cc.defines\" value=\"NDEBUG\"/>\n" +
                "<property name=\"link.options\" value=\"/nologo&#10;/OUT:%outputdir%/%outputname%.exe&#10;/SUBSYSTEM:CONSOLE&#10;/DEBUG\"/>\n" +
                "<property name=\"runtime.vcproj.custom-build-source\" value=\"shader.fx:fxc\"/>\n" +
                "<property name=\"runtime.vcproj.custom-build-tool.fxc\" value=\"fxc.exe shader.fx\"/>\n" +
                "<property name=\"runtime.vcproj.custom-build-outputs.fxc\" value=\"shader.fxo\"/>\n" +
                "<optionset name=\"own\"><option name=\"cc.options\" value=\"" + fileCcOptions + "\"/></optionset>\n" +
                "<optionset name=\"Program\"><option name=\"build.tasks\" value=\"cc link\"/></optionset>\n" +
                "<nanttovcproj configname=\"" + config + "\" name=\"app\" type=\"Program\" workingdir=\"c:\\run\">\n" +
                "  <sources basedir=\"" + r.Dir + "/pkg\"><includes name=\"src/a.cpp\" optionset=\"own\"/>" +
                "<includes name=\"src/b.cpp\"/><includes name=\"src/sub/c.cpp\"/><includes name=\"src/shader.fx\"/><includes name=\"bulk.cpp\"/></sources>\n" +
                "  <bulkbuildfiles basedir=\"" + r.Dir + "/pkg\"><includes name=\"bulk.cpp\"/></bulkbuildfiles>\n" +
                "</nanttovcproj>";
        }

        /// <summary>
        /// Returns the Value of the first node the XPath matches, which for an attribute is its
        /// text. It returns null when nothing matches, so tests can assert that an attribute is
        /// absent with Assert.Null.
        /// </summary>
        static string Attribute(XmlDocument doc, string xpath)
        {
            XmlNode node = doc.SelectSingleNode(xpath);
            return node == null ? null : node.Value;
        }

        [Fact]
        public void WritesVcprojWithToolAttributesFromSwitchesFilesAndFilters()
        {
            BuildRunner r = new BuildRunner();
            // The asserts below trace these switches: /O2 gives Optimization 2, /MD gives
            // RuntimeLibrary 2, /W4 gives WarningLevel 4, /EHsc gives ExceptionHandling 1, and
            // /wd4100 with /wd4127 gives "4100;4127;".
            int code = r.Run(Body(r, "pc-vc-opt", "/c&#10;/nologo&#10;/W4&#10;/O2&#10;/MD&#10;/EHsc&#10;/wd4100&#10;/wd4127", "/c&#10;/O1&#10;/GR"), Masterconfig);
            Assert.True(code == 0, r.Output);

            XmlDocument doc = new XmlDocument();
            // TrimStart drops a leading U+FEFF, should the text begin with one, before LoadXml
            // parses it.
            doc.LoadXml(r.Read("build/pc-vc-opt/app.vcproj").TrimStart('\uFEFF'));
            string config = "/VisualStudioProject/Configurations/Configuration[@Name='pc-vc-opt|Win32']";
            Assert.Equal("1", Attribute(doc, config + "/@ConfigurationType"));
            string cc = config + "/Tool[@Name='VCCLCompilerTool']";
            Assert.Equal("2", Attribute(doc, cc + "/@Optimization"));
            Assert.Equal("2", Attribute(doc, cc + "/@RuntimeLibrary"));
            Assert.Equal("4", Attribute(doc, cc + "/@WarningLevel"));
            Assert.Equal("1", Attribute(doc, cc + "/@ExceptionHandling"));
            Assert.Equal("4100;4127;", Attribute(doc, cc + "/@DisableSpecificWarnings"));
            Assert.Equal("NDEBUG", Attribute(doc, cc + "/@PreprocessorDefinitions"));
            string link = config + "/Tool[@Name='VCLinkerTool']";
            Assert.Equal("1", Attribute(doc, link + "/@SubSystem"));
            // /DEBUG in link.options sets GenerateDebugInformation, and /SUBSYSTEM:CONSOLE sets
            // SubSystem to "1".
            Assert.Equal("true", Attribute(doc, link + "/@GenerateDebugInformation"));
            // The %outputdir%/%outputname% placeholders in /OUT are expected to expand to a path
            // ending in app\app.exe, with backslashes.
            Assert.EndsWith(@"app\app.exe", Attribute(doc, link + "/@OutputFile"));

            // a.cpp's own options, the bulk build filter, the sub folder filter and the custom build step
            string files = "/VisualStudioProject/Files/";
            // a.cpp's own optionset (/c /O1 /GR) is written on its file-level Tool. b.cpp has no
            // file-level Optimization because it uses the config's options.
            Assert.Equal("1", Attribute(doc, files + "File[contains(@RelativePath,'a.cpp')]//Tool/@Optimization"));
            Assert.Equal("true", Attribute(doc, files + "File[contains(@RelativePath,'a.cpp')]//Tool/@RuntimeTypeInfo"));
            Assert.Null(Attribute(doc, files + "File[contains(@RelativePath,'b.cpp')]//Tool/@Optimization"));
            // bulk.cpp is listed in both sources and bulkbuildfiles, and is expected under the
            // BulkBuild filter. src/sub/c.cpp goes under a 'sub' filter.
            Assert.NotNull(doc.SelectSingleNode(files + "Filter[@Name='BulkBuild']/File[contains(@RelativePath,'bulk.cpp')]"));
            Assert.NotNull(doc.SelectSingleNode(files + "Filter[@Name='sub']/File[contains(@RelativePath,'c.cpp')]"));
            Assert.Equal("fxc.exe shader.fx", Attribute(doc, files + "File[contains(@RelativePath,'shader.fx')]//Tool[@Name='VCCustomBuildTool']/@CommandLine"));
            // The workingdir attribute goes into the .vcproj.user file, not into the project
            // itself.
            Assert.Contains("WorkingDirectory=\"c:\\run\"", r.Read("build/pc-vc-opt/app.vcproj.user"));

            // gcc: a switch that sets an attribute is not repeated in AdditionalOptions
            Assert.True(r.Run(Body(r, "ps3-gcc-opt", "-c&#10;-O2&#10;-Wall&#10;-fno-exceptions&#10;-fno-rtti&#10;-ffast-math", "-c&#10;-O1"), Masterconfig) == 0, r.Output);
            // This second run reuses the same runner and folder. Its project is written to
            // build/ps3-gcc-opt, and its configuration is still named with Win32.
            doc.LoadXml(r.Read("build/ps3-gcc-opt/app.vcproj").TrimStart('\uFEFF'));
            cc = "/VisualStudioProject/Configurations/Configuration[@Name='ps3-gcc-opt|Win32']/Tool[@Name='VCCLCompilerTool']";
            // -Wall gives WarningLevel 3 and -fno-exceptions gives ExceptionHandling 0. Of the six
            // switches, only -ffast-math is left in AdditionalOptions, with a leading space.
            Assert.Equal("3", Attribute(doc, cc + "/@WarningLevel"));
            Assert.Equal("0", Attribute(doc, cc + "/@ExceptionHandling"));
            Assert.Equal(" -ffast-math", Attribute(doc, cc + "/@AdditionalOptions"));
        }

        // Edits of the pc-vc-opt body (and a rev config) that still write the project
        [Theory]
        [InlineData("pc-vc-opt", "value=\"NDEBUG\"", "value=\"NDEBUG&#10;UNICODE\"", "app.vcproj", "//Configuration/@CharacterSet", "1")]
        [InlineData("pc-vc-opt", "<optionset name=\"Program\"><option name=\"build.tasks\" value=\"cc link\"/></optionset>", "", "app.vcproj", "//File[contains(@RelativePath,'a.cpp')]//Tool/@Optimization", "1")]
        [InlineData("pc-vc-opt", "</nanttovcproj>", "<custombuildrulesoptions><option name=\"VCFooTool\" value=\"nosuchset\"/></custombuildrulesoptions></nanttovcproj>",
            "app.vcproj", "//Tool[@Name='VCFooTool']/@Name", null)]
        [InlineData("rev-mw-debug", "/c&#10;/O", "-c&#10;-O", "app.vcproj.user", "//Configuration/@Name", "rev-mw-debug|Win32")]
        public void WritesProjectForEditedBody(string config, string find, string replace, string file, string xpath, string expected)
        {
            // Row 1 adds UNICODE to cc.defines, which is expected to set CharacterSet to "1". Row
            // 2 removes the Program optionset, and the project is still written. Row 3 names a
            // missing optionset for VCFooTool, and no such Tool appears. Row 4's find string
            // matches both option sets, turning them into "-c -O2" and "-c -O1".
            BuildRunner r = new BuildRunner();
            // Body is built with "/c&#10;/O2" and "/c&#10;/O1" so that each row's find string has
            // something to match.
            Assert.True(r.Run(Body(r, config, "/c&#10;/O2", "/c&#10;/O1").Replace(find, replace), Masterconfig) == 0, r.Output);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(r.Read("build/" + config + "/" + file).TrimStart('\uFEFF'));
            Assert.Equal(expected, Attribute(doc, xpath));
        }

        [Fact]
        public void UnknownSwitchFailsNamingIt()
        {
            BuildRunner r = new BuildRunner();
            // The unknown switch sits in a.cpp's own options. The error message still names it
            // with the "cc:" prefix.
            Assert.Equal(1, r.Run(Body(r, "pc-vc-opt", "/c&#10;/O2", "/c&#10;/Qbogus"), Masterconfig));
            Assert.Contains("BUILD FAILED", r.Output);
            Assert.Contains("cc: option /Qbogus has not been recognized.", r.Output);
            Assert.False(File.Exists(Path.Combine(r.Dir, "build/pc-vc-opt/app.vcproj")));
        }

        [Fact]
        public void ConflictingValuesOfASetOnceRuleFail()
        {
            BuildRunner r = new BuildRunner();
            // /O2 and then /Od both set Optimization, so the second switch fails and the message
            // names the value 2 that is already set.
            Assert.Equal(1, r.Run(Body(r, "pc-vc-opt", "/c&#10;/O2&#10;/Od", "/c"), Masterconfig));
            Assert.Contains("cc: /Od: Compiler XML name Optimization already has a conflicting setting 2.", r.Output);
        }

        [Fact]
        public void MissingOptionsXmlOrPackageFails()
        {
            BuildRunner r = new BuildRunner();
            // The package folder points at a "nowhere" folder that does not exist, so options.xml
            // cannot be opened.
            Assert.Equal(1, r.Run(Body(r, "pc-vc-opt", "/c", "/c"), Masterconfig, Path.Combine(r.Dir, "nowhere")));
            Assert.Contains("Error trying to open options.xml:", r.Output);

            // The masterconfig lists "other" in place of demo, so demo-1.0 is not found.
            Assert.Equal(1, r.Run(Body(r, "pc-vc-opt", "/c", "/c"), Masterconfig.Replace("\"demo\"", "\"other\"")));
            Assert.Contains("ERROR: Package 'demo-1.0' listed in masterconfig not found.", r.Output);
        }

        [Fact]
        public void TypeOptionSetWithoutBuildTasksFails()
        {
            BuildRunner r = new BuildRunner();
            // The Program optionset is kept but has no build.tasks. Compare the
            // WritesProjectForEditedBody row that drops the optionset entirely and still succeeds.
            Assert.Equal(1, r.Run(Body(r, "pc-vc-opt", "/c", "/c").Replace("<option name=\"build.tasks\" value=\"cc link\"/>", "<option name=\"cc.defines\" value=\"X\"/>"), Masterconfig));
            Assert.Contains("ERROR: 'build.tasks' not defined for 'app' of type 'Program'", r.Output);
        }
    }
}
