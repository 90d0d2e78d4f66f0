// Stand-in for NAnt (NAnt.Core.Attributes), which no package registry serves here: the
// attributes that mark a task's or element's name and the properties filled from the build file.
namespace NAnt.Core.Attributes
{
    using System;

    /// <summary>Names the build file element that runs a task.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class TaskNameAttribute : Attribute
    {
        public TaskNameAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    /// <summary>Names the build file element of an element or data type.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class ElementNameAttribute : Attribute
    {
        public ElementNameAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    /// <summary>Base of the attributes that bind a property to a part of the XML element.</summary>
    public abstract class BuildAttribute : Attribute
    {
        protected BuildAttribute(string name) { Name = name; }
        public string Name { get; }
        public bool Required { get; set; }
    }

    /// <summary>The property takes the XML attribute of this name.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class TaskAttributeAttribute : BuildAttribute
    {
        public TaskAttributeAttribute(string name) : base(name) { }
    }

    /// <summary>The property takes the child element of this name.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class BuildElementAttribute : BuildAttribute
    {
        public BuildElementAttribute(string name) : base(name) { }
    }

    /// <summary>The array property takes every child element of this name.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class BuildElementArrayAttribute : BuildAttribute
    {
        public BuildElementArrayAttribute(string name) : base(name) { }
    }

    /// <summary>The attribute's value must read as true or false.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class BooleanValidatorAttribute : Attribute
    {
    }
}
