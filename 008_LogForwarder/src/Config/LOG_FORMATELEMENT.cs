/*
 * Maps a configuration section that must hold a Formats collection of Format entries, each giving
 * a default key, a CEF key and a flag set of supported log formats. FormatConfiguration exposes
 * the collection, FormatCollection creates entries and keys them by DefaultKey, and
 * FormatElement.Key chooses between an entry's two keys from the static
 * Form1.IsCEFFormatSupportted flag as it stands when Key is read.
 */
using System.Configuration;

namespace LogForwarder.Config
{
    #region format element
    //1. Format Configuration Section => Format Element Collection => Format element
    // Format Configuration Section
    public class FormatConfiguration : ConfigurationSection
    {
        public FormatConfiguration()
        {
            this.Properties.Add(formatsElement);
        }

        [ConfigurationProperty("Formats", IsRequired = true)]
        public FormatCollection Formats
        {
            get { return (FormatCollection)this[formatsElement]; }
        }
        /// <summary>
        /// Being static, this property object exists before the constructor adds it to Properties,
        /// and the getter reads the value through it rather than by name.
        /// </summary>
        private static readonly ConfigurationProperty formatsElement = new ConfigurationProperty("Formats", typeof(FormatCollection), null, ConfigurationPropertyOptions.IsRequired);
    }

    // FormatCollection is derived from an implementation of the ConfigurationElementCollection
    // object.
    [ConfigurationCollection(typeof(FormatElement),
    AddItemName = "Format",
    CollectionType = ConfigurationElementCollectionType.BasicMap)]
    public class FormatCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new FormatElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            // Entries are keyed by their DefaultKey value, so the string indexer looks them up by
            // that text.
            return ((FormatElement)element).Default_Key;
        }
        public FormatElement this[int index]
        {
            get
            {
                return BaseGet(index) as FormatElement;
            }
        }

        public new FormatElement this[string name]
        {
            get
            {
                // For a name with no entry BaseGet returns null, and the cast passes the null
                // through.
                return (FormatElement)BaseGet(name);
            }
        }
    }

    public class FormatElement : ConfigurationElement
    {  
        /// <summary>
        /// Flags: CEF is 1, CALLEDOR is 2, and ALL is 3, with both bits set.
        /// </summary>
        public enum LOG_FORMAT
        {
            CEF = 0x01,
            CALLEDOR = 0x02,
            ALL = CEF | CALLEDOR
        }
        public FormatElement()
        {
            this.Properties.Add(CEFFormat);
            this.Properties.Add(LogFormat);
        }
 
        [ConfigurationProperty("DefaultKey", IsRequired = true)]
        public string Default_Key
        {
            get { return (string)this[DefaultFormat]; }
        }

        [ConfigurationProperty("CEFKey", IsRequired = true)]
        public string CEF_Key
        {
            get { return (string)this[CEFFormat]; }
        }

        /// <summary>
        /// Has no configuration attribute of its own and just returns Default_Key.
        /// </summary>
        public string CALLEDOR_Key
        {
            get { return Default_Key; }
        }
        [ConfigurationProperty("LogSupportted", IsRequired = false)]
        public LOG_FORMAT Log_Supportted
        {
            get { return (LOG_FORMAT)this[LogFormat]; }
        }
        public string Key
        {
            get
            {
                // The flag is checked on every access, so changing it changes which key later
                // reads return.
                if (Form1.IsCEFFormatSupportted)
                    return CEF_Key;
                else
                    return CALLEDOR_Key;
            }
        }
        private static readonly ConfigurationProperty DefaultFormat = new ConfigurationProperty("DefaultKey", typeof(string), string.Empty, ConfigurationPropertyOptions.IsRequired);
        private static readonly ConfigurationProperty CEFFormat = new ConfigurationProperty("CEFKey", typeof(string), string.Empty, ConfigurationPropertyOptions.IsRequired);
        /// <summary>
        /// When LogSupportted is absent, the default ALL (3) is returned.
        /// </summary>
        private static readonly ConfigurationProperty LogFormat = new ConfigurationProperty("LogSupportted", typeof(LOG_FORMAT), LOG_FORMAT.ALL, ConfigurationPropertyOptions.None);
    }
    #endregion
}
