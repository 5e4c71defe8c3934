// Stand-in for NAnt's NAnt.Core.Types.PropertyElement, written for this project (the real NAnt host is not available).
using System;
using System.Xml;

namespace NAnt.Core.Types
{
    /// <summary>A task child element whose value is a string.</summary>
    public class PropertyElement
    {
        string _value;

        public string Value { get { return _value; } set { _value = value; } }

        /// <summary>Takes the value from the 'value' attribute, else from the inner text (expanded).</summary>
        public void Initialize(XmlElement element, Project project)
        {
            if (element.HasAttribute("value"))
                _value = project.ExpandProperties(element.GetAttribute("value"));
            else
                _value = project.ExpandProperties(element.InnerText);
        }
    }
}
