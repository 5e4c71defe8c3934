using System;
using System.Text.RegularExpressions;

namespace DRASANEX.nantToVSTools
{
    /// <summary>
    /// A rule of data\options.xml: the switch it matches and the tool attribute it sets.
    /// </summary>
    public class switchInfo
    {
        public Regex Switch;
        public string TypeSpec;
        public string XMLName;
        // the format of the attribute's value: {0} is the value so far, {1}... the switch's groups
        public string XMLResultString;
        public bool SetOnce;
        public bool MatchOnce;

        public switchInfo(Regex switchRegex, string typeSpec, string xmlName, string xmlValue, bool setOnce, bool matchOnce)
        {
            Switch = switchRegex;
            TypeSpec = typeSpec;
            XMLName = xmlName;
            XMLResultString = xmlValue;
            SetOnce = setOnce;
            MatchOnce = matchOnce;
        }
    }
}
