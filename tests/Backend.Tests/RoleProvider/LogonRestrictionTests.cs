using System;
using System.IO;
using System.Xml;
using AlmeZo.CALLEDOR.Utilities.Configuration;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;
using Xunit;

namespace Backend.Tests.RoleProvider
{
    /// <summary>
    /// 009's logon restriction: the policy packed in one value, saved and read back, and the block it
    /// decides. The classes read the install path from the product home's SystemConfiguration.xml
    /// (the test folder here), written when missing.
    /// </summary>
    public class LogonRestrictionTests
    {
        /// <summary>
        /// Writes the shared SystemConfiguration.xml only when it is missing. It goes to a temp
        /// file and is then moved into place, so no reader sees a half-written file. If another
        /// test won the race, Move throws IOException and the temp copy is removed.
        /// </summary>
        public LogonRestrictionTests()
        {
            string file = Path.Combine(ProductHome.Directory, SystemConfigurationXmlWrapper.FileName);
            if (!File.Exists(file))
            {
                string temp = file + "." + Guid.NewGuid().ToString("N");
                // The install path is escaped for the XML attribute and ends in exactly one '/'.
                File.WriteAllText(temp, "<SystemConfiguration><Parameter Name=\"m_strTMS_InstallPath\" Value=\"" +
                                        System.Security.SecurityElement.Escape(ProductHome.Directory.TrimEnd('/') + "/") + "\" /></SystemConfiguration>");
                try { File.Move(temp, file); } catch (IOException) { File.Delete(temp); }
            }
        }

        /// <summary>
        /// Bit 24 holds the on flag, bits 16-23 the failure count, and the low bits the minutes.
        /// For example, 0x0105001E gives on, 0x05 = 5 and 0x001E = 30.
        /// </summary>
        [Theory]
        [InlineData(0x0105001Eu, true, 5, 30)]   // on, 5 failures, 30 minutes
        [InlineData(0x0005001Eu, false, 5, 30)]  // the on bit is bit 24 only
        [InlineData(0x01000000u, true, 3, 10)]   // zero count and time fall back to 3 and 10
        [InlineData(0u, false, 3, 10)]           // nothing stored: the defaults
        public void PackedValue_ReadsAsOnFlagFailureCountAndBlockMinutes(uint packed, bool enabled, int failures, int minutes)
        {
            LogonRestrictionSetting setting = new LogonRestrictionSetting(packed);

            Assert.Equal(enabled, setting.IsEnable);
            Assert.Equal(failures, setting.FailedTimes);
            Assert.Equal(minutes, setting.BlockedTime);
        }

        [Fact]
        public void Manager_BlocksFromTheNthFailureForTheBlockTime()
        {
            // 0x0103000F means on, 3 failures, 15 minutes. The block starts at the 3rd failure and
            // lasts until 15 minutes after it.
            LogonRestrictionManager manager = new LogonRestrictionManager(0x0103000Fu);

            Assert.False(manager.IsReachBlockCondition(2));
            Assert.True(manager.IsReachBlockCondition(3));
            Assert.True(manager.IsReachBlockCondition(4));
            Assert.True(manager.IsUnderBlockStatus(DateTime.Now.AddMinutes(-14)));
            Assert.False(manager.IsUnderBlockStatus(DateTime.Now.AddMinutes(-16)));
        }

        [Fact]
        public void SettingSavedIsReadBack()
        {
            // Uses a file of its own so the shared SystemConfiguration.xml is not changed.
            string file = Path.Combine(ProductHome.Directory, "SystemConfiguration.logon.xml");
            File.WriteAllText(file, "<SystemConfiguration><Parameter Name=\"m_strOther\" Value=\"x\" /></SystemConfiguration>");

            SystemConfigurationXmlWrapper config = new SystemConfigurationXmlWrapper();
            config.LoadFromFile(file);
            LogonRestrictionSetting setting = new LogonRestrictionSetting(config);
            Assert.False(setting.IsEnable);
            setting.IsEnable = true;
            setting.FailedTimes = 4;
            setting.BlockedTime = 20;
            setting.Save();
            setting.FailedTimes = 5;
            setting.BlockedTime = 30;
            // A second Save must overwrite the one parameter rather than add another node (see the
            // count check at the end).
            setting.Save();

            SystemConfigurationXmlWrapper reread = new SystemConfigurationXmlWrapper();
            reread.LoadFromFile(file);
            LogonRestrictionSetting loaded = new LogonRestrictionSetting(reread);
            Assert.True(loaded.IsEnable);
            Assert.Equal(5, loaded.FailedTimes);
            Assert.Equal(30, loaded.BlockedTime);
            // 17104926 is 0x0105001E: on, 5 failures, 30 minutes.
            Assert.Equal("17104926", reread.GetValueByParameterName("m_iLogonRestrictionSettings"));
            Assert.Equal("x", reread.GetValueByParameterName("m_strOther"));
            // A missing parameter reads as an empty string, not null.
            Assert.Equal(string.Empty, reread.GetValueByParameterName("m_strNotThere"));
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            Assert.Equal(1, doc.SelectNodes("/SystemConfiguration/Parameter[@Name='m_iLogonRestrictionSettings']").Count);
        }
    }
}
