using System;

namespace MilaRo
{
    /** Indicates plugin information values. */
    public class PluginAttribute : System.Attribute
    {
        /// <summary>
        /// The name is fixed at construction; the attribute exposes no setter, so it cannot change
        /// afterward.
        /// </summary>
        private string _Name;

        /** Constructs a PluginAttribute. */
        public PluginAttribute(string Name)
            => _Name = Name;

        /** Gets a Plugin's Name.
         * @return Plugin Name.
         */
        public string Name
            => _Name;
    }
}
