// Stands in for the Nini library's INI configuration source: IniConfigSource(Stream),
// Configs[section].Get(key) and IniException, the members 003's OSCEServerWrapper calls.
using System;
using System.Collections.Generic;
using System.IO;
using Nini.Ini;

namespace Nini.Config
{
    public interface IConfig
    {
        string Name { get; }

        /// <summary>The key's value, or null when the section has no such key.</summary>
        string Get(string key);
    }

    public interface IConfigSource
    {
        ConfigCollection Configs { get; }
    }

    public class ConfigCollection
    {
        private readonly Dictionary<string, IConfig> m_configs = new Dictionary<string, IConfig>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The named section, or null.</summary>
        public IConfig this[string name]
        {
            get
            {
                IConfig config;
                return m_configs.TryGetValue(name, out config) ? config : null;
            }
        }

        public int Count
        {
            get { return m_configs.Count; }
        }

        internal IniConfig GetOrAdd(string name)
        {
            IConfig config;
            if (!m_configs.TryGetValue(name, out config))
            {
                config = new IniConfig(name);
                m_configs.Add(name, config);
            }
            return (IniConfig)config;
        }
    }

    public class IniConfig : IConfig
    {
        private readonly Dictionary<string, string> m_keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public IniConfig(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public string Get(string key)
        {
            string value;
            return m_keys.TryGetValue(key, out value) ? value : null;
        }

        internal void Set(string key, string value)
        {
            m_keys[key] = value;
        }
    }

    /// <summary>
    /// Reads an INI document: [section] lines, key=value lines (key and value trimmed, a later key
    /// replaces an earlier one), comments starting with ; or #, blank lines. A key outside any
    /// section or a line that is none of these throws IniException.
    /// </summary>
    public class IniConfigSource : IConfigSource
    {
        private readonly ConfigCollection m_configs = new ConfigCollection();

        public IniConfigSource(Stream stream)
        {
            Load(new StreamReader(stream));
        }

        public IniConfigSource(TextReader reader)
        {
            Load(reader);
        }

        public ConfigCollection Configs
        {
            get { return m_configs; }
        }

        private void Load(TextReader reader)
        {
            IniConfig section = null;
            string line;
            int lineNumber = 0;
            while ((line = reader.ReadLine()) != null)
            {
                lineNumber++;
                string text = line.Trim();
                if (text.Length == 0 || text[0] == ';' || text[0] == '#')
                {
                    continue;
                }
                if (text[0] == '[')
                {
                    if (text[text.Length - 1] != ']')
                    {
                        throw new IniException("Expected a closing bracket", lineNumber);
                    }
                    section = m_configs.GetOrAdd(text.Substring(1, text.Length - 2).Trim());
                    continue;
                }
                int equals = text.IndexOf('=');
                if (equals <= 0)
                {
                    throw new IniException("Expected a key=value line", lineNumber);
                }
                if (section == null)
                {
                    throw new IniException("Key outside a section", lineNumber);
                }
                section.Set(text.Substring(0, equals).Trim(), text.Substring(equals + 1).Trim());
            }
        }
    }
}
