using System;
using System.IO;
using System.Xml;

namespace Lanralin.Misc
{
    /// <summary>
    /// File helpers.
    /// </summary>
    public static class Misc
    {
        /// <summary>
        /// Reads an XML file. A relative name is read from the application's base directory.
        /// </summary>
        /// <param name="fileName">the file's name</param>
        /// <returns>the document, or null when the file is missing or is not XML</returns>
        public static XmlDocument ReadFromFile(string fileName)
        {
            string path = Path.Combine(AppContext.BaseDirectory, fileName);
            if (!File.Exists(path))
                return null;

            var doc = new XmlDocument();
            try
            {
                doc.Load(path);
            }
            catch (XmlException)
            {
                return null;
            }
            return doc;
        }
    }
}
