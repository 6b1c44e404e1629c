using System;

#pragma warning disable 1591


namespace Sollemex
{
    /// <summary>
    /// Applied to custom components, so that they can be dragged-dropped from Hierarchy
    /// and used with no programming skills required.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited=false)]
    public class KfNodeAttr : System.Attribute
    {
        /// <summary>
        /// Inherited=false, so a subclass of a marked component does not carry this attribute
        /// unless it is applied again.
        /// </summary>
        public string Name;
        public string Category;
        public string Icon;

        /// <summary>
        /// Used by the bare [KfNodeAttr] form, which leaves Name, Category and Icon null.
        /// </summary>
        public KfNodeAttr()
        {
        }

        public KfNodeAttr(string name, string category, string icon)
        {
            this.Name = name;
            this.Category = category;
            this.Icon = icon;
        }
    }
    
}
