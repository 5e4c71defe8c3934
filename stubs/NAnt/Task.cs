// Stand-in for NAnt's NAnt.Core.Task, written for this project (the real NAnt host is not available).
using System;
using System.Globalization;
using System.Reflection;
using System.Xml;
using NAnt.Core.Attributes;
using NAnt.Core.Types;

namespace NAnt.Core
{
    /// <summary>Base of the tasks: Initialize binds the XML element, then Execute runs the task.</summary>
    public abstract class Task
    {
        Project _project;
        Location _location;

        public Project Project { get { return _project; } set { _project = value; } }
        public Location Location { get { return _location; } set { _location = value; } }

        /// <summary>The [TaskName], or the class name.</summary>
        public string Name
        {
            get
            {
                TaskNameAttribute taskName = (TaskNameAttribute)Attribute.GetCustomAttribute(GetType(), typeof(TaskNameAttribute));
                return taskName != null ? taskName.Name : GetType().Name;
            }
        }

        /// <summary>"[name] ", put before the task's log lines.</summary>
        public string LogPrefix { get { return "[" + Name + "] "; } }

        /// <summary>
        /// Sets each [TaskAttribute] property from the element's attribute (expanded), fills each
        /// [FileSet], [OptionSet] and [Property] property from the child element of that name,
        /// then calls InitializeTask(element). Project must be set first.
        /// </summary>
        public void Initialize(XmlElement element)
        {
            foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                BuildElementAttribute binding = (BuildElementAttribute)Attribute.GetCustomAttribute(property, typeof(BuildElementAttribute));
                if (binding == null)
                    continue;
                if (binding is TaskAttributeAttribute)
                {
                    SetAttribute(property, binding, element);
                    continue;
                }
                XmlElement child = element[binding.Name];
                if (child == null)
                {
                    if (binding.Required)
                        throw new BuildException("<" + element.Name + "> needs a <" + binding.Name + "> element.", _location);
                    continue;
                }
                object value = property.CanRead ? property.GetValue(this, null) : null;
                if (value == null)
                {
                    value = Activator.CreateInstance(property.PropertyType);
                    property.SetValue(this, value, null);
                }
                if (value is FileSet)
                    ((FileSet)value).Initialize(child, _project);
                else if (value is OptionSet)
                    ((OptionSet)value).Initialize(child, _project);
                else if (value is PropertyElement)
                    ((PropertyElement)value).Initialize(child, _project);
            }
            InitializeTask(element);
        }

        void SetAttribute(PropertyInfo property, BuildElementAttribute binding, XmlElement element)
        {
            string text = _project.GetAttribute(element, binding.Name);
            if (text == null)
            {
                if (binding.Required)
                    throw new BuildException("<" + element.Name + "> needs a '" + binding.Name + "' attribute.", _location);
                return;
            }
            StringValidatorAttribute validator = (StringValidatorAttribute)Attribute.GetCustomAttribute(property, typeof(StringValidatorAttribute));
            if (validator != null && validator.Trim)
                text = text.Trim();
            object value;
            try
            {
                if (property.PropertyType == typeof(bool))
                    value = Expression.Evaluate(text);
                else
                    value = Convert.ChangeType(text, property.PropertyType, CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                throw new BuildException("Invalid value '" + text + "' for attribute '" + binding.Name + "' of <" + element.Name + ">: " + e.Message, _location);
            }
            try
            {
                property.SetValue(this, value, null);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        /// <summary>Called by Initialize once the properties are set.</summary>
        protected virtual void InitializeTask(XmlNode taskNode)
        {
        }

        protected abstract void ExecuteTask();

        public void Execute()
        {
            // Runs ExecuteTask unconditionally. This stub has no if, unless or failonerror
            // attributes, while NAnt's Task skips a task whose if is false or whose unless is
            // true, and, with failonerror false, logs the error rather than failing the build.
            ExecuteTask();
        }
    }
}
