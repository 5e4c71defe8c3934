// Stand-in for NAnt's NAnt.Core.Attributes, written for this project (the real NAnt host is not available).
using System;

namespace NAnt.Core.Attributes
{
    /// <summary>Names the XML element that runs a task.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class TaskNameAttribute : Attribute
    {
        string _name;

        public TaskNameAttribute(string name)
        {
            _name = name;
        }

        public string Name { get { return _name; } }
    }

    /// <summary>Base of the attributes that bind a task property to an XML attribute or child element.</summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public abstract class BuildElementAttribute : Attribute
    {
        string _name;
        bool _required;

        protected BuildElementAttribute(string name)
        {
            _name = name;
        }

        public string Name { get { return _name; } }
        public bool Required { get { return _required; } set { _required = value; } }
    }

    /// <summary>Binds a property to an XML attribute of the task element.</summary>
    public class TaskAttributeAttribute : BuildElementAttribute
    {
        public TaskAttributeAttribute(string name) : base(name) { }
    }

    /// <summary>Binds a FileSet property to a child element.</summary>
    public class FileSetAttribute : BuildElementAttribute
    {
        public FileSetAttribute(string name) : base(name) { }
    }

    /// <summary>Binds an OptionSet property to a child element.</summary>
    public class OptionSetAttribute : BuildElementAttribute
    {
        public OptionSetAttribute(string name) : base(name) { }
    }

    /// <summary>Binds a PropertyElement property to a child element.</summary>
    public class PropertyAttribute : BuildElementAttribute
    {
        public PropertyAttribute(string name) : base(name) { }
    }

    /// <summary>Trim = true: the attribute value is trimmed before it is set.</summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public class StringValidatorAttribute : Attribute
    {
        bool _trim;

        public bool Trim { get { return _trim; } set { _trim = value; } }
    }
}
