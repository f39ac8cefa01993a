using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using AlmeZo.CALLEDOR;
using AlmeZo.CALLEDOR.Utilities.Configuration;
using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.IPC;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;
using Xunit;

namespace Backend.Tests.Shared
{
    /// <summary>
    /// The shared own classes through their callers. With no HomeDirectory in the registry the
    /// product home is the test folder (see TestDb.WebApp for its Web.Config).
    /// </summary>
    public class SharedClassesTests
    {
        /// <summary>
        /// The product home; its SystemConfiguration.xml (which 009 reads the install path from) is
        /// written when missing.
        /// </summary>
        private static string Home
        {
            get
            {
                string home = ProductHome.Directory;
                string file = Path.Combine(home, SystemConfigurationXmlWrapper.FileName);
                if (!File.Exists(file))
                {
                    string temp = file + "." + Guid.NewGuid().ToString("N");
                    File.WriteAllText(temp, "<SystemConfiguration><Parameter Name=\"m_strTMS_InstallPath\" Value=\"" +
                                            System.Security.SecurityElement.Escape(home.TrimEnd('/') + "/") + "\" /></SystemConfiguration>");
                    try { File.Move(temp, file); } catch (IOException) { File.Delete(temp); }
                }
                return home;
            }
        }

        [Fact]
        public void LogonRestrictionSettingSavedIsReadBack()
        {
            string file = Path.Combine(Home, "SystemConfiguration.logon.xml");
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
            setting.Save();

            SystemConfigurationXmlWrapper reread = new SystemConfigurationXmlWrapper();
            reread.LoadFromFile(file);
            LogonRestrictionSetting loaded = new LogonRestrictionSetting(reread);
            Assert.True(loaded.IsEnable);
            Assert.Equal(5, loaded.FailedTimes);
            Assert.Equal(30, loaded.BlockedTime);
            Assert.Equal("17104926", reread.GetValueByParameterName("m_iLogonRestrictionSettings"));
            Assert.Equal("x", reread.GetValueByParameterName("m_strOther"));
            Assert.Equal(string.Empty, reread.GetValueByParameterName("m_strNotThere"));
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            Assert.Equal(1, doc.SelectNodes("/SystemConfiguration/Parameter[@Name='m_iLogonRestrictionSettings']").Count);
        }

        [Fact]
        public void PoolOpensTheEncryptedWebAppConnectionString()
        {
            TmConnectionPool pool = new TmConnectionPool(20, 0, 0, TestDb.WebApp);
            Assert.Contains("db_ControlManager", pool.EffectiveConnectionString);
            using (IAutoConn conn = pool.GetConnection())
            {
                using (System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand("SELECT 1", conn.SqlConn))
                {
                    Assert.Equal(1, Convert.ToInt32(cmd.ExecuteScalar()));
                }
            }
        }

        [Fact]
        public void MissingConnectionStringNameThrows()
        {
            Assert.NotNull(TestDb.WebApp);   // the Web.Config exists, without this name
            Assert.Throws<CalledorException>(() => new TmConnectionPool(20, 0, 0, new SystemConnectionStrings("/WebApp", "db_NoSuchConnectionString")));
        }

        [Fact]
        public void EncryptedTextReadsBackOnlyThroughItsPair()
        {
            EncryptDecrypt ed = new EncryptDecrypt();
            string text = "pa$$ wörd";
            Assert.Equal(text, ed.DecryptStr(ed.EncryptStr(text)));
            Assert.Equal(text, ed.NewDecryptStr(ed.NewEncryptStr(text)));
            Assert.NotEqual(text, ed.NewEncryptStr(text));
            Assert.Equal(string.Empty, ed.NewDecryptStr(ed.NewEncryptStr(string.Empty)));
        }

        [Fact]
        public void IpcRequestReachesTheHandlerAndTheReplyComesBack()
        {
            IPCProcessInfo info = new IPCProcessInfo();
            int port = 0;
            Assert.True(info.CreatebyFindingValidPort("ID_TEST_SHARED", 25700));
            Assert.True(info.GetListenPort(ref port));

            string received = null;
            bool saltOk = false;
            IPCServer server = new IPCServer(port);
            server.IPCResponseHandler += delegate(IPCBufferReader request, ref StreamBuffer response)
            {
                saltOk = request.PopSalt("secret");
                SystemInternalMessage msg = (SystemInternalMessage)request.PopInt16();
                received = request.PopAnsiStr();
                if (msg == SystemInternalMessage.CMD_PID)
                {
                    response.AddUInt16((ushort)SystemInternalMessage.RESPONSE_PID);
                    response.AddUInt32(4242);
                }
            };

            byte[] reply;
            using (StreamBuffer buffer = new StreamBuffer())
            {
                buffer.AddSalt("secret");
                buffer.AddInt16((short)SystemInternalMessage.CMD_PID);
                buffer.AddAnsiStr(@"C:\profiles\a.zip");
                reply = new IPCClient("127.0.0.1", "ID_TEST_SHARED", port).Send(buffer);
            }

            IPCBufferReader reader = new IPCBufferReader(reply);
            Assert.Equal((ushort)SystemInternalMessage.RESPONSE_PID, reader.PopUInt16());
            Assert.Equal(4242u, reader.PopUInt32());
            Assert.True(saltOk);
            Assert.Equal(@"C:\profiles\a.zip", received);
        }

        [Fact]
        public void PortSearchSkipsAPortInUse()
        {
            TcpListener busy = new TcpListener(IPAddress.Loopback, 25750);
            busy.Start();
            try
            {
                IPCProcessInfo info = new IPCProcessInfo();
                int port = 0;
                Assert.True(info.CreatebyFindingValidPort("ID_TEST_BUSY", 25750));
                Assert.True(info.GetListenPort(ref port));
                Assert.True(port > 25750 && port < 25800);
            }
            finally
            {
                busy.Stop();
            }
        }
    }
}
