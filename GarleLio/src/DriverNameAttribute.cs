using System;

namespace GarleLio
{
    /// <summary>
    /// Indica el nombre con el que <see cref="DeviceFactory"/> encuentra la clase de un driver.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DriverNameAttribute : Attribute
    {
        private string name;

        /// <summary>
        /// Lookups come from lowercased connection strings and match case-sensitively, so the name
        /// should be lowercase.
        /// </summary>
        public DriverNameAttribute(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Nombre del driver en la cadena de conexión.
        /// </summary>
        public string Name
        {
            get { return this.name; }
        }
    }
}
