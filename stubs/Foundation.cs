// Stand-in for the host's foundation libraries: only the types and members that
// ApplicationDataExporter calls. Not the real host; see README.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace torneTec.Common.Foundation.FundamentalTypes
{
    public class Pair<T1, T2>
    {
        public Pair(T1 first, T2 second)
        {
            First = first;
            Second = second;
        }

        public T1 First { get; set; }

        public T2 Second { get; set; }
    }

    public class Quadruple<T1, T2, T3, T4>
    {
        public Quadruple(T1 first, T2 second, T3 third, T4 fourth)
        {
            First = first;
            Second = second;
            Third = third;
            Fourth = fourth;
        }

        public T1 First { get; set; }

        public T2 Second { get; set; }

        public T3 Third { get; set; }

        public T4 Fourth { get; set; }
    }

    public static class FTuple
    {
        public static Pair<T1, T2> Get<T1, T2>(T1 first, T2 second)
        {
            return new Pair<T1, T2>(first, second);
        }
    }

    /// <summary>
    /// Creates a class of the loaded assemblies by its full name.
    /// </summary>
    public static class AssemblyLoader
    {
        public static T CreateObjectEx<T>(string fullName)
        {
            return CreateObjectFromAssembly<T>(fullName);
        }

        public static T CreateObjectFromAssembly<T>(string fullName)
        {
            var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(fullName)).FirstOrDefault(t => t != null);
            if (type == null)
            {
                throw new TypeLoadException("Type not found: " + fullName);
            }
            return (T)Activator.CreateInstance(type, true);
        }
    }
}

namespace torneTec.Common.Configuration
{
    /// <summary>
    /// The user's persistent settings: sections of named strings, kept in one XML file in the
    /// user's application data folder (HCS_SETTINGS_FILE names another file).
    /// </summary>
    public class WriteSettings
    {
        private readonly XmlDocument document = new XmlDocument();

        public WriteSettings()
        {
            if (File.Exists(FilePath))
            {
                document.Load(FilePath);
            }
            else
            {
                document.AppendChild(document.CreateElement("Settings"));
            }
        }

        public static string FilePath
        {
            get
            {
                return Environment.GetEnvironmentVariable("HCS_SETTINGS_FILE")
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HostCoreServer", "UserSettings.xml");
            }
        }

        public void WriteString(string section, string key, string value)
        {
            var entry = document.DocumentElement.SelectNodes("Entry").Cast<XmlElement>()
                .FirstOrDefault(e => e.GetAttribute("Section") == section && e.GetAttribute("Key") == key);
            if (entry == null)
            {
                entry = document.CreateElement("Entry");
                entry.SetAttribute("Section", section);
                entry.SetAttribute("Key", key);
                document.DocumentElement.AppendChild(entry);
            }
            entry.InnerText = value;
        }

        public string ReadString(string section, string key)
        {
            var entry = document.DocumentElement.SelectNodes("Entry").Cast<XmlElement>()
                .FirstOrDefault(e => e.GetAttribute("Section") == section && e.GetAttribute("Key") == key);
            return entry == null ? null : entry.InnerText;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
            document.Save(FilePath);
        }
    }
}

namespace torneTec.Common.FoundationInitialization
{
    public static class Initialization
    {
        /// <summary>
        /// The stand-in needs no preparation.
        /// </summary>
        public static void BasicInitialization()
        {
        }
    }
}
