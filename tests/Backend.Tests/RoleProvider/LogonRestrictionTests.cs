using System;
using System.IO;
using AlmeZo.CALLEDOR.Utilities.Configuration;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;
using Xunit;

namespace Backend.Tests.RoleProvider
{
    /// <summary>
    /// 009's logon restriction: the policy packed in one value, and the block it decides. The
    /// classes read the install path from the product home's SystemConfiguration.xml (the test
    /// folder here), written when missing.
    /// </summary>
    public class LogonRestrictionTests
    {
        public LogonRestrictionTests()
        {
            string file = Path.Combine(ProductHome.Directory, SystemConfigurationXmlWrapper.FileName);
            if (!File.Exists(file))
            {
                string temp = file + "." + Guid.NewGuid().ToString("N");
                File.WriteAllText(temp, "<SystemConfiguration><Parameter Name=\"m_strTMS_InstallPath\" Value=\"" +
                                        System.Security.SecurityElement.Escape(ProductHome.Directory.TrimEnd('/') + "/") + "\" /></SystemConfiguration>");
                try { File.Move(temp, file); } catch (IOException) { File.Delete(temp); }
            }
        }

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
            LogonRestrictionManager manager = new LogonRestrictionManager(0x0103000Fu);

            Assert.False(manager.IsReachBlockCondition(2));
            Assert.True(manager.IsReachBlockCondition(3));
            Assert.True(manager.IsReachBlockCondition(4));
            Assert.True(manager.IsUnderBlockStatus(DateTime.Now.AddMinutes(-14)));
            Assert.False(manager.IsUnderBlockStatus(DateTime.Now.AddMinutes(-16)));
        }
    }
}
