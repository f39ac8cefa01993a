using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using AlmeZo.CALLEDOR.Utilities.IPC;
using LogForwarder;
using LogForwarder.Config;
using LogForwarder.DataProvider;
using LogForwarder.Network;
using LogForwarder.Task;
using LogForwarder.Utilities;
using Xunit;

namespace Backend.Tests.LogForwarding
{
    /// <summary>
    /// LogForwarder's jobs through its own classes, each in a home folder and domain of its own
    /// (LogForwarderHome): a forwarding round against the stand-in database to a UDP receiver, the
    /// cursor rules, the data-source profile and status, the ProcessManager.xml entry, IPC.
    /// Form1's own steps are called on a Form1 that has no window (its constructor is not run).
    /// </summary>
    public class LogForwarderTests
    {
        private const string Source = "db_ControlManager";

        [Fact]
        public void Forwarding_SendsOneCefLinePerNewRowAndSavesTheCursor()
        {
            string user = Guid.NewGuid().ToString("N");
            int[] ids = InsertAuditRows(user);
            using (LogForwarderHome home = new LogForwarderHome())
            {
                string[] result = (string[])home.Run("ForwardAuditLog", true, ids[0] - 1, 100, false);

                Assert.Equal(new[]
                {
                    "<134>Feb 03 2026 04:05:06 cm-host CEF:0|AlmeZo|Control Manager|7.0|100|Audit Log|6|externalId=" + ids[0] +
                    " rt=Feb 03 2026 04:05:06 GMT+00:00 suser=" + user + " src=10.1.2.3 act=Logon cs1Label=Result cs1=1 ",
                    "<134>Feb 03 2026 04:05:06 cm-host CEF:0|AlmeZo|Control Manager|7.0|100|Audit Log|6|externalId=" + ids[1] +
                    " rt=Feb 03 2026 04:05:06 GMT+00:00 suser=" + user + " src=10.1.2.3 act=Log\\=off cs1Label=Result cs1=0 ",
                    ids[1].ToString()
                }, result);
            }
        }

        /// <summary>
        /// The Control Manager format: labels from the string table, values through the UI
        /// translator, columns marked CEF-only and the cursor column left out.
        /// </summary>
        [Fact]
        public void Forwarding_InControlManagerFormatSendsLabelledTranslatedFields()
        {
            string user = Guid.NewGuid().ToString("N");
            int[] ids = InsertAuditRows(user);
            using (LogForwarderHome home = new LogForwarderHome())
            {
                string[] result = (string[])home.Run("ForwardAuditLog", false, ids[0], 100, false);

                Assert.Equal(new[]
                {
                    "<134>Feb 03 2026 04:05:06 CALLEDOR:100 User_Name=\"" + user + "\" Source_IP=\"10.1.2.3\" Action=\"Log\\=off\" Result=\"Failed\" ",
                    ids[1].ToString()
                }, result);
            }
        }

        /// <summary>
        /// With nothing listening, the second send fails on the port-unreachable answer to the
        /// first; the cursor stays on the last row sent, so the failed row goes again next round.
        /// </summary>
        [Fact]
        public void Forwarding_StopsAtAFailedSendAndKeepsTheCursorBeforeIt()
        {
            int[] ids = InsertAuditRows(Guid.NewGuid().ToString("N"));
            InsertAuditRows(Guid.NewGuid().ToString("N"));
            using (LogForwarderHome home = new LogForwarderHome())
            {
                Assert.Equal(new[] { ids[0].ToString() }, (string[])home.Run("ForwardAuditLog", true, ids[0] - 1, 1, true));
            }
        }

        [Fact]
        public void Forwarding_WithNoNewRowsSendsNothingAndKeepsTheCursor()
        {
            int last = Convert.ToInt32(TestDb.Scalar("SELECT MAX(LogID) FROM tb_AuditLog"));
            using (LogForwarderHome home = new LogForwarderHome())
            {
                Assert.Equal(new[] { (last + 1000).ToString() }, (string[])home.Run("ForwardAuditLog", true, last + 1000, 100, false));
            }
        }

        [Fact]
        public void StartUpCursors_KeepValidValuesAndFillMissingOnes()
        {
            using (LogForwarderHome home = new LogForwarderHome())
            {
                string[] c = (string[])home.Run("UpdateCursors", false);

                Assert.Equal("57", c[0]);
                DateTime filled;
                Assert.True(DateTime.TryParse(c[1], out filled), c[1]);
                Assert.Equal("0", c[2]);
                // A stored UTC time is written back unchanged (local time is UTC+8 here).
                Assert.Equal("2020-01-02T03:04:00.000Z", c[3]);
            }
        }

        [Fact]
        public void ResetCursors_StartsIdsAtZeroAndTimesAtNow()
        {
            using (LogForwarderHome home = new LogForwarderHome())
            {
                string[] c = (string[])home.Run("UpdateCursors", true);

                Assert.Equal("0", c[0]);
                AssertUtcNow(c[1]);
                Assert.Equal("0", c[2]);
                AssertUtcNow(c[3]);
            }
        }

        [Fact]
        public void Status_OnlineWithTheDataSourceLogin_OfflineWithAnother()
        {
            using (LogForwarderHome home = new LogForwarderHome())
            {
                string[] online = (string[])home.Run("EditSourceAndTest", Source, "1", "");
                Assert.Equal(new[] { "Odbc", Source, "sa", TestDb.Password, "True" }, new[] { online[0], online[1], online[2], online[3], online[4] });

                home.WriteDataSource("wrong-password");
                string[] offline = (string[])home.Run("EditSourceAndTest", Source, "1", "");
                Assert.Equal("False", offline[4]);
                Assert.NotEqual("", offline[5]);
            }
        }

        [Fact]
        public void EditSource_SqlLoginIsSavedEncryptedAndConnects()
        {
            using (LogForwarderHome home = new LogForwarderHome())
            {
                string server = "127.0.0.1," + TestDb.Port;
                string[] result = (string[])home.Run("EditSourceAndTest", server, "2", TestDb.Password);

                Assert.Equal(new[] { "Sql", server, "sa", TestDb.Password, "True" }, new[] { result[0], result[1], result[2], result[3], result[4] });
                string profile = File.ReadAllText(Path.Combine(home.Home, "LogForwarder", "profiles", server + ".ini"));
                Assert.Contains("save_password=1", profile);
                Assert.DoesNotContain(TestDb.Password, profile);
            }
        }

        /// <summary>
        /// What Start (and Close) check before they go on: an IPv4 receiver that is neither 0.0.0.0
        /// nor broadcast, and a port of 1-65535; each refusal shows its message.
        /// </summary>
        [Fact]
        public void Validation_RefusesBadReceiverAddressOrPortWithItsMessage()
        {
            TestDisplay.Ensure();
            using (LogForwarderHome home = new LogForwarderHome())
            {
                Assert.Equal(new[] { "True", "" }, (string[])home.Run("VerifyReceiver", "127.0.0.1", "514"));
                Assert.Equal(new[] { "False", "Type a valid IPv4 address." }, (string[])home.Run("VerifyReceiver", "300.1.1.1", "514"));
                Assert.Equal(new[] { "False", "Type a valid IPv4 address." }, (string[])home.Run("VerifyReceiver", "255.255.255.255", "514"));
                Assert.Equal(new[] { "False", "Type a valid port number[1 - 65535]. The default is 514." }, (string[])home.Run("VerifyReceiver", "127.0.0.1", "0"));
                Assert.Equal(new[] { "False", "Type a valid port number. The default is 514." }, (string[])home.Run("VerifyReceiver", "127.0.0.1", "5l4"));
            }
        }

        [Fact]
        public void StartStop_AddsAndRemovesTheProcessManagerEntry()
        {
            using (LogForwarderHome home = new LogForwarderHome())
            {
                string[] steps = (string[])home.Run("ProcessManagerEntry", home.Home);

                Assert.Equal("False", steps[0]);
                Assert.Contains("<Process Order=\"1\" ID=\"ID_LOG_FORWARDER\" Filename=\"LogForwarder.exe\" WaitingTime=\"0\" Priority=\"NORMAL_PRIORITY_CLASS\" />", steps[1]);
                Assert.Equal("True", steps[2]);
                Assert.DoesNotContain("ID_LOG_FORWARDER", steps[3]);
            }
        }

        [Fact]
        public void Ipc_AnswersPidAndShutdownSetsTheExitEvent()
        {
            using (LogForwarderHome home = new LogForwarderHome())
            {
                string[] replies = (string[])home.Run("Ipc");

                Assert.Equal(new[] { "False", "RESPONSE_PID", System.Diagnostics.Process.GetCurrentProcess().Id.ToString(), "0", "RESPONSE_SHUTDOWN", "True" }, replies);
            }
        }

        [Fact]
        public void ServiceRestart_FailingEndsQuietlyAndFreesStartAndStop()
        {
            TestDisplay.Ensure();
            using (LogForwarderHome home = new LogForwarderHome())
            {
                Assert.Equal("True", (string)home.Run("RestartWithoutTheService"));
            }
        }

        private static void AssertUtcNow(string value)
        {
            DateTime t = DateTime.ParseExact(value, "yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            Assert.True(Math.Abs((t - DateTime.UtcNow).TotalMinutes) < 2, value);
        }

        /// <summary>Two audit rows of one user; returns their LogIDs.</summary>
        private static int[] InsertAuditRows(string user)
        {
            TestDb.Execute("INSERT INTO tb_AuditLog (LogTime, UserName, SourceIP, Action, Result) VALUES ('2026-02-03 04:05:06', @u, '10.1.2.3', 'Logon', 1)", "@u", user);
            TestDb.Execute("INSERT INTO tb_AuditLog (LogTime, UserName, SourceIP, Action, Result) VALUES ('2026-02-03 04:05:06', @u, '10.1.2.3', 'Log=off', 0)", "@u", user);
            DataTable rows = TestDb.Table("SELECT LogID FROM tb_AuditLog WHERE UserName = @u ORDER BY LogID", "@u", user);
            return new[] { Convert.ToInt32(rows.Rows[0][0]), Convert.ToInt32(rows.Rows[1][0]) };
        }

        // ---- run in the program's domain ---------------------------------------------------------

        /// <summary>
        /// One round of the AuditLog task as the worker runs it, from cursor LogID = afterLogId, to a
        /// UDP receiver (or to its port once closed); returns the datagrams and then the LogID
        /// cursor the profile holds.
        /// </summary>
        internal static string[] ForwardAuditLog(bool cef, int afterLogId, int commitCount, bool receiverGone)
        {
            Form1.IsCEFFormatSupportted = cef;
            Form1.IsPassingPingAction = true;
            EventInfoINI events = LoadEvents();
            DataSrcProfile profile = LoadProfile(events, "AuditLog", "LogID", afterLogId.ToString());

            QueryTaskItem task = new QueryTaskItem(events.InfoList.Find(i => i.SectionName == "AuditLog"), profile.FindEventSetting("AuditLog"));
            List<string> sent = new List<string>();
            using (UdpClient receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                dbConnectInfo db = new dbConnectInfo();
                db.Type = dbType.Odbc;
                LogForwarder.Utilities.Utilities.GetDbConfigInfo(ref db);
                LogServerInfo server = new LogServerInfo();
                server.StrBindIp = "127.0.0.1";
                server.StrDestIp = "127.0.0.1";
                server.Port = ((IPEndPoint)receiver.Client.LocalEndPoint).Port;
                server.Host = CMConfiguration.GetCMWebAddress();
                task.DbInfo = db;
                task.LogServInfo = server;
                task.Facility = 16;
                task.Severity = 6;
                task.LogCommitCount = commitCount;
                if (receiverGone) receiver.Client.Close();

                task.Do(NotStopped);

                try
                {
                    while (!receiverGone)
                    {
                        receiver.Client.ReceiveTimeout = 1000;
                        IPEndPoint from = null;
                        sent.Add(Encoding.UTF8.GetString(receiver.Receive(ref from)));
                    }
                }
                catch (SocketException)
                {
                }
            }
            string cursor = string.Empty;
            new DataSrcProfile(Source).GetValue("AuditLog", "LogID", ref cursor);
            sent.Add(cursor);
            return sent.ToArray();
        }

        /// <summary>
        /// Form1.UpdateProfileParam (start-up, or Reset) on stored cursors AuditLog LogID=57 and
        /// TimeStamp unreadable, SystemEvent id blank, and a time-cursor event stored in UTC, with
        /// local time UTC+8; returns the four values the profile then holds.
        /// </summary>
        internal static string[] UpdateCursors(bool reset)
        {
            File.AppendAllText(ConfigINI.WorkingDir + "\\events.ini", "\n[TimeEvent]\ntype=3\nevent_id=300\nname=Time Event\nparam=LastTime\n");
            object cache = typeof(TimeZoneInfo).GetField("s_cachedData", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            TimeZoneInfo local = TimeZoneInfo.Local;
            cache.GetType().GetField("_localTimeZone", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(cache, TimeZoneInfo.CreateCustomTimeZone("UTC+8", TimeSpan.FromHours(8), "UTC+8", "UTC+8"));

            EventInfoINI events = LoadEvents();
            new DataSrcProfile(Source).GetAllEventSetting(events.InfoList);
            DataSrcProfile stored = new DataSrcProfile(Source);
            stored.SetValue("AuditLog", "LogID", "57");
            stored.SetValue("AuditLog", "TimeStamp", "not a time");
            stored.SetValue("SystemEvent", "id", "");
            stored.SetValue("TimeEvent", "LastTime", "2020-01-02T03:04:00.000Z");
            DataSrcProfile profile = new DataSrcProfile(Source);
            profile.GetAllEventSetting(events.InfoList);

            Form1 form = WindowlessForm1(events, profile);
            typeof(Form1).GetMethod("UpdateProfileParam", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { reset });

            DataSrcProfile after = new DataSrcProfile(Source);
            string[] values = new string[4];
            after.GetValue("AuditLog", "LogID", ref values[0]);
            after.GetValue("AuditLog", "TimeStamp", ref values[1]);
            after.GetValue("SystemEvent", "id", ref values[2]);
            after.GetValue("TimeEvent", "LastTime", ref values[3]);
            return values;
        }

        /// <summary>
        /// The data-source dialog's OK (DataSrcDialog.SaveCreateProfile), then Form1 reading the
        /// profile back and testing the connection as Refresh does: type, server or DSN, login,
        /// password, online, message.
        /// </summary>
        internal static string[] EditSourceAndTest(string source, string type, string password)
        {
            Assert.True(DataSrcDialog.SaveCreateProfile(source, type, password != "", TestDb.DatabaseName, "sa", password));
            Form1 form = WindowlessForm1(LoadEvents(), new DataSrcProfile(source));
            dbConnectInfo info = new dbConnectInfo();
            object[] args = { info };
            bool read = (bool)typeof(Form1).GetMethod("GetDBInfoFromCFG", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
            args = new object[] { info };
            bool online = read && (bool)typeof(Form1).GetMethod("CheckDBConnection", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
            return new[] { info.Type.ToString(), info.Type == dbType.Sql ? info.Server_name : info.Dsn, info.Uid, info.Pwd, online.ToString(), info.Msg ?? "" };
        }

        /// <summary>
        /// What Start and Stop do to ProcessManager.xml: entry present before, file after adding,
        /// entry present after adding, file after removing.
        /// </summary>
        internal static string[] ProcessManagerEntry(string root)
        {
            string file = LocalStringTable.LOGFORWARDER_ProcessManagerXML;
            ProcessManagerXMLProcessor start = new ProcessManagerXMLProcessor();
            start.CMRootPath = root;
            string before = start.IsXMLNodeExist(file).ToString();
            start.CreateXMLNode(file, new ProcessInfo());
            string added = File.ReadAllText(Path.Combine(root, file));

            ProcessManagerXMLProcessor stop = new ProcessManagerXMLProcessor();
            stop.CMRootPath = root;
            string present = stop.IsXMLNodeExist(file).ToString();
            stop.RemoveXMLNode(file);
            return new[] { before, added, present, File.ReadAllText(Path.Combine(root, file)) };
        }

        /// <summary>
        /// The background copy's IPC handler, asked as the process manager asks: exit event set
        /// before it listens, the CMD_PID reply, the CMD_SHUTDOWN reply and the exit event after.
        /// </summary>
        internal static string[] Ipc()
        {
            ManualResetEvent exit = new ManualResetEvent(true);
            new LogForwarder.IPCMessageHandler.IPCMessageHandler(exit);
            List<string> replies = new List<string> { exit.WaitOne(0).ToString() };
            IPCClient client = new IPCClient("127.0.0.1", "ID_LOG_FORWARDER", int.Parse(File.ReadAllText("LogForwarderPort.txt").Trim()));

            IPCBufferReader pid = Ask(client, SystemInternalMessage.CMD_PID);
            replies.Add(((SystemInternalMessage)pid.PopInt16()).ToString());
            replies.Add(pid.PopUInt32().ToString());
            replies.Add(pid.PopUInt32().ToString());

            replies.Add(((SystemInternalMessage)Ask(client, SystemInternalMessage.CMD_SHUTDOWN).PopInt16()).ToString());
            replies.Add(exit.WaitOne(0).ToString());
            return replies.ToArray();
        }

        /// <summary>
        /// Form1's service restart (its own thread's body, run here) with no CALLEDOR service
        /// installed; returns whether Start and Stop are allowed again.
        /// </summary>
        internal static string RestartWithoutTheService()
        {
            using (Form1 form = new Form1())
            {
                typeof(Form1).GetMethod("RestartCM", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
                return typeof(Form1).GetField("m_hasCMServiceRestarted", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form).ToString();
            }
        }

        /// <summary>
        /// Form1's receiver check on a window (not shown) with the given address and port, without
        /// the ping; message boxes it shows are read and closed. Returns the result and the messages.
        /// </summary>
        internal static string[] VerifyReceiver(string ip, string port)
        {
            using (Form1 form = new Form1())
            using (System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer())
            {
                ((System.Windows.Forms.TextBox)typeof(Form1).GetField("textBoxIP", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).Text = ip;
                ((System.Windows.Forms.TextBox)typeof(Form1).GetField("textBoxPort", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).Text = port;
                List<string> shown = new List<string>();
                closer.Interval = 100;
                closer.Tick += delegate
                {
                    foreach (System.Windows.Forms.Form box in System.Windows.Forms.Application.OpenForms)
                    {
                        if (box == form)
                            continue;
                        shown.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                        box.Close();
                        break;
                    }
                };
                closer.Start();
                bool ok = (bool)typeof(Form1).GetMethod("VerifyLogReceiverSettings", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { false });
                return new[] { ok.ToString(), string.Join("|", shown) };
            }
        }

        private static IPCBufferReader Ask(IPCClient client, SystemInternalMessage message)
        {
            using (StreamBuffer request = new StreamBuffer())
            {
                request.AddInt16((short)message);
                return new IPCBufferReader(client.Send(request));
            }
        }

        private static bool NotStopped()
        {
            return false;
        }

        private static EventInfoINI LoadEvents()
        {
            EventInfoINI events = new EventInfoINI();
            events.GetAllEventInfo();
            return events;
        }

        /// <summary>The source profile with its event sections, one cursor set first.</summary>
        private static DataSrcProfile LoadProfile(EventInfoINI events, string section, string key, string value)
        {
            new DataSrcProfile(Source).GetAllEventSetting(events.InfoList);
            new DataSrcProfile(Source).SetValue(section, key, value);
            DataSrcProfile profile = new DataSrcProfile(Source);
            profile.GetAllEventSetting(events.InfoList);
            return profile;
        }

        /// <summary>A Form1 whose constructor has not run (no window), with its INI objects set.</summary>
        private static Form1 WindowlessForm1(EventInfoINI events, DataSrcProfile profile)
        {
            Form1 form = (Form1)FormatterServices.GetUninitializedObject(typeof(Form1));
            typeof(Form1).GetField("event_ini", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, events);
            typeof(Form1).GetField("data_src_profile", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, profile);
            return form;
        }
    }
}
