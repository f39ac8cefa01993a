namespace LogForwarder.Config
{
    /// <summary>
    /// Reads config.ini from IniWrapper.WorkingDir. IsCEFFormatSupportted is static and shared by
    /// all instances.
    /// </summary>
    class ConfigINI : IniWrapper
    {
        // true: CM server is Enterprise.
        // false: CM server is SMB.
        public static bool IsCEFFormatSupportted = true;
        
        public ConfigINI() : base("config.ini") { 

        }

        ~ConfigINI() { 
        
        }

    }
}
