/*
 * Reads the key-value pairs of the appSettings element in the assembly's .config file into a
 * dictionary once, when the type first initializes. The indexer returns values as strings, and
 * Filter selects values whose keys pass a predicate, ordered by key descending.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace InstallerDB
{
    public class Settings
    {
        #region Properties
        /// <summary>
        /// Built by the static initializer, so a missing or malformed config file throws
        /// TypeInitializationException on first access to Settings.
        /// </summary>
        public static readonly Settings Instance = new Settings();
        private IDictionary settings;
        private XmlDocument doc { get; set; }
        private static string ConfigFilePath;
        private const string CategoryName = "appSettings";
        #endregion
        #region Ctors
        private Settings() : this(Assembly.GetCallingAssembly())
        {
        }

        private Settings(Assembly asm)
        {
            // The path is the assembly's location with ".config" appended, so InstallerDB.dll
            // reads InstallerDB.dll.config.
            ConfigFilePath = asm.Location + ".config";

            doc = new XmlDocument();
            using (var reader = new XmlTextReader(ConfigFilePath))
                doc.Load(reader);
            settings = GetConfig(CategoryName);
        }
        #endregion
        /// <summary>
        /// An absent key yields null and ToString throws NullReferenceException; the same happens
        /// for every key when no appSettings element was found.
        /// </summary>
        public string this[string parameter] { get { return settings[parameter].ToString(); } }
        public IEnumerable Filter(Func<string, bool> predicate)
        {
            // The query is lazy and reruns on each enumeration; keys Step1, Step2 and Step3 with a
            // StartsWith("Step") predicate yield the values of Step3, Step2 and Step1 in that
            // order.
            return from s in settings.Keys.Cast<string>() where predicate(s) orderby s descending select this[s];
        }
        /// <summary>
        /// Returns the first element with the given name anywhere in the document, or null when
        /// none exists; a section that does not parse throws.
        /// </summary>
        private IDictionary GetConfig(string CategoryName)
        {
            try
            {
                foreach (XmlNode node in GetAllElementsByName(CategoryName))
                {
                    if (node.LocalName == CategoryName)
                    {
                        // DictionarySectionHandler turns the element's add entries into a
                        // dictionary of key to value.
                        return ((IDictionary)new DictionarySectionHandler().Create(null, null, node));
                    }
                }
            }
            catch
            {
                throw;
            }
            return null;
        }
        public XmlNodeList GetAllElementsByName(string ElementName)
        {
            try
            {
                // The "//" prefix matches elements at any depth; an invalid name makes XPath
                // selection throw, which is caught and turned into a null return.
                return doc.SelectNodes("//" + ElementName);
            }
            catch (Exception)
            {
            }
            return null;
        }
    }
}
