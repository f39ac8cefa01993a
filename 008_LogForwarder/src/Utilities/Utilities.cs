/*
 * Static helpers for file checks and database settings. GetDbConfigInfo reads DataSource.xml in
 * the CM home folder and takes the first /DataSource/Source element. It fills the caller's
 * dbConnectInfo with that element's Name as DSN, ID as user and the decrypted Password.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml.XPath;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using LogForwarder.DataProvider;
using System.Management;

namespace LogForwarder.Utilities
{
    internal class Utilities
    {
        /// <summary>
        /// Check file exist or not.
        /// </summary>
        /// <param name="strPath">Path with filename</param>
        /// <returns>true:if exist</returns>
        public static bool CheckFileExist(string strPath)
        {
            Form1.DebugLog.DebugFormat("Ini file : {0}", strPath);
            // A null path counts as missing and never reaches File.Exists.
            if (strPath != null)
                return File.Exists(strPath);
            else
                return false;
        }

        /// <summary>
        /// Decrypt Password and get DB connect informations.
        /// </summary>
        /// <param name="info">DB connect informations</param>
        /// <returns></returns>
        static public bool GetDbConfigInfo(ref dbConnectInfo info)
        {
            Form1.DebugLog.DebugFormat("===> Function : GetDbConfigInfo");
            string dsn, uid, pwd, tmp_path;
            XPathDocument x;

            EncryptDecrypt ed = new EncryptDecrypt();
            tmp_path = Config.CMConfiguration.GetCMHomePath();
            Form1.DebugLog.DebugFormat("CALLEDOR home path : {0}", tmp_path);

            // Only loading the file is guarded: on failure the exception text goes into info.Msg,
            // false is returned, and the other fields are left untouched.
            try
            {
                x = new XPathDocument(tmp_path + @"\DataSource.xml");
            }
            catch (Exception ex)
            {
                info.Msg = ex.ToString();
                Form1.DebugLog.DebugFormat("Error : {0}", info.Msg);
                return false;
            }
            XPathNavigator nav = x.CreateNavigator();

            // A file without a /DataSource/Source element leaves nav null, so the GetAttribute
            // calls below throw; attributes that are missing come back as empty strings.
            nav = nav.SelectSingleNode(@"/DataSource/Source");
            dsn = nav.GetAttribute(@"Name", ""); //String
            uid = nav.GetAttribute(@"ID", ""); //String
            pwd = ed.NewDecryptStr(nav.GetAttribute(@"Password", ""));
            // Only the DSN and user name are logged; the decrypted password is not.
            Form1.DebugLog.DebugFormat("DSN : {0}, User : {1}", dsn, uid);

            //fill in dbConnectInfo
            info.Dsn = dsn;
            info.Uid = uid;
            info.Pwd = pwd;

            return true;
        }
    }
}
