/*
 * Polls a TempProfiles folder under the install path for uploaded profile zip archives and
 * installs what they contain. ProfileMergeTaskMonitor drives one pass in a fixed order. It unpacks
 * each zip into a folder of the same name, copies .gif icons to the web UI icon folder, and moves
 * each unpacked profile to ProductClass\<type>\P<target>_M<menu>_L<lang>. It then inserts
 * localisation rows for profiles in the configured language and moves the zips to
 * TempProfileBackup. If any folder was newly moved, it sends an IPC request to the local command
 * processor and, on a zero reply, syncs the L10n table. Static fields cache the server GUID,
 * install path and language across calls, and SetConnectionPool must run first because every
 * database lookup uses the shared pool.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using AlmeZo.CALLEDOR.Utilities.DB;
using System.Data.SqlClient;
using log4net;
using AlmeZo.CALLEDOR.Utilities.IPC;
using Microsoft.Win32;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;

namespace AlmeZo.CALLEDOR.sCloudProcessor.OfflineBatch
{
    /// <summary>
    /// Instance methods keep no per-instance state; the cached GUID, path, language and pool are
    /// static, so every instance shares them.
    /// </summary>
    public class ProfileMergeHandler
    {
        /// <summary>
        /// Product  Information 
        /// </summary>
        private class ProductInfo
        {
            /// <summary>
            /// Search  the Product  ID 
            /// </summary>
            private string m_ProductID;

            /// <summary>
            ///  Search the Product String Name
            /// </summary>
            private string m_ProductSymbolicName;

            /// <summary>
            /// Search the Product Display Name
            /// </summary>
            private string m_ProductDisplayName;


            /// <summary>
            /// The second argument is the display name and the third the symbolic name;
            /// GetAllFolderName passes the Type read from ProductInfo.xml as the symbolic name.
            /// </summary>
            public ProductInfo(string strProductID, string strProductName, string strSymbolicName)
            {
                this.m_ProductID = strProductID;
                this.m_ProductDisplayName = strProductName;
                this.m_ProductSymbolicName = strSymbolicName;
            }

            public string ProductID
            {
                set { this.m_ProductID = value; }
                get { return m_ProductID; }
            }

            public string ProductSymbolicName
            {
                set { this.m_ProductSymbolicName = value; }
                get { return m_ProductSymbolicName; }
            }

            public string ProductDisplayName
            {
                set { this.m_ProductDisplayName = value; }
                get { return m_ProductDisplayName; }
            }

        }

        /// <summary>
        /// AP_FILE_RECEIVED_NOTIFY evaluates to 351 + 0 = 351, the same number SendIPC writes as a
        /// literal command code.
        /// </summary>
        public enum Cmd : int
        {
            //Group5 from 351
            TMI_MSG_GROUP5_BASE = 351,
            AP_FILE_RECEIVED_NOTIFY = TMI_MSG_GROUP5_BASE + 0,
        };

        private static readonly ILog m_log = LogManager.GetLogger(typeof(ProfileMergeHandler));

        /// <summary>
        /// Empty means not loaded yet; the monitor fills it on first use and keeps it for later
        /// passes, and PropareMsgContent reads it.
        /// </summary>
        private static string m_strCMGuid = "";

        /// <summary>
        /// Folder names such as TempProfiles and ProductClass are appended with no separator, so
        /// the stored value must already end with one.
        /// </summary>
        private static string m_strInstallPath = "";

        private static string m_strCMLanguage = "";

        /* The DB Connection Pool */
        private static IConnectionPool m_dbConnPool;
        /// <summary>
        /// Must be called before the first ProfileMergeTaskMonitor call, since every database
        /// helper below takes connections from m_dbConnPool.
        /// </summary>
        public static void SetConnectionPool(TmConnectionPool connPool)
        {
            m_dbConnPool = connPool;
            m_log.Info("ProfileMergeHandler: Set connection pool.");
        }

        /// <summary>
        /// Runs one merge pass and returns true whenever it completes; database and lookup failures
        /// are rethrown instead of being reported through the return value. Unzipping must come
        /// before the icon copy and folder move, which scan the extracted folders, and the backup
        /// must come last so the extracted folders are already gone.
        /// </summary>
        public bool ProfileMergeTaskMonitor()
        {
            bool bSendIPCReqeust = false;

            // Retried on each pass while empty, so a missing GUID row is looked up again next time
            // instead of being cached.
            if ( m_strCMGuid.Length == 0)
            {
                m_strCMGuid  = GetCALLEDORServerGuid();
            }

            if (m_strInstallPath.Length == 0)
            {
                m_strInstallPath = GetCALLEDORInstallPath();
            }

			if ( m_strCMLanguage.Length == 0)
			{
				// Registry.GetValue returns the en_US default when the value is absent from an
				// existing key.
				m_strCMLanguage = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\AlmeZo\TVCS\", "Language", "en_US");
			}
			
            // With an install path of C:\App\ this gives C:\App\TempProfiles.
            string strRootProfilePath = string.Format("{0}{1}", m_strInstallPath, "TempProfiles");
            if (!Directory.Exists(strRootProfilePath))
            {
                m_log.DebugFormat("Create TempProfiles : {0}", strRootProfilePath);
                Directory.CreateDirectory(strRootProfilePath);
            }

            DirectoryInfo profilesPath = new DirectoryInfo(strRootProfilePath);

            List<ProductInfo> productInfos = new List<ProductInfo>(); 
            // Profile Path exists Profiles 
            if (profilesPath.GetFiles().Length > 0)
            {
                // GetFiles lists only top-level files, so this count covers the zips and any other
                // loose files but not previously extracted subfolders.
                m_log.DebugFormat(" There are {0} Profiles need to be merged.", profilesPath.GetFiles().Length);
                // Extract Zip file
                foreach (FileInfo fileInfo in profilesPath.GetFiles())
                {
                    // The extension is lower-cased first, so A.ZIP also qualifies; A.zip is
                    // unpacked into TempProfiles\A.
                    if (fileInfo.Extension.ToLower() == ".zip")
                    {
                        string strFileName = Path.GetFileNameWithoutExtension(fileInfo.Name);
                        string strZipName = string.Format("{0}\\{1}", strRootProfilePath, fileInfo.Name);

                        m_log.DebugFormat("Unzip File : {0}", strZipName);
                        // UnZip catches per-entry errors itself, so one bad entry does not stop
                        // the other archives.
                        UnZip(strZipName, strFileName);
                    }
                }

                // Move IMG to Panel UI
                CopyImgFile(strRootProfilePath);
 
                // Move subfolder
                GetAllFolderName(strRootProfilePath, ref productInfos, ref bSendIPCReqeust);
                // productInfos now holds only profiles whose language matched m_strCMLanguage, and
                // bSendIPCReqeust is true if at least one folder was moved into ProductClass.
                m_log.DebugFormat("Total Profile Count : {0}", productInfos.Count);
                foreach (ProductInfo proInfo in productInfos)
                {
                    m_log.DebugFormat("Product ID : {0}, Product Name : {1}, Product Symbolic Name : {2}", proInfo.ProductID, proInfo.ProductDisplayName, proInfo.ProductSymbolicName);
                    // An empty field means ProductInfo.xml had no Type, or the type was not found
                    // in StringTable.xml or IDMapping.xml; such products are logged and skipped.
                    if (proInfo.ProductID.Length > 0 && proInfo.ProductDisplayName.Length > 0 && proInfo.ProductSymbolicName.Length > 0)
                    {
                        try
                        {
                            // Each product takes its own pooled connection. A failure is rethrown
                            // and ends the pass, so later products are not inserted and
                            // BackupProfile does not run, leaving the zips in TempProfiles for the
                            // next pass.
                            using (IAutoConn autoConn = m_dbConnPool.GetConnection())
                            {
                                //Insert data to L10N Table
                                SqlCommand command = new SqlCommand("sp_InsertProductTypeIntoTMCML10N", autoConn.SqlConn);
                                command.CommandType = CommandType.StoredProcedure;
                                command.Parameters.Add("@cat", SqlDbType.Int).Value = 84;
                                // Convert.ToInt32 throws FormatException for a non-numeric ID
                                // attribute from IDMapping.xml, and that lands in the catch below.
                                command.Parameters.Add("@idmap", SqlDbType.Int).Value = Convert.ToInt32(proInfo.ProductID);
                                command.Parameters.Add("@sym", SqlDbType.VarChar, 128).Value = proInfo.ProductSymbolicName;
                                command.Parameters.Add("@displayName", SqlDbType.NVarChar, 2048).Value = proInfo.ProductDisplayName;
                                command.ExecuteNonQuery();
                            }
                        } 
                        catch (System.Exception ex)
                        {
                            m_log.ErrorFormat("ProfileMergeHandler: Update L10N table Fail.  Exception = {0}.", ex);
                            throw ex;
                        }
                    }
                    else
                        m_log.ErrorFormat("Can not find the product information.");
                } // end foreach (ProductInfo proInfo in productInfos)

                // Back the profiles 
                BackupProfile(strRootProfilePath);
            }

            //
            // Call the Panel UI Processor to merge profiles, only if there are some profiles to be merged
            //
            if (bSendIPCReqeust)
            {
                #region Send IPC to cmdHandlerFileHandling, and CALLEDOR will notify UI update & Manage tree update
                // This runs only when GetAllFolderName moved a folder; uploads whose destination
                // already existed were deleted and do not set the flag.
                m_log.DebugFormat("Before Send Profile Merged Task to cmdHandlerFileHandling");

                // The install path is queried again here. Because strFileName is empty, the IPC
                // carries only the folder path ending in a backslash, e.g. C:\App\TempProfiles\.
                string strPath = string.Format("{0}{1}\\", GetCALLEDORInstallPath(), "TempProfiles");
                string strFileName = ""; 

                string strMsg = PropareMsgContent();
                // GetCmdProcessorPort yields 0 when tb_ProcessInfo has no matching row.
                int iListenPort = GetCmdProcessorPort();

                // SendIPC returns true only when the first Int32 of the reply is 0.
                bool bUpdated = SendIPC(iListenPort, strPath, strFileName, strMsg);

                if (bUpdated)
                {
                    m_log.Debug(" Profile Merged Successfully !! ");
                    try
                    {
                        // The L10n table is synced only after a successful merge reply; a failure
                        // here is logged and rethrown.
                        L10nTable obj = new L10nTable("IDMapping.xml", "StringTable.xml");
                        using (IAutoConn autoConn = m_dbConnPool.GetConnection())
                        {
                            obj.Update(autoConn.SqlConn);
                        }
                    } 
                    catch (System.Exception ex)
                    {
                        m_log.ErrorFormat("ProfileMergeHandler: Sync L10n table Fail.  Exception = {0}.", ex);
                        throw ex;
                    }
                    m_log.Debug(" L10n Table Synced Successfully !! ");
                }
                else
                    m_log.Debug(" Profile Merge Failed !! ");
                #endregion
            }
            else
            {
                // This branch also covers passes that found files but moved no new folder.
                m_log.DebugFormat(" No Product Profile Needs to Be Merged !! ");
            }

            // Returns true even when nothing was merged or the IPC reply reported failure.
            return true;
        }

        /// <summary>
        /// Streams entries from the archive at strFileName into TempProfiles\strDestFileName.
        /// Directory entries, entries whose name contains ".ini" (case-sensitive, anywhere in the
        /// path) and entries that resolve outside that folder are skipped.
        /// </summary>
        private void UnZip(string strFileName,string strDestFileName)
        {
            m_log.Debug(" Begin UnZip File.");
            ZipInputStream zip_in = new ZipInputStream(File.OpenRead(strFileName));   //使用我们的stream类初始化。 

            ZipEntry entry;   //ZipEntry类用来表示Zip文件中的一个文件或目录。 
            while ((entry = zip_in.GetNextEntry()) != null)
            {


                // The folder is the same for every entry of the archive; CreateDirectory does
                // nothing when it already exists.
                string strExtractDirName = Path.Combine(m_strInstallPath + "TempProfiles", strDestFileName);
                m_log.DebugFormat("The extract Name is : {0}", strExtractDirName);

                // A directory entry ends in a slash, so its short name is empty and it is skipped
                // below; its folders are created on demand from the file paths instead.
                string strFileShortname = Path.GetFileName(entry.Name);
                if (strExtractDirName != "")
                {
                    Directory.CreateDirectory(strExtractDirName);
                }

                if (strFileShortname != String.Empty)
                {
                    if (entry.Name.IndexOf(".ini") < 0)
                    {
                        try
                        {
                            FileStream strm;
                            string strFinalDestDir = strExtractDirName + "\\" + entry.Name;
                            // Drops a space that directly follows a backslash, e.g. X\Dir\
                            // sub\a.xml becomes X\Dir\sub\a.xml.
                            strFinalDestDir = strFinalDestDir.Replace(@"\ ", @"\");
                            // GetFullPath resolves .. segments, so an entry such as ..\..\a.dll
                            // lands above the extract folder and is skipped; continue moves on to
                            // the next entry.
                            if (!IsPathInsideFolder(strExtractDirName, strFinalDestDir))
                            {
                                m_log.ErrorFormat("ProfileMergeHandler: Skip zip entry outside of extract folder : {0}", entry.Name);
                                continue;
                            }
                            // Entries may sit in nested folders, so the parent of each file is
                            // created before the file itself.
                            string strRealDestDir = System.IO.Path.GetDirectoryName(strFinalDestDir);
                            if (!Directory.Exists(strRealDestDir))
                                Directory.CreateDirectory(strRealDestDir);

                            strm = File.Create(strFinalDestDir);
                            // Copies the current entry in 2048-byte chunks; ZipInputStream.Read
                            // returns 0 at the end of the current entry, not the end of the
                            // archive.
                            int size = 2048;
                            byte[] data = new byte[2048];
                            while (true)
                            {
                                size = zip_in.Read(data, 0, data.Length);
                                if (size > 0)
                                {
                                    strm.Write(data, 0, size);
                                }
                                else
                                {
                                    break;
                                }
                            }
                            strm.Close();
                        }
                        catch (System.Exception ex)
                        {
                            m_log.ErrorFormat("ProfileMergeHandler: Unzip Product's Profile fail.  Exception = {0}.", ex);
                        }

                    }  // End if (entry.Name.IndexOf(".ini") < 0)
                }
            }//while () .End 

            // Closing the zip stream releases the archive file so BackupProfile can later move it.
            zip_in.Close();

            m_log.Debug(" End UnZip File.");
        }

        /// <summary>
        /// The separator appended to the base stops sibling prefixes from matching. With base
        /// C:\A\X, the path C:\A\X2\f starts with C:\A\X but not with C:\A\X\, so it is rejected.
        /// The base folder itself is not counted as inside. The comparison ignores case, as Windows
        /// paths do.
        /// </summary>
        private static bool IsPathInsideFolder(string strBaseDir, string strPath)
        {
            string strBase = Path.GetFullPath(strBaseDir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string strFull = Path.GetFullPath(strPath);
            return strFull.StartsWith(strBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Searches every subfolder, so icons from all extracted profiles go to one flat folder,
        /// and icons with the same name overwrite each other. The try surrounds the whole loop, so
        /// the first failed copy (e.g. a missing target folder) stops the copies that would follow
        /// it.
        /// </summary>
        private void CopyImgFile(string strFolderName)
        {
            DirectoryInfo TestDir = new DirectoryInfo(strFolderName);

            // Read Files
            FileInfo[] files = TestDir.GetFiles("*.gif", SearchOption.AllDirectories);

            // Copy Img to New UI Img Directory
            string strNewUIImgPath = string.Format("{0}WebUI\\WebApp\\TreeIcons\\Icons\\", m_strInstallPath);
            try
            {
                foreach (FileInfo file in files)
                {
                    file.CopyTo(strNewUIImgPath + file.Name, true); 
                }
            }
            catch (System.Exception ex)
            {
                m_log.ErrorFormat("Can not copy product icon to TreeIcons. Exception = {0}", ex);
            }
        }


        /// <summary>
        /// For each subfolder of TempProfiles, reads ProductInfo.xml to choose a target under
        /// ProductClass. A folder is moved only when its target does not exist yet; otherwise it is
        /// deleted, so an installed profile version is kept and the upload discarded. Folders
        /// without ProductInfo.xml, or whose target falls outside ProductClass, are deleted too.
        /// </summary>
        private void GetAllFolderName(string strFolderName, ref List<ProductInfo> productInfos, ref bool bSendIPCReqeust)
        {
            DirectoryInfo file = new DirectoryInfo(strFolderName);  
            DirectoryInfo[] fileInfo = file.GetDirectories();  
            foreach (DirectoryInfo dir in fileInfo)  
            {
                m_log.DebugFormat("Process : {0}", dir.Name);

                //Create new Directroey
                #region Create new directory.
                //Set Profile Path
                string strProPath = "";

                string strProduct = "";

                string strSubFolder = "";

                string strDestFolder = "";

                string tempLang = "";

                // Only the first match is read, because of the break at the end of the loop.
                FileInfo[] xmlFileInfo = dir.GetFiles("ProductInfo.xml");
                foreach (FileInfo file2 in xmlFileInfo)
                {
                    m_log.DebugFormat("Profile : {0}\\{1}", dir.FullName, file2.Name);

                    // Get  product information from xml file
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(string.Format("{0}\\{1}", dir.FullName, file2.Name));

                    strProduct = GetProductName(xmlDoc);
                    // For example TargetVersion 6.0, MenuVersion 1 and Language en_US give
                    // P6.0_M1_Len_US, and tempLang receives en_US.
                    strSubFolder = GetProMenLanString(xmlDoc, out tempLang);

                    // Set the target directory
                    strProPath = Path.Combine(m_strInstallPath + "ProductClass", strProduct);
                    // Path.Combine ignores empty parts, so an empty Type makes strProPath
                    // ProductClass itself, which the check below rejects.
                    strDestFolder = Path.Combine(m_strInstallPath + "ProductClass", strProduct, strSubFolder);
                    m_log.DebugFormat("Product : {0}, SubFolder:{1}", strProduct, strSubFolder);
                    string strProductClassPath = string.Format("{0}ProductClass", m_strInstallPath);
                    // Type and version text come from the uploaded XML, so a Type such as ..\x
                    // would point outside ProductClass; both targets are cleared in that case.
                    if (!IsPathInsideFolder(strProductClassPath, strProPath) || !IsPathInsideFolder(strProductClassPath, strDestFolder))
                    {
                        m_log.ErrorFormat("Profile target folder is outside of ProductClass : {0}", strDestFolder);
                        strProPath = "";
                        strDestFolder = "";
                    }
                    break;
                }
                #endregion Create new directory.

                // Empty when ProductInfo.xml was absent or its target was rejected; the folder is
                // then deleted.
                if (strProPath.Length > 0)
                {
                    if (!Directory.Exists(strProPath))
                        Directory.CreateDirectory(strProPath);

                    // This is an exact, case-sensitive match; profiles in other languages are
                    // still moved but add no L10N row.
                    if (tempLang == m_strCMLanguage)
                    {
                        #region Get Profile Language DisplayName and ProductID
                        string strProductID = "";
                        string strProDisplayName = "";

                        // Missing StringTable.xml or IDMapping.xml makes XmlDocument.Load throw,
                        // and the exception leaves this method and the monitor.
                        GetL10NRelativeInfo(dir.FullName, strProduct, out strProductID, out strProDisplayName);
                        ProductInfo proInfo = new ProductInfo(strProductID, strProDisplayName, strProduct);
                        productInfos.Add(proInfo);
                        #endregion
                    }

                    //
                    // Move the Profile  
                    //
                    if (!Directory.Exists(strDestFolder))
                    {
                        // strProPath was created above, so the parent of the target exists;
                        // DirectoryInfo.MoveTo needs the source and target on the same volume.
                        dir.MoveTo(strDestFolder);
                        bSendIPCReqeust = true;
                    }
                    else //if directory exists, delete this directory                       
                    {
                        dir.Delete(true);
                    }
                }
                else
                {
                    dir.Delete(true);
                }      
            }//End foreach()  
        }

        /// <summary>
        /// Reads the product's DisplayName from the profile's StringTable.xml and its numeric ID
        /// from IDMapping.xml; either output stays empty when no node matches. Only the first
        /// matching node of each query is used.
        /// </summary>
        private void GetL10NRelativeInfo(string strPath, string strProductName, out string strProductID, out string strProDisplayName)
        {
            string strXpath = string.Format("/StringTables/Language/Category/StringTable[@Name='ProductID']/String[@ID='{0}']", strProductName);
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(string.Format("{0}\\{1}", strPath, "StringTable.xml"));
            XmlNodeList xnl = xDoc.SelectNodes(strXpath);
            strProductID = "";
            strProDisplayName = "";
            if (xnl.Count > 0)
                strProDisplayName = xnl[0].Attributes["DisplayName"].Value;

            //
            // Get Set Productg ID
            //
            string strIDMappingXpath = string.Format("/IDMapping/Category[@Type='SLF_PRODUCT_TVCS']/IDMappingTable[@Name='ProductTypeCategory']/MapItem[@Name='{0}']", strProductName);
            XmlDocument xIDMappingDoc = new XmlDocument();
            xIDMappingDoc.Load(string.Format("{0}\\{1}", strPath, "IDMapping.xml"));
            xnl = xIDMappingDoc.SelectNodes(strIDMappingXpath);
            if (xnl.Count > 0)
                strProductID = xnl[0].Attributes["ID"].Value;
        }

        /// <summary>
        /// Moves every top-level file in TempProfiles, zips and any other loose files, into
        /// TempProfileBackup. An older backup with the same name has its read-only flag cleared and
        /// is deleted first, because the move fails when the target exists.
        /// </summary>
        private void BackupProfile(string strFolderName)
        {
            DirectoryInfo file = new DirectoryInfo(strFolderName);
            string strBackupPath = string.Format("{0}{1}", m_strInstallPath, "TempProfileBackup");
            if (!Directory.Exists(strBackupPath))
                Directory.CreateDirectory(strBackupPath);

            foreach (FileInfo fileInfo in file.GetFiles())
            {
                m_log.DebugFormat("Copy File Name : {0}\\{1}", strBackupPath, fileInfo.Name);

                if (File.Exists(string.Format("{0}\\{1}", strBackupPath, fileInfo.Name)))
                {
                    string strDestFile = string.Format("{0}\\{1}", strBackupPath, fileInfo.Name);
                    File.SetAttributes(strDestFile, FileAttributes.Normal);
                    File.Delete(strDestFile);
                }
                fileInfo.MoveTo(Path.Combine(strBackupPath, fileInfo.Name));
            }
        }
        /// <summary>
        /// Returns the Type attribute of the first ProductInfo element, or an empty string when
        /// there is none.
        /// </summary>
        private string GetProductName(XmlDocument xmlDoc)
        {
            XmlNodeList xnList = xmlDoc.SelectNodes("/ProductInfos/ProductInfo");
            string strProName = "";
            foreach (XmlNode xn in xnList)
            {
                strProName = xn.Attributes["Type"].Value;
                break;
            }

            return strProName;
        }

        /// <summary>
        /// Uses only the first ProductVersionInfo element; with none, it returns P_M_L and an empty
        /// language code.
        /// </summary>
        private string GetProMenLanString(XmlDocument xmlDoc, out string strLangCode)
        {
            XmlNodeList xnList = xmlDoc.SelectNodes("/ProductInfos/ProductInfo/ProductVersionInfo");
            string strTargetVersion = "";
            string strMenuVersion = "";
            strLangCode = "";
            foreach (XmlNode xn in xnList)
            {
                strTargetVersion = xn.Attributes["TargetVersion"].Value;
                strMenuVersion = xn.Attributes["MenuVersion"].Value;
                strLangCode = xn.Attributes["Language"].Value;
                break;
            }

            return string.Format("P{0}_M{1}_L{2}", strTargetVersion, strMenuVersion, strLangCode);
        }

        /// <summary>
        /// The order of the Add calls sets the byte layout of the request: salt, command code, full
        /// path and XML message. The reply is read as a single leading Int32 result code, and 0
        /// means success.
        /// </summary>
        private bool SendIPC(int iPort, string strPath, string strFileName, string strMsg)
        {
            bool iResult = true;
            // Send Request to Panel UI, to merge profiles
            using (StreamBuffer buffer = new StreamBuffer())
            { 
                #region Send IPC to notiy cmdHandlerFileHandling.EXE to Import Profile
                string strFullPath = strPath + strFileName;
                m_log.DebugFormat("ProfileMergeHandler : CmdProcessor Port : {0}", iPort);
                m_log.DebugFormat("ProfileMergeHandler : File Path : {0}", strFullPath);
                m_log.DebugFormat("ProfileMergeHandler : XML Message : {0}", strMsg);

                buffer.AddSalt(Helper.Secret);
                buffer.AddUInt32((uint)351);
                buffer.AddAnsiStr(strFullPath);
                buffer.AddAnsiStr(strMsg);

                // The target is always this machine, on the port read from tb_ProcessInfo.
                IPCClient conn = new IPCClient("127.0.0.1", "ID_CMD_PROCESSOR", iPort);
                byte[] replyBytes = conn.Send(buffer);
                IPCBufferReader receiver = new IPCBufferReader(replyBytes);
                int receivedMessage = receiver.PopInt32();
                if (receivedMessage != 0)
                {
                    m_log.ErrorFormat("ProfileMergeHandler : Product Profile Merge Fail. Return Code : {0}", receivedMessage);
                    iResult = false;
                }
                #endregion
            }

            return iResult;
        }


        /// <summary>
        /// DstID and SrcID are both the cached server GUID, so an empty GUID leaves both attributes
        /// empty.
        /// </summary>
        private string PropareMsgContent()
        {
            string strMsgTemplate = "<Document DstID=\"{0}\" SrcID=\"{1}\" DstType=\"PDT_Trend_Virus_Control_System\" SrcType=\"SLF_PRODUCT_CALLEDOR_CASCADING_SERVER\" Version=\"2.0\"><MSG Type=\"SC_MERGE_UPLOAD_FILE_PRODUCT_UI_REQUEST\"></MSG></Document>";
            string strMsgFinal = string.Format(strMsgTemplate, m_strCMGuid, m_strCMGuid);

            return strMsgFinal;
        }


        /// <summary>
        /// Fills the caller's table with at most one tb_ProfileTask row whose status is 0; query
        /// failures are logged and rethrown.
        /// </summary>
        private void GetProfileTasks(ref DataTable resultTable)
        {
            try
            {
                using (IAutoConn autoConn = m_dbConnPool.GetConnection())
                {
                    m_log.Debug("ProfileMergeHandler: Get a connection.");
                    SqlCommand command = new SqlCommand();
                    command.CommandText = "SELECT TOP 1 RPL_ProductName, RPL_ProductId, RPL_ProductVersion, RPL_ProductMenuVersion, RPL_ProductLanguage, RPL_AgentBuild, RPL_FileName FROM tb_ProfileTask WHERE RPL_ProfileStatus = 0";
                    command.Connection = autoConn.SqlConn;
                    command.CommandType = CommandType.Text;
                    SqlDataAdapter sqlDapter = new SqlDataAdapter(command);
                    sqlDapter.Fill(resultTable);
                    m_log.DebugFormat("ProfileMergeHandler: Query Profile Tasks. Get Task Count = {0}", resultTable.Rows.Count);
                }
            }
            catch (System.Exception ex)
            {
                m_log.ErrorFormat("ProfileMergeHandler: Query server list fail.  Exception = {0}.", ex);
                throw ex;
            }
        }

       /// <summary>
       /// Returns 0 when no ID_CMD_PROCESSOR row exists; the (int) cast requires the column to come
       /// back as an Int32.
       /// </summary>
       private int GetCmdProcessorPort()
        {
            int iPort = 0;
            try
            {
                using (IAutoConn autoConn = m_dbConnPool.GetConnection())
                {
                    SqlCommand command = new SqlCommand();
                    command.CommandText = "SELECT PI_ListenPort FROM tb_ProcessInfo WHERE PI_Name = 'ID_CMD_PROCESSOR'";
                    command.Connection = autoConn.SqlConn;
                    command.CommandType = CommandType.Text;

                    if (command.ExecuteScalar() != null)
                        iPort = (int)command.ExecuteScalar();

                    m_log.DebugFormat(" Get CmdProcess Port : {0}", iPort);                            
                }
            }
            catch (System.Exception ex)
            {
                m_log.ErrorFormat("ProfileMergeHandler: Query cmdProcessor Port fail.  Exception = {0}.", ex);
                throw ex;
            }

            return iPort;
        }

        /// <summary>
        /// ExecuteScalar gives the first column of the first row, so only one SYS_SystemID is used;
        /// a NULL value becomes an empty string through DBNull.ToString.
        /// </summary>
        private static string GetCALLEDORServerGuid()
        {
            string strGuid = string.Empty;
            try
            {
                using(IAutoConn autoConn = m_dbConnPool.GetConnection())
                {
                    SqlCommand command = new SqlCommand();
                    command.CommandText = "SELECT SYS_SystemID FROM tb_SystemInfo"; 
                    command.Connection = autoConn.SqlConn;
                    command.CommandType = CommandType.Text;

                    if (command.ExecuteScalar() != null)
                        strGuid = command.ExecuteScalar().ToString();

                    m_log.DebugFormat(" Get CALLEDOR Server GUID : {0}", strGuid);
                }
            }
            catch (System.Exception ex)
            {
                m_log.ErrorFormat("ProfileMergeHandler: Query CALLEDOR Server GUID fail.  Exception = {0}.", ex);
                throw ex;
            }

            return strGuid;
        }

        /// <summary>
        /// An empty result makes every folder built from it relative to the process's current
        /// directory, e.g. plain TempProfiles.
        /// </summary>
        private static string GetCALLEDORInstallPath()
        {
            string strPath = string.Empty;
            try
            {
                using (IAutoConn autoConn = m_dbConnPool.GetConnection())
                {
                    SqlCommand command = new SqlCommand();
                    command.CommandText = "SELECT Value FROM tb_SystemConfiguration WHERE Name = 'm_strTMS_InstallPath'";
                    command.Connection = autoConn.SqlConn;
                    command.CommandType = CommandType.Text;

                    if (command.ExecuteScalar() != null)
                        strPath = command.ExecuteScalar().ToString();

                    m_log.DebugFormat(" Get CALLEDOR Server Installed Path : {0}", strPath);
                }
            }
            catch (System.Exception ex)
            {
                m_log.ErrorFormat("ProfileMergeHandler: Query CALLEDOR Server GUID fail.  Exception = {0}.", ex);
                throw ex;
            }

            return strPath;
        }
    }
}
