// Stand-in for NAnt (NAnt.Core.Project), which no package registry serves here: the host's part in
// running a build file. It loads the task assemblies named by <loadtasks assembly=...>, registers
// the data types declared with an id, and executes the tasks at project level and then those of
// the default target, in order. No properties, dependencies or built-in tasks.
namespace NAnt.Core
{
    using System;
    using System.Collections;
    using System.IO;
    using System.Reflection;
    using System.Xml;
    using NAnt.Core.Attributes;

    public class Project
    {
        private readonly XmlDocument m_document = new XmlDocument();
        private readonly Hashtable m_tasks = new Hashtable();
        private readonly Hashtable m_dataTypes = new Hashtable();
        private readonly Hashtable m_references = new Hashtable();

        public Project(string buildFile)
        {
            Location = new Location(Path.GetFullPath(buildFile));
            m_document.Load(buildFile);
        }

        public Location Location { get; }

        /// <summary>Executes the build file; a failure is a BuildException.</summary>
        public void Run()
        {
            XmlElement project = m_document.DocumentElement;
            string defaultTarget = project.GetAttribute("default");
            foreach (XmlNode node in project.ChildNodes)
                if (node is XmlElement && node.LocalName != "target")
                    Execute((XmlElement)node);
            foreach (XmlNode node in project.ChildNodes)
                if (node is XmlElement && node.LocalName == "target" && ((XmlElement)node).GetAttribute("name") == defaultTarget)
                    foreach (XmlNode child in node.ChildNodes)
                        if (child is XmlElement)
                            Execute((XmlElement)child);
        }

        private void Execute(XmlElement node)
        {
            if (node.LocalName == "loadtasks")
                LoadTasks(Path.Combine(Path.GetDirectoryName(Location.FileName), node.GetAttribute("assembly")));
            else if (m_tasks.ContainsKey(node.LocalName))
                ((Task)CreateElement(node, (Type)m_tasks[node.LocalName])).Execute();
            else if (m_dataTypes.ContainsKey(node.LocalName))
            {
                var dataType = (DataTypeBase)CreateElement(node, (Type)m_dataTypes[node.LocalName]);
                if (!string.IsNullOrEmpty(dataType.ID))
                    m_references[dataType.ID] = dataType;
            }
            else
                throw new BuildException("Invalid element <" + node.LocalName + ">. Unknown task or datatype.", Location);
        }

        private void LoadTasks(string assemblyPath)
        {
            foreach (Type type in Assembly.LoadFrom(assemblyPath).GetTypes())
            {
                var task = (TaskNameAttribute)Attribute.GetCustomAttribute(type, typeof(TaskNameAttribute));
                var element = (ElementNameAttribute)Attribute.GetCustomAttribute(type, typeof(ElementNameAttribute));
                if (task != null && typeof(Task).IsAssignableFrom(type))
                    m_tasks[task.Name] = type;
                else if (element != null && typeof(DataTypeBase).IsAssignableFrom(type))
                    m_dataTypes[element.Name] = type;
            }
        }

        /// <summary>
        /// Creates and fills an element of the given type; for a data type, an element with a refid
        /// stands for the one declared with that id.
        /// </summary>
        internal Element CreateElement(XmlElement node, Type type)
        {
            if (typeof(DataTypeBase).IsAssignableFrom(type) && node.HasAttribute("refid"))
            {
                object referenced = m_references[node.GetAttribute("refid")];
                if (referenced == null || !type.IsInstanceOfType(referenced))
                    throw new BuildException("Reference '" + node.GetAttribute("refid") + "' is not defined.", Location);
                return (Element)referenced;
            }
            var element = (Element)Activator.CreateInstance(type);
            element.Initialize(node, this);
            return element;
        }
    }
}
