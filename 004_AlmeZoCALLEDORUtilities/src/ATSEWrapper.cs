using System;
using System.Runtime.InteropServices;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

/// <summary>
/// ATSE wrapper class for ATSE DLLs 
/// </summary>
namespace AlmeZo.CALLEDOR.Utilities
{
    public class ATSEWrapper
    {
        #region "Return Code for Handling Exception"
        private const int VS_RC_NO_ERROR = 0;
        private const int PARA_ERR = -99;
        private const int NO_MEM_ERR = -98;
        private const int WRITE_ERR = -97;
        private const int READ_ERR = -96;
        private const int OPEN_W_ERR = -95;
        private const int OPEN_R_ERR = -94;
        private const int DISABLE_ERR = -93;
        private const int PSW_ZIP_ERR = -92;
        private const int NO_SUPP_ERR = -91;
        private const int BAD_VSC_ERR = -90;
        private const int SKIP_ERR = -89;
        private const int BREAK_ERR = -88;
        private const int ACCESS_ERR = -87;
        private const int BAD_HANDLE_ERR = -86;
        private const int BUFFER_TOO_SHORT_ERR = -85;
        private const int BACKUP_NAME_FULL_ERR = -84;
        private const int NEWPTN_STRUC_NOT_FOUND = -83;
        private const int BAD_ZIP_ERR = -82;
        private const int NOT_SUPPORTED_ERR = -81;
        private const int PLATFORM_ERR = -80;
        private const int FILE_EXIST_ERR = -79;
        private const int MAXDECOM_ERR = -78;
        private const int DISK_FULL_ERR = -77;
        private const int EXTRACT_TOO_BIG_ERR = -76;
        private const int NEED_SCAN_COM = -75;
        private const int PSW_OFFICE_ERR = -74;
        private const int BAD_FILE_ERR = -73;
        private const int SEEK_ERR = -72;
        private const int ZIP_RATIO_ERR = -71;
        private const int ZIP_CRC_EQU_SKIP_ERR = -70;
        private const int ZIP_FILE_COUNT_ERR = -69; 
        private const int DTYPE_NEED_MORE_DATA_ERR = -68;
        private const int PTN_UPDATE_ERR = -67;
        private const int ICRC_QUERY_ERR = -66;
        private const int ZIP_64_UNSUPPORTED_ERR = -65;
        private const int UNKNOWN_LITE_OPCODE = -9999;
        #endregion

        #region "Const Variables"
        private const string unZipPath = ".\\ATSE\\UnzipFiles";
        /// <summary>
        /// Every scan extracts to this one fixed path, so ScanFile serializes its use with scanLock.
        /// </summary>
        private const string unZipFile = ".\\ATSE\\UnzipFiles\\tempSO";
        private static readonly object scanLock = new object();
        /// <summary>
        /// Holds the last delegate passed to SetAFIConfig for the life of the process; replacing it
        /// lets the previous delegate be collected even if an older session still points at it.
        /// </summary>
        private static VS_ADV_FILE_INFO_CALLBACK_FUNC callback;
        #endregion "Const Variables"

        #region "Enumeration Variables"
        public enum AFI_BLOCK_ID
        {
            AFI_BASIC_ID = 1,
            AFI_PE_SECTION_ID,
            AFI_PE_SEC_ENTROPY_ID,
            AFI_PE_PACK_ID,
            AFI_PE_TRAP_ID,
            AFI_PTN_ID,
            AFI_LAYER_BGN_ID,
            AFI_LAYER_END_ID,
            AFI_SHA1_ID,
            AFI_PASSWORD_ID,
            AFI_PE_EXPORT_INFO_ID,
            AFI_PE_INFO_ID,
            AFI_XML_INFO_ID,
            AFI_RULEMATCHED_ID,
            AFI_VIRUSFOUND_ID,  
            AFI_HTMLURL_ID,
            AFI_BGNEXTRACT_ID,
            AFI_PREEXTRACT_ID,
            AFI_POSTEXTRACT_ID,
            AFI_ENDEXTRACT_ID,
            AFI_PE_EXTRA_INFO_ID,
            AFI_CDMD_V1_ID,
            AFI_MACRO_INFO_ID,
            AFI_SOURCE_QUERY_ID,
            AFI_PW_PROTECT_ID,
            AFI_IFRAME_ID,
            AFI_FILEDECLARATION_ID,
            VSCFG_AFI_MAX_ID,
            /// <summary>
            /// Shares the value of VSCFG_AFI_MAX_ID, one past the last real block ID.
            /// </summary>
            VSCFG_AFI_DUMMY_ID = VSCFG_AFI_MAX_ID,
        };

        public enum AFI_FRAG_ID : uint
        {
            VSAFI_CDM_SHA1 = (uint)AFI_BLOCK_ID.AFI_CDMD_V1_ID,
        };

        public enum AFI_EVENT_SWITCH : int
        {
            VSCFG_AFI_PASSWORD_FLAG = 0x01000001,
            VSCFG_AFI_PE_INFO_FLAG = 0x01000002,
            VSCFG_AFI_PE_EXPORT_INFO_FLAG = 0x01000003,
            VSCFG_AFI_XML_INFO_FLAG = 0x01000004,
            VSCFG_AFI_RULEMATCHED_FLAG = 0x01000005,
            VSCFG_AFI_VIRUSFOUND_FLAG = 0x01000006,
            VSCFG_AFI_HTMLURL_FLAG = 0x01000007,
            VSCFG_AFI_RESERVED0_FLAG = 0x01000008,
            VSCFG_AFI_RESERVED1_FLAG = 0x01000009,
            VSCFG_AFI_RESERVED2_FLAG = 0x0100000A,
            VSCFG_AFI_RESERVED3_FLAG = 0x0100000B,
            VSCFG_AFI_PE_EXTRA_INFO_FLAG = 0x0100000C,

            VSCFG_AFI_EVENT_TURN_ON = 0x0100FFFF,
            VSCFG_AFI_EVENT_TURN_OFF = 0x0100FFFE,
            VSCFG_AFI_EVENT_ENABLE = 0x0100FFFD,
            VSCFG_AFI_EVENT_DISABLE = 0x0100FFFC,

            VSCFG_AFI_HEADER_INFO = 0x0100FFFB,
        };
        #endregion "Enumeration Variables"

        #region "Structure Variables"
        /// <summary>
        /// Sequential layout keeps field order and packing matching the native header, which the
        /// engine links through pNext.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct VSAFIH
        {
            public uint uiID;        // wBlockID
            public uint uiVersion;   // wVersion
            public uint uiStatus;    // wStatus
            public uint uiSize;      // wSize
            public IntPtr pNext;
        };

        [StructLayout(LayoutKind.Sequential)]
        public struct VSAFI_CDMD_V1
        {
            public VSAFIH header;
            public uint uiFilter;
            /// <summary>
            /// The digest is marshalled inline as exactly 20 bytes; arrays of any other length do
            /// not match the native layout.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            public byte[] sha1;
        };
        #endregion "Structure Variables"

        #region "Callback Function"
        /// <summary>
        /// StdCall must match the convention the engine uses when invoking the callback, or the
        /// stack is left unbalanced after each call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate Int32 VS_ADV_FILE_INFO_CALLBACK_FUNC(Int32 a, IntPtr pVSAFIH, IntPtr pPara);
        #endregion

        #region "ATSE Interfaces"
        [DllImport("atse32.dll")]
        public static extern int VSInit(int callerID, string logID, int oldCfgSession, ref int newSession);

        [DllImport("atse32.dll")]
        public static extern int VSQuit(int vsc);

        [DllImport("atse32.dll")]
        public static extern int VSSetAdvFileInfoCallBackFunc(int vcs, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.FunctionPtr)] VS_ADV_FILE_INFO_CALLBACK_FUNC pfn);
        
        [DllImport("atse32.dll")]
        public static extern int VSAddProcessExtName(int vcs, string strFileExt);

        [DllImport("atse32.dll")]
        public static extern int VSSetExtractArchiveFlag(int vsc, int enabled);

        [DllImport("atse32.dll")]
        public static extern int VSSetConfig(int vsc, uint CfgID, uint newValue, out int oldValue);
        
        [DllImport("atse32.dll")]
        public static extern int VSVirusScanFile(int vsc, string file, IntPtr para);
        #endregion "ATSE Interfaces"

        private static readonly log4net.ILog m_log = log4net.LogManager.GetLogger(typeof(ATSEWrapper));
        /// <summary>
        /// Shared by all static methods and overwritten by each call, so its value reflects only
        /// the most recent operation.
        /// </summary>
        private static int m_Result = VS_RC_NO_ERROR;

        #region "Class Interface"
        /// <summary>
        /// This method is called to unzip the file to a specific file path.
        /// </summary>
        /// <param name="CompressPath"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static bool UnZipFiles(string CompressPath, string password)
        {
            ZipInputStream s = null;
            bool retCode = true;
            FileStream streamWriter = null;
            try
            {
                if (!Directory.Exists(unZipPath))
                {
                    Directory.CreateDirectory(unZipPath);
                }
                // Open a Input Stream
                s = new ZipInputStream(File.OpenRead(CompressPath));
                // Verify Password
                if (password != null && password != String.Empty)
                {
                    s.Password = password;
                }
                ZipEntry theEntry = s.GetNextEntry();
                // Only the first entry is extracted; an archive whose first entry is missing or
                // has an empty name leaves no file written, yet UnZipFiles still returns true.
                if (theEntry != null && theEntry.Name != "")
                {
                    string strNewFile = unZipFile;
                    // File.Create truncates any file left from an earlier scan, so stale bytes
                    // never trail the new content.
                    streamWriter = File.Create(strNewFile);
                    int size = 0;
                    byte[] data = new byte[4096];
                    // Reads in 4096-byte blocks until Read returns 0, which marks the end of the
                    // current entry's data.
                    while (true)
                    {
                        size = s.Read(data, 0, data.Length);
                        if (size > 0)
                        {
                            streamWriter.Write(data, 0, size);
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including an unreadable archive or a wrong password, is logged
                // and turned into false rather than passed to the caller.
                retCode = false;
                m_log.ErrorFormat("UnZipFiles Failed :{0}", ex.Message);
            }
            finally
            {
                // Disposal runs on success and failure so neither the archive nor the output file
                // stays locked before ScanFile deletes it.
                if (s != null) { s.Close(); s.Dispose(); }
                if (streamWriter != null) { streamWriter.Close(); streamWriter.Dispose(); }
            }
            return retCode;
        }

        /// <summary>
        /// This method is called to initialize VS.
        /// </summary>
        /// <param name="iVSC"></param>
        /// <returns></returns>
        public static int InitVS(ref int iVSC)
        {
            m_log.DebugFormat("ATSEWrapper enter InitVS");
            // Passing 0 as the existing session asks the engine to create a new one, whose handle
            // is written back through iVSC.
            m_Result = VSInit(/* Caller ID */ 0, "" /* Log Folder */, /* Already created configuration session */ 0, /*new configuration session */ ref iVSC);
            m_log.DebugFormat("ATSEWrapper leave InitVS retcode={0}", m_Result);
            return m_Result;
        }

        /// <summary>
        /// This method is called to set advanced file information callback function.
        /// </summary>
        /// <param name="iVSC"></param>
        /// <param name="AFICallBackFunc"></param>
        /// <returns></returns>
        public static int SetAFIConfig(int iVSC, VS_ADV_FILE_INFO_CALLBACK_FUNC AFICallBackFunc)
        {
            m_log.DebugFormat("ATSEWrapper enter SetAFIConfig");
            int iOldConfigID = 0;
            // Each step stops at the first negative return code and reports it unchanged, so later
            // settings are not applied after a failure.
            m_Result = VSSetConfig(iVSC, (uint)AFI_EVENT_SWITCH.VSCFG_AFI_EVENT_ENABLE, 22u, out iOldConfigID);
            if (m_Result < VS_RC_NO_ERROR)
            {
                m_log.ErrorFormat("Set config error, error code={0}", m_Result);
                return m_Result;
            }

            // The extracted file has no extension, and this entry adds "tmp" to the extensions the
            // engine processes.
            m_Result = VSAddProcessExtName(iVSC, "tmp");
            if (m_Result < VS_RC_NO_ERROR)
            {
                m_log.ErrorFormat("Set add extension name error, error code={0}", m_Result);
                return m_Result;
            }

            // Passing 0 turns the engine's own archive extraction off for this session.
            m_Result = VSSetExtractArchiveFlag(iVSC, 0);
            if (m_Result < VS_RC_NO_ERROR)
            {
                m_log.ErrorFormat("Set extract archive flag error, error code={0}", m_Result);
                return m_Result;
            }
            // The native engine keeps only a function pointer; storing the delegate in a static
            // field keeps it reachable so the garbage collector cannot collect it while the engine
            // may still call back.
            callback = AFICallBackFunc;
            m_Result = VSSetAdvFileInfoCallBackFunc(iVSC, callback);
            if (m_Result < VS_RC_NO_ERROR)
            {
                m_log.ErrorFormat("Set AFI callback error, error code={0}", m_Result);
            }
            m_log.DebugFormat("ATSEWrapper leave SetAFIConfig retcode={0}", m_Result);
            return m_Result;
        }

        /// <summary>
        /// this method is called to scan file
        /// </summary>
        /// <param name="iVSC"></param>
        /// <param name="strFilePath"></param>
        /// <returns></returns>
        public static int ScanFile(int iVSC, string strFilePath)
        {
            m_log.DebugFormat("ATSEWrapper enter ScanFile");
            // Starts as -1 so a failed extraction reports a negative result, matching the engine's
            // convention that values below VS_RC_NO_ERROR are errors.
            int result = -1;
            lock (scanLock)
            {
                // The input is always treated as a zip archive; a file that is not one makes
                // UnZipFiles return false, and -1 is returned without calling the engine.
                if (UnZipFiles(strFilePath, null))
                {
                    // The path now names the extracted copy, so the engine scans that file and the
                    // caller's file is never scanned directly.
                    strFilePath = unZipFile;
                    result = VSVirusScanFile(iVSC, strFilePath, IntPtr.Zero);
                    if (result < VS_RC_NO_ERROR)
                    {
                        m_log.ErrorFormat("Scan file error, error code={0}", result);
                    }
                    m_log.DebugFormat("ATSEWrapper leave ScanFile retcode={0}", result);
                    // Deletion runs only on this branch after the scan returns; if VSVirusScanFile
                    // throws, the temporary file stays until the next extraction overwrites it.
                    File.Delete(strFilePath);//Remove the unzip file for free disk space
                }
            }
            m_Result = result;
            return result;
        }

        /// <summary>
        /// this method is called to quit VS
        /// </summary>
        /// <param name="iVSC"></param>
        /// <returns></returns>
        public static int UninitATSE(int iVSC)
        {
            // The session handle must not be used after this call returns.
            m_log.DebugFormat("ATSEWrapper enter UninitATSE");
            m_Result = VSQuit(iVSC);
            m_log.DebugFormat("ATSEWrapper leave UninitATSE retcode={0}", m_Result);
            return m_Result;
        }
        #endregion "Class Interface"
    }
}
