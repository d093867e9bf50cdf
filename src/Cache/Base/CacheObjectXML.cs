using System;
using System.IO;

namespace CCServerProxies.Cache.Base
{
    // Specify full path for attribute
    [AttributeUsage(AttributeTargets.Property)]
    internal class CacheXmlFullPathAttribute : System.Attribute
    {
        /// <summary>
        /// Holds a full XML path for the marked property.
        /// </summary>
        private string m_path;

        public string Path
        {
            get { return m_path; }
        }

        public CacheXmlFullPathAttribute(string path)
        {
            m_path = path;
        }
    }

    // Specify external serialization path for child objects or lists
    [AttributeUsage(AttributeTargets.Property)]
    internal class CacheExternalSerializationAttribute : System.Attribute
    {
        private string m_path;      // Root path
        /// <summary>
        /// May be null; the comment above says the parent table name is used then.
        /// </summary>
        private string m_filename;  // Will use the parent table name if not specified

        public string Path
        {
            get { return m_path; }
        }

        public string Filename
        {
            get { return m_filename; }
            set { m_filename = value; }
        }

        public CacheExternalSerializationAttribute(string path, string filename)
        {
            m_path = path;
            m_filename = filename;
        }
    }

    // Hide property from xml
    [AttributeUsage(AttributeTargets.Property)]
    internal class CacheXmlIgnoreAttribute : System.Attribute
    {
    }
}
