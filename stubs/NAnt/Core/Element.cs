// Stand-in for NAnt (NAnt.Core), which no package registry serves here: the base types of tasks
// and elements, and the filling of their properties from the build file's XML by their attributes.
namespace NAnt.Core
{
    using System;
    using System.Globalization;
    using System.Reflection;
    using System.Xml;
    using NAnt.Core.Attributes;

    public enum Level { Debug, Verbose, Info, Warning, Error, None }

    /// <summary>Where in a build file something stands.</summary>
    public class Location
    {
        public Location(string fileName) { FileName = fileName; }
        public string FileName { get; }
        public override string ToString() { return FileName + ":"; }
    }

    public class BuildException : Exception
    {
        public BuildException(string message) : base(message) { }
        public BuildException(string message, Location location) : base(message) { Location = location; }
        public Location Location { get; }
    }

    /// <summary>An element of the build file, filled from its XML.</summary>
    public abstract class Element
    {
        public Project Project { get; private set; }
        public Location Location { get; private set; }
        protected internal string ElementName { get; private set; }

        /// <summary>
        /// Sets every property marked with TaskAttribute, BuildElement or BuildElementArray from the
        /// attributes and child elements of node.
        /// </summary>
        protected internal void Initialize(XmlElement node, Project project)
        {
            Project = project;
            Location = project.Location;
            ElementName = node.LocalName;
            foreach (PropertyInfo property in GetType().GetProperties())
            {
                var attribute = (BuildAttribute)Attribute.GetCustomAttribute(property, typeof(BuildAttribute));
                if (attribute == null)
                    continue;
                object value;
                if (attribute is TaskAttributeAttribute)
                {
                    if (!node.HasAttribute(attribute.Name))
                        value = null;
                    else
                        value = Convert(node.GetAttribute(attribute.Name), property.PropertyType, attribute.Name);
                }
                else if (attribute is BuildElementAttribute)
                {
                    XmlElement child = null;
                    foreach (XmlElement e in Children(node, attribute.Name)) { child = e; break; }
                    value = child == null ? null : project.CreateElement(child, property.PropertyType);
                }
                else
                {
                    Type itemType = property.PropertyType.GetElementType();
                    var children = Children(node, attribute.Name);
                    var array = Array.CreateInstance(itemType, children.Length);
                    for (int i = 0; i < children.Length; i++)
                        array.SetValue(project.CreateElement(children[i], itemType), i);
                    value = array;
                }
                if (value != null)
                    property.SetValue(this, value, null);
                else if (attribute.Required)
                    throw new BuildException("'" + attribute.Name + "' is a required "
                        + (attribute is TaskAttributeAttribute ? "attribute" : "element")
                        + " of <" + node.LocalName + " ... />.", Location);
            }
        }

        private static XmlElement[] Children(XmlElement node, string name)
        {
            var list = new System.Collections.ArrayList();
            foreach (XmlNode child in node.ChildNodes)
                if (child is XmlElement && child.LocalName == name)
                    list.Add(child);
            return (XmlElement[])list.ToArray(typeof(XmlElement));
        }

        private object Convert(string text, Type type, string name)
        {
            try
            {
                if (type.IsEnum)
                    return Enum.Parse(type, text, true);
                return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                throw new BuildException("'" + text + "' is not a valid value for attribute '" + name
                    + "' of <" + ElementName + " ... />.", Location);
            }
        }
    }

    /// <summary>
    /// A data type: declared with an id, it can stand wherever an element of its type is
    /// expected, through refid.
    /// </summary>
    public abstract class DataTypeBase : Element
    {
        [TaskAttribute("id")]
        public string ID { get; set; }

        [TaskAttribute("refid")]
        public string RefID { get; set; }
    }

    /// <summary>A task: an element that is executed.</summary>
    public abstract class Task : Element
    {
        public string Name
        {
            get { return ((TaskNameAttribute)Attribute.GetCustomAttribute(GetType(), typeof(TaskNameAttribute))).Name; }
        }

        public void Execute()
        {
            // This stub only runs ExecuteTask. NAnt's Execute also honours the if, unless and
            // failonerror settings of a task.
            ExecuteTask();
        }

        protected abstract void ExecuteTask();

        public void Log(Level messageLevel, string message)
        {
            // This stub ignores messageLevel and prints every message to the console. NAnt passes
            // messages through the project's build listeners and drops those below the threshold.
            Console.WriteLine("[" + Name + "] " + message);
        }

        public void Log(Level messageLevel, string message, params object[] args)
        {
            Log(messageLevel, string.Format(CultureInfo.InvariantCulture, message, args));
        }
    }
}
