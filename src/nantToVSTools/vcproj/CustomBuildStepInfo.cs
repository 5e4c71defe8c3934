using System;
using System.Collections;

namespace DRASANEX.nantToVSTools
{
    /// <summary>
    /// The custom build step of a source file.
    /// </summary>
    public class CustomBuildStepInfo
    {
        public string Command = "";
        public string Outputs = "";
        public string Description = "";
        // names of the filesets the step depends on
        public ArrayList Dependencies = new ArrayList();
    }
}
