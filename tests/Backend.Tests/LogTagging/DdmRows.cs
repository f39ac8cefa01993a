using System;

namespace Backend.Tests.LogTagging
{
    /// <summary>
    /// Rows the 006 tests make: detection logs and IP geography.
    /// </summary>
    internal static class DdmRows
    {
        public static void Countries()
        {
            // 198.51.100.0/24 and 203.0.113.0/24 as numbers.
            TestDb.Execute("DELETE FROM tb_DDM_IPCountry WHERE IPFrom IN (3325256704, 3405803776)");
            TestDb.Execute("INSERT INTO tb_DDM_IPCountry (IPFrom, IPTo, CountryName) VALUES (3325256704, 3325256959, 'Netherlands')");
            TestDb.Execute("INSERT INTO tb_DDM_IPCountry (IPFrom, IPTo, CountryName) VALUES (3405803776, 3405804031, 'Japan')");
        }

        public static long WebLog(string interestedIP, string peerIP, string url, int severity)
        {
            // DomainName is taken from the URL's host, so callers pass only the URL.
            TestDb.Execute("INSERT INTO tb_WebDetectionLog (LoggedBy, SLF_InterestedIP, SLF_PeerIP, URL, DomainName, ECE_SeverityCode, URLDetectionType) " +
                "VALUES ('ddi-test', @ip, @peer, @url, @domain, @severity, 1)",
                "@ip", interestedIP, "@peer", peerIP, "@url", url, "@domain", new Uri(url).Host, "@severity", severity);
            // MAX(ID) is the row just inserted only while nothing else writes the table; the
            // LogTagging collection keeps these tests from running together.
            return Convert.ToInt64(TestDb.Scalar("SELECT MAX(ID) FROM tb_WebDetectionLog"));
        }

        public static long MailLog(string instanceID, string subject, string relayIP, int severity)
        {
            TestDb.Execute("INSERT INTO tb_MessageDetectionlog (LoggedBy, SLF_InstanceID, SLF_Sender, SLF_Recipient, SLF_Subject, SLF_RelayServerIP, SLF_SeverityLevel) " +
                "VALUES ('ddei-test', @id, 'billing@example.net', 'ap@example.com', @subject, @relay, @severity)",
                "@id", instanceID, "@subject", subject, "@relay", relayIP, "@severity", severity);
            return Convert.ToInt64(TestDb.Scalar("SELECT MAX(ID) FROM tb_MessageDetectionlog"));
        }
    }
}
