/*
 * Lets the user choose a data source, test it and save it to the profile named in config.ini.
 * Index 0 of cboSrcType is a locally configured ODBC source read through
 * Utilities.GetDbConfigInfo, and index 1 is a SQL Server entered in the text boxes. Load reads the
 * current profile, then ends on index 0 with the combo disabled. Changing the index turns the
 * inputs on or off and fills them from the profile. OK writes config.ini and the profile, and only
 * then closes the dialog through the hidden btnRealOK.
 */
using System;
using System.Data;
using System.Windows.Forms;
using LogForwarder.Config;
using LogForwarder.Utilities;

namespace LogForwarder
{
    public partial class DataSrcDialog : Form
    {
        /// <summary>
        /// Fetched from the ConfigINI singleton in Load and in btnOK_Click.
        /// </summary>
        private ConfigINI config_ini = null;
        /// <summary>
        /// Replaced in Load by the profile named in config.ini. RenderCustomizedSrc reads from it,
        /// so it must be set before index 1 is selected.
        /// </summary>
        private DataSrcProfile data_src_profile = null;

        public DataSrcDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The dialog reads and writes the profile named in config.ini itself (DataSrcDialog_Load, btnOK_Click).
        /// </summary>
        internal DataSrcDialog(DataSrcProfile profile) : this()
        {
            data_src_profile = profile;
        }

        /// <summary>
        /// Empty fields are checked only for the SQL entry; for the ODBC entry, GetDBInfo supplies
        /// the settings. The message reports success or failure, and on failure it adds Msg.
        /// </summary>
        private void btnTest_Click(object sender, EventArgs e)
        {
            if ((1 == cboSrcType.SelectedIndex) && (false == checkInput()))
                return;

            bool bRet = false;
            DataProvider.dbConnectInfo dbInfo = new DataProvider.dbConnectInfo();

            bRet = GetDBInfo(ref dbInfo);
            if(bRet)
                bRet = CheckDBConnection(ref dbInfo);

            string strRes = "Database connected... ";
            if (bRet)
            {
                strRes += "succeed.";
            }
            else
            {
                strRes = strRes + "failed.\n" + dbInfo.Msg;
            }
            MessageBox.Show(strRes);
        }

        /// <summary>
        /// All four SQL fields must be non-empty; a field holding only whitespace passes.
        /// </summary>
        private bool checkInput()
        {
            if ((textServName.Text == "") || (textDBName.Text == "") ||
               (textLoginId.Text == "") || (mkTextPassword.Text == ""))
            {
                MessageBox.Show("Input data can not be empty.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Dispatches on the Type set by GetDBInfo. Unknown, which means no entry is selected,
        /// fails without a connection attempt.
        /// </summary>
        private bool CheckDBConnection(ref DataProvider.dbConnectInfo dbInfo)
        {
            bool bRet = false;

            switch (dbInfo.Type)
            {
                case DataProvider.dbType.Odbc:
                    bRet = DataProvider.OdbcDbProvider.TestConnection(ref dbInfo);
                    break;
                case DataProvider.dbType.Sql:
                    bRet = DataProvider.SqlDbProvider.TestConnection(ref dbInfo);
                    break;
                case DataProvider.dbType.Unknown:
                default:
                    bRet = false;
                    break;
            }
            return bRet;
        }

        /// <summary>
        /// Index 1 copies the four text boxes into a Sql entry. Index 0 marks the entry Odbc and
        /// lets GetDbConfigInfo fill it and decide the result. With no selection it returns false
        /// and Type stays Unknown.
        /// </summary>
        private bool GetDBInfo(ref DataProvider.dbConnectInfo dbInfo)
        {
            bool bRet = false;
            Form1.DebugLog.DebugFormat("===> Function : GetDBInfo : selected index : {0}", cboSrcType.SelectedIndex);

            if (1 == cboSrcType.SelectedIndex)
            {
                dbInfo.Type = DataProvider.dbType.Sql;
                dbInfo.Server_name = textServName.Text;
                dbInfo.Db_name = textDBName.Text;
                dbInfo.Uid = textLoginId.Text;
                dbInfo.Pwd = mkTextPassword.Text;
                bRet = true;
            }
            else if (0 == cboSrcType.SelectedIndex)
            {
                bRet = true;
                dbInfo.Type = DataProvider.dbType.Odbc;
                bRet = Utilities.Utilities.GetDbConfigInfo(ref dbInfo);
            }

            return bRet;
        }

        /// <summary>
        /// Index 0 saves the ODBC DSN as both the config.ini source name and the profile name, with
        /// type "1" and no credentials. Otherwise the server name is used, and type "2" is saved
        /// with the entered database, login and password.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            config_ini = GenericSingleton<ConfigINI>.GetInstance();

            if (0 == cboSrcType.SelectedIndex)
            {
                DataProvider.dbConnectInfo dbInfo = new DataProvider.dbConnectInfo();
                GetDBInfo(ref dbInfo);

                config_ini.SetValue("source", "source_name", dbInfo.Dsn);
                if (false == SaveCreateProfile(dbInfo.Dsn, "1", false, "", "", ""))
                    return;
            }
            else
            {
                if (false == checkInput())
                    return;


                {
                    config_ini.SetValue("source", "source_name", textServName.Text);

                    // The password is passed only when checkPassword is checked; the designer
                    // starts that box checked and disabled.
                    if (
                        false
                        ==
                        SaveCreateProfile(textServName.Text, "2",
                           checkPassword.Checked,
                           textDBName.Text,
                           textLoginId.Text, checkPassword.Checked ? mkTextPassword.Text : "")
                        )
                        return;
                }
            }
            // btnRealOK carries DialogResult.OK but starts disabled, so the dialog closes with OK
            // only after the save steps above have succeeded.
            this.btnRealOK.Enabled = true;
            this.btnRealOK.PerformClick();
        }

        /// <summary>
        /// Writes only into an existing profile file; if the file is missing, a message is shown
        /// and false is returned. The password goes through EncryptStr, and Load and
        /// RenderCustomizedSrc read the same keys back.
        /// </summary>
        public static bool SaveCreateProfile(string srcName, string srcType, bool bSavePwd,
            string dbName, string loginId, string pwd)
        {
            bool bRet = false;
            DataSrcProfile dataSrcProfile = new DataSrcProfile(srcName);

            bRet = dataSrcProfile.IsFileExist();
            if (bRet)
            {
                AlmeZo.CALLEDOR.Utilities.WebUtilities.EncryptDecrypt encDec = new AlmeZo.CALLEDOR.Utilities.WebUtilities.EncryptDecrypt();

                dataSrcProfile.SetValue("source", "src_type", srcType);
                dataSrcProfile.SetValue("source", "save_password", bSavePwd ? "1" : "0");
                dataSrcProfile.SetValue("source", "server", srcName);
                dataSrcProfile.SetValue("source", "database", dbName);
                dataSrcProfile.SetValue("source", "login_id", loginId);
                dataSrcProfile.SetValue("source", "password", encDec.EncryptStr(pwd));
            }
            else
                MessageBox.Show(string.Format("can not save data source profile. name = {0}.", srcName));

            return bRet;
        }

        /// <summary>
        /// src_type 2 maps to index 1 and src_type 1 to index 0, then the combo is set to 0 and
        /// disabled. Each index change raises SelectedIndexChanged, so selecting 1 here fills the
        /// text boxes from the profile before the switch to 0 disables them.
        /// </summary>
        private void DataSrcDialog_Load(object sender, EventArgs e)
        {
            string strSrcName = "";

            config_ini = GenericSingleton<ConfigINI>.GetInstance();
            config_ini.GetValue("source", "source_name", ref strSrcName);

            data_src_profile = new DataSrcProfile(strSrcName);
            if (data_src_profile.IsFileExist())
            {
                int type = 0;
                data_src_profile.GetIntValue("source", "src_type", ref type);

                if (type == 2)
                {
                    cboSrcType.SelectedIndex = 1;
                }
                else if (type == 1)
                {
                    cboSrcType.SelectedIndex = 0;
                }
                else
                {
                    cboSrcType.SelectedIndex = 1;
                }
            }
            cboSrcType.SelectedIndex = 0;
            cboSrcType.Enabled = false;
        }

        /// <summary>
        /// Index 0 is already selected when the handler calls this, so setting it again raises no
        /// further change event.
        /// </summary>
        private void RenderCalledorSrc()
        {
            cboSrcType.SelectedIndex = 0;
        }

        /// <summary>
        /// The password box is filled, after decryption, only when save_password is 1; otherwise it
        /// keeps its previous text. When called at index 1, setting 1 again raises no new event.
        /// </summary>
        private void RenderCustomizedSrc()
        {
            string strServName = "";
            string strDBName = "";
            string strLoginId = "";
            string strPassWord = "";
            int checkpwd = 0;

            data_src_profile.GetIntValue("source", "save_password", ref checkpwd);
            data_src_profile.GetValue("source", "server", ref strServName);
            data_src_profile.GetValue("source", "database", ref strDBName);
            data_src_profile.GetValue("source", "login_id", ref strLoginId);
            data_src_profile.GetValue("source", "password", ref strPassWord);

            AlmeZo.CALLEDOR.Utilities.WebUtilities.EncryptDecrypt encDec = new AlmeZo.CALLEDOR.Utilities.WebUtilities.EncryptDecrypt();

            cboSrcType.SelectedIndex = 1;
            textServName.Text = strServName;
            textDBName.Text = strDBName;
            textLoginId.Text = strLoginId;
            if (1 == checkpwd)
            {
                checkPassword.Checked = true;
                mkTextPassword.Text = encDec.DecryptStr(strPassWord);
            }
        }

        /// <summary>
        /// Any index other than 0 enables the inputs and loads the saved SQL settings.
        /// </summary>
        private void cboSrcType_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (0 == cboSrcType.SelectedIndex)
            {
                EnableAllInput(false);
                RenderCalledorSrc();
            }
            else
            {
                EnableAllInput(true);
                RenderCustomizedSrc();
            }
        }

        /// <summary>
        /// Leaves the combo and checkPassword unchanged.
        /// </summary>
        private void EnableAllInput(bool enabled)
        {
            textServName.Enabled = enabled;
            textDBName.Enabled = enabled;
            textLoginId.Enabled = enabled;
            mkTextPassword.Enabled = enabled;
        }

    }
}
