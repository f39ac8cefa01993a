/*
 * Packs the logon lockout rules into one 32-bit value kept in the system configuration.
 * LogonRestrictionSetting decodes that value on construction, from a given number or from the
 * configuration wrapper. It holds the enable flag, the failed-attempt limit and the block
 * duration, and re-encodes them for Save. LogonRestrictionManager wraps one setting object,
 * forwards its properties and adds the checks for when to block and whether a block still holds.
 * Each decode also reconfigures log4net from the Web.Config under the install path.
 */
using System;
using System.DirectoryServices;
using System.IO;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;
using log4net;

using log4net.Config;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership
{
    public class LogonRestrictionSetting
    {
        
        private bool bRestrictions;
        /// <summary>
        /// These defaults apply when the stored value is zero or a field decodes to zero: 3 failed
        /// attempts and 10 minutes blocked, with minutes as IsUnderBlockStatus measures them.
        /// </summary>
        private byte failed_Times = 3;
        private ushort blocked_Time = 10;

        private SystemConfigurationXmlWrapper sysConfig;
        private string LOGON_RESTRICTION_SETTING_KEY = "m_iLogonRestrictionSettings";
        
        private static readonly ILog m_log = LogManager.GetLogger(typeof(LogonRestrictionSetting));

        /// <summary>
        /// These are the bit masks of the packed value. In the high word, 0x0100 is the enable flag
        /// and 0x00FF holds the failed-attempt count. The whole low word (0xFFFF) is the block
        /// duration.
        /// </summary>
        enum Logon_Restriction_Settings : ushort
        {
            ON = 0x0100,
            FAILED_TIMES = 0x00FF,
            BLOCKED_TIME = 0xFFFF
        };

        /// <summary>
        /// Points log4net at the Web.Config path from MemberShipProviderUtility, so that file's
        /// log4net section drives m_log.
        /// </summary>
        private void InitLog4net()
        {
            XmlConfigurator.Configure(new FileInfo(MemberShipProviderUtility.GetLoggerLocation()));
        }

        private ushort GetHiWord(uint value) { return (ushort)(value >> 16); }
        private ushort GetLowWord(uint value) { return (ushort)value; }
        private byte GetHiByte(ushort value) { return (byte)(value >> 8); }
        private byte GetLowByte(ushort value) { return (byte)value; }

        /// <summary>
        /// Leaves the defaults in place with no configuration wrapper, so Save later creates one
        /// for the default install path.
        /// </summary>
        public LogonRestrictionSetting()
        {
            // nothing to do;
        }

        
        public LogonRestrictionSetting(bool init)
        {
            // get the setting from the web.config file.
            // init = true mean load web.config file from default install path.
            sysConfig = new SystemConfigurationXmlWrapper(init);
            uint iLoginSetting = sysConfig.GetUInt32ByParameterName(LOGON_RESTRICTION_SETTING_KEY);
            InitRestrictionSetting(iLoginSetting);
        }

        public LogonRestrictionSetting(uint setting)
        {
            InitRestrictionSetting(setting);
        }

        public LogonRestrictionSetting(SystemConfigurationXmlWrapper config)
        {
            // get the setting from the web.config file.
            if (config != null)
                sysConfig = config;
            else
                sysConfig = new SystemConfigurationXmlWrapper(true);

            uint iLoginSetting = sysConfig.GetUInt32ByParameterName(LOGON_RESTRICTION_SETTING_KEY);
            InitRestrictionSetting(iLoginSetting);
        }

        private bool IsRestrictionON(uint setting)
        {
            ushort hiword = GetHiWord(setting);
            // Tests bit 24 of the packed value; high bits outside the two fields are ignored.
            return ((hiword & (ushort)Logon_Restriction_Settings.ON) == (ushort)Logon_Restriction_Settings.ON);
        }

        private byte GetFailedTimes(uint setting)
        {
            ushort hiword = GetHiWord(setting);
            // Takes bits 16 to 23, the low byte of the high word.
            byte hiByte = GetLowByte((ushort)(hiword & (ushort)0x00FF));
            return (hiByte);
        }

        private ushort GetBlockTime(uint setting)
        {
            return GetLowWord(setting);
        }

        protected void InitRestrictionSetting(uint setting)
        {
            InitLog4net();
            
            m_log.DebugFormat(" ==> InitRestrictionSetting :  setting = 0x{0:X} - {1} ", setting, setting);

            // Zero means nothing is stored, so the defaults stay and the restriction stays off.
            // For a non-zero value, the property setters replace a zero count with 3 and a zero
            // duration with 10.
            if (setting != 0)
            {
                IsEnable = IsRestrictionON(setting);
                FailedTimes = GetFailedTimes(setting);
                BlockedTime = GetLowWord(setting);
            }
            m_log.DebugFormat( " <== InitRestrictionSetting :  Enable = {0}, Failed Time = 0x{1:X}({2}), Blocked Time = 0x{3:X}({4}) ", IsEnable.ToString(), FailedTimes, FailedTimes, BlockedTime, BlockedTime );
        }

        public uint MakeRestrictionSetting()
        {
            m_log.DebugFormat(" ==> MakeRestrictionSetting :  Enable = {0}, Failed Time = 0x{1:X}({2}), Blocked Time = 0x{3:X}({4}) ", IsEnable.ToString(), FailedTimes, FailedTimes, BlockedTime, BlockedTime);

            // Example: enabled, 5 attempts and 30 minutes give the high word 0x0105. Shifted, that
            // is 0x01050000, and OR with 30 yields 0x0105001E (17104926).
            ushort hiword = (ushort)((IsEnable ? (ushort)Logon_Restriction_Settings.ON : 0) | FailedTimes);
            uint setting = (uint)hiword << 16;
            setting |= BlockedTime;

            m_log.DebugFormat(" <== MakeRestrictionSetting :  setting value = 0x{0:X} - {1}", setting, setting);
            return setting;
        }

        public void Save()
        {
            uint setting = MakeRestrictionSetting();
            // Settings built from a raw number or with the default constructor have no wrapper
            // yet, so one bound to the default install path is created here.
            if (sysConfig == null)
                sysConfig = new SystemConfigurationXmlWrapper(true);
            // Stores the packed value as decimal text.
            sysConfig.SetValueByName(LOGON_RESTRICTION_SETTING_KEY, setting.ToString());
        }

        public bool IsEnable { get { return bRestrictions; } set { bRestrictions = value; } }

        public byte FailedTimes
        {
            get
            {
                return failed_Times;
            }
            set
            {
                // Zero falls back to the default of 3, so the limit is never zero.
                failed_Times = (value == 0) ? (byte)3 : value;
            }
        }

        public ushort BlockedTime
        {
            get
            {
                return blocked_Time;
            }
            set
            {
                // Zero falls back to the default of 10.
                blocked_Time = (value == 0) ? (ushort)10 : value;
            }
        }
    }

    /// <summary>
    /// Wraps one LogonRestrictionSetting; each constructor mirrors one of its constructors, and the
    /// properties read and write it directly.
    /// </summary>
    public class LogonRestrictionManager
    {
        private LogonRestrictionSetting restrictionSetting; 

        public LogonRestrictionManager()
        {
            // The setting created here has no configuration, so calling
            // SaveLogonRestrictionSetting writes to the configuration at the default install path.
            restrictionSetting = new LogonRestrictionSetting();
        }

        public LogonRestrictionManager(bool init)
        {
            restrictionSetting = new LogonRestrictionSetting(init);
        }

        /// <summary>
        /// A null config falls back to the configuration at the default install path.
        /// </summary>
        public LogonRestrictionManager(SystemConfigurationXmlWrapper config)
        {
            restrictionSetting = new LogonRestrictionSetting(config);
        }

        public LogonRestrictionManager(uint setting)
        {
            restrictionSetting = new LogonRestrictionSetting(setting);
        }

        public bool IsEnableLogonRestriction
        {
            get
            {
                return restrictionSetting.IsEnable;
            }
            set
            {
                restrictionSetting.IsEnable = value;
            }
        }

        public byte LogonRestrictionFailedTimes
        {
            get
            {
                return restrictionSetting.FailedTimes;
            }
            set
            {
                restrictionSetting.FailedTimes = value;
            }
        }

        public ushort LogonRestrictionBlockedTime
        {
            get
            {
                return restrictionSetting.BlockedTime;
            }
            set
            {
                restrictionSetting.BlockedTime = value;
            }
        }


        public bool IsUnderBlockStatus(DateTime blockedTime)
        {
            bool retVal = false;

            int block_time = this.LogonRestrictionBlockedTime;
            // Raw ticks are subtracted from DateTime.Now, so blockedTime should be local time.
            // Example: with BlockedTime 10, a block 4 minutes old gives 10 > 4, so it still holds;
            // at exactly 10 minutes it is released. A future blockedTime gives a negative span and
            // counts as blocked.
            TimeSpan ts = new TimeSpan(DateTime.Now.Ticks - blockedTime.Ticks);

            if ( block_time > ts.TotalMinutes)
                retVal = true;

            return retVal;
        }

        public bool IsReachBlockCondition(int times)
        {
            // The limit is reached once the count equals it: with the default of 3, the third
            // failure blocks.
            if (times >= this.LogonRestrictionFailedTimes)
                return true;

            return false;
        }

        public void SaveLogonRestrictionSetting()
        {
            restrictionSetting.Save();
        }
        /// <summary>
        /// Returns the shared instance, so changes made through it are seen by this manager and by
        /// SaveLogonRestrictionSetting.
        /// </summary>
        public LogonRestrictionSetting GetLogonRestrictionSetting()
        {
            return restrictionSetting;
        }

        public uint GetLogonRestrictionSettingValue()
        {
            return restrictionSetting.MakeRestrictionSetting();
        }

    }
}
