using System;
using System.Collections.Generic;
using System.Collections;
using System.Collections.Specialized;
using System.Management;
using System.ServiceProcess;
using System.Text;
using System.Reflection;
using Microsoft.Web.Deployment;
using System.Xml;
using System.Linq;
using System.Xml.XPath;
using System.IO;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Data.SqlClient;
using System.Threading;
using System.Messaging;
using System.Data;
using System.Configuration;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace WebServerFarmWatchSvc
{
    partial class WebServerWatcher {

        #region Registry Keys
        /// <summary>
        /// RegOpenKey returns a Win32 error code in an IntPtr. Any non-zero value means the key was
        /// not opened.
        /// </summary>
        [DllImport("advapi32.dll")]
        static private extern long RegNotifyChangeKeyValue(
            IntPtr key,
            bool watchSubTree,
            int notifyFilter,
            IntPtr regEvent,
            bool async);

        [DllImport("advapi32.dll")]
        static private extern IntPtr RegOpenKey(
            IntPtr key,
            string subKey,
            out IntPtr resultSubKey);

        [DllImport("advapi32.dll")]
        static private extern IntPtr RegCloseKey(
            IntPtr key);

        /// <summary>
        /// WAIT_OBJECT_0 is 0, so a return value minus it is the index into the handle array.
        /// </summary>
        private const int INFINITE = -1;             // Infinite timeout
        private const int WAIT_OBJECT_0 = 0;         // Start of wait object index list
        /// <summary>
        /// Cast through unchecked int, so the handle is sign-extended, as Windows expects for
        /// predefined keys on 64-bit.
        /// </summary>
        private const long HKEY_LOCAL_MACHINE = 0x80000002;

        // constants for get RegNotifyChangeKeyValue
        private const long REG_NOTIFY_CHANGE_LAST_SET = 0x00000004;
        /// <summary>
        /// Combined at the top of RegistryMonitorThread: value writes, subkey add or remove,
        /// attribute changes and security changes all signal.
        /// </summary>
        private const long REG_NOTIFY_CHANGE_NAME = 0x00000001;
        private const long REG_NOTIFY_CHANGE_ATTRIBUTES = 0x00000002;
        private const long REG_NOTIFY_CHANGE_SECURITY = 0x00000008;

        [DllImport("kernel32.dll")]
        static private extern IntPtr
        CreateEvent(
            IntPtr eventAttributes,
            bool manualReset,
            bool initialState,
            string name);

        [DllImport("kernel32.dll")]
        static private extern bool
        SetEvent(
            IntPtr hEvent);

        [DllImport("kernel32.dll")]
        static private extern unsafe int
        WaitForMultipleObjects(
        int    numHandles ,
        IntPtr* handleArrays,
        bool   waitAll,
        int    timeOut);
        [DllImport("kernel32.dll")]

        static private extern IntPtr
        CloseHandle(
        IntPtr  handle );

        [DllImport("axnative.dll", CharSet = CharSet.Unicode, PreserveSig = false)]

        static private extern int
        NetAddConnection(
        string pszServerName,
        string pszUserName,
        string pszPassword);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        static private extern IntPtr LoadLibrary(string lpFileName);

        /// <summary>
        /// Watches the keys of m_RegKeyPathArray and sends a regkeyChanges response for each change, until EndRegistryMonitorThread().
        /// </summary>
        private unsafe void RegistryMonitorThread()
        {
            ArrayList keyNames = new ArrayList();
            ArrayList keyHandles = new ArrayList();
            ArrayList keyEvents = new ArrayList();
            int iFilter = (int)(REG_NOTIFY_CHANGE_LAST_SET | REG_NOTIFY_CHANGE_NAME | REG_NOTIFY_CHANGE_ATTRIBUTES | REG_NOTIFY_CHANGE_SECURITY);

            // Keys that fail to open are logged and left out. keyNames, keyHandles and keyEvents
            // are always added together, so they stay index-aligned.
            foreach (string strKey in m_RegKeyPathArray)
            {
                IntPtr hKey;
                if (RegOpenKey((IntPtr)unchecked((int)HKEY_LOCAL_MACHINE), strKey, out hKey) != IntPtr.Zero)
                {
                    this.LogInformation("Unable to open registry key {0}", strKey);
                    continue;
                }
                // Auto-reset event (manualReset false), so one wait consumes one signal.
                IntPtr hEvent = CreateEvent((IntPtr)0, false, false, null);
                // Each asynchronous registration fires once, so it is re-armed after every
                // reported change.
                RegNotifyChangeKeyValue(hKey, true, iFilter, hEvent, true);
                keyNames.Add(strKey);
                keyHandles.Add(hKey);
                keyEvents.Add(hEvent);
            }

            // Slot 0 is the end signal and slot i+1 is key i. For example, 4 opened keys give 5
            // handles. The total must stay within the 64 handles WaitForMultipleObjects accepts.
            IntPtr* handles = stackalloc IntPtr[keyEvents.Count + 1];
            handles[0] = m_hRegWatchEndSignalEvent;
            for (int i = 0; i < keyEvents.Count; i++)
            {
                handles[i + 1] = (IntPtr)keyEvents[i];
            }

            while (true)
            {
                int iIndex = WaitForMultipleObjects(keyEvents.Count + 1, handles, false, INFINITE) - WAIT_OBJECT_0;
                // 0 means the end signal. Values 1..n mean key n-1 changed. WAIT_FAILED and any
                // other out-of-range result also end the loop.
                if (iIndex <= 0 || iIndex > keyEvents.Count)
                {
                    break;
                }
                string strKey = (string)keyNames[iIndex - 1];
                // Holds each changed key once until Refresh() clears it.
                if (!m_RegKeyPathChangeArray.Contains(strKey))
                {
                    m_RegKeyPathChangeArray.Add(strKey);
                }

                StringBuilder sb = new StringBuilder();
                XmlWriter xw = XmlWriter.Create(sb);
                xw.WriteStartDocument();
                xw.WriteStartElement("output");
                xw.WriteStartAttribute("type");
                xw.WriteValue("regkeyChanges");
                xw.WriteEndAttribute();
                xw.WriteStartAttribute("serverName");
                // The local machine name is correct here because this thread only starts when the
                // watcher's server is this machine.
                xw.WriteValue(Environment.MachineName);
                xw.WriteEndAttribute();
                xw.WriteStartElement("object");
                xw.WriteStartAttribute("path");
                xw.WriteValue(@"HKLM\" + strKey);
                xw.WriteEndAttribute();
                xw.WriteEndElement();
                xw.WriteEndElement();
                xw.WriteEndDocument();
                xw.Flush();
                xw.Close();

                this.LogInformation("Registry key {0} changed", strKey);
                SendMessage(sb.ToString(), "ResponseMsg", GetConfigVal("RespQueue"));
                RegNotifyChangeKeyValue((IntPtr)keyHandles[iIndex - 1], true, iFilter, (IntPtr)keyEvents[iIndex - 1], true);
            }

            // Runs only after the loop ends. The end event is closed here as well.
            foreach (IntPtr hEvent in keyEvents)
            {
                CloseHandle(hEvent);
            }
            foreach (IntPtr hKey in keyHandles)
            {
                RegCloseKey(hKey);
            }
            CloseHandle(m_hRegWatchEndSignalEvent);
        }
        #endregion Registry Keys

        public string m_strServerName;
        public string m_strRootDrive;
        public string m_strConfigFilePath;
        public string m_strMachineConfigFilePath;
        public string m_strInetSrvModulePath;
        public string m_strGACPath;
        public string m_strAppHostConfigPath;
        public string m_strDBInstanceName;
        public string m_strCertStoreName;
        public string m_strUserName;
        public string m_strPassword;
        public string m_strDBConnString;

        /// <summary>
        /// Baselines captured by Watch(). GetChanges reports certificates and databases that are
        /// missing from them.
        /// </summary>
        public ArrayList m_RegKeyPathArray;
        public ArrayList m_initDBArray;
        public ArrayList m_initCertArray;

        public Boolean m_bWatchForContentChange;
        TempAgentContext tContext;

        private string m_strSystemPath;
        private string m_strWinDir;
        private int m_nSysBitness;

        private ArrayList m_ContentPathList;
        private ArrayList m_FSWObjectList;
        private ArrayList m_FSContentPathList;

        /// <summary>
        /// Stays zero unless Watch() runs for the local machine.
        /// </summary>
        private IntPtr m_hRegWatchEndSignalEvent = new IntPtr();
        private Thread m_RegMonThread;


        private System.IO.FileSystemWatcher m_ConfigWatcher;
        private System.IO.FileSystemWatcher m_GacWatcher;
        private System.IO.FileSystemWatcher m_InetModuleWatcher;
        private System.IO.FileSystemWatcher m_MachineConfigWatcher;
        public string m_strStorageDirPath;

        /// <summary>
        /// Clears every pending change list (used by "Accept Changes"). The baselines and the file
        /// watchers are kept.
        /// </summary>
        public void Refresh()
        {
            m_AddedContentArray.Clear();
            m_DeletedContentArray.Clear();
            m_ModAclFileArray.Clear();
            m_ModGacFileArray.Clear();
            m_ModifiedContentArray.Clear();
            m_newDBArray.Clear();
            m_newCertArray.Clear();
            m_RegKeyPathChangeArray.Clear();
            m_RenamedContentHashTbl.Clear();
            m_InetSrvConfigQueue.Clear();
            m_MachineConfigQueue.Clear();
            m_InetSrvModuleQueue.Clear();
        }

        private ArrayList m_AddedContentArray;
        private ArrayList m_DeletedContentArray;
        private ArrayList m_ModifiedContentArray;
        private ArrayList m_ModAclFileArray;
        private ArrayList m_ModGacFileArray;
        private ArrayList m_newDBArray;
        private ArrayList m_newCertArray;
        private ArrayList m_RegKeyPathChangeArray;
        private Hashtable m_RenamedContentHashTbl;
        private Queue m_InetSrvConfigQueue;
        private Queue m_MachineConfigQueue;
        private Queue m_InetSrvModuleQueue;
        bool m_bWatchDB;
        public void LogInformation(string strToLog, params object[] args)
        {
            try
            {
                string strLog = string.Format(strToLog, args);
                // The prefix names the watched server, so log lines from different watchers can be
                // told apart.
                strLog = string.Format("{0}:WebServerWatcher_{1}:- {2}", DateTime.Now.ToString(), m_strServerName, strLog);
                Console.WriteLine(strLog);
                SendMessage(strLog, "LogInformation");
            }
            catch (Exception ex)
            {
                // Wasn't able to log information
                Console.WriteLine("Exception in LogInformation Function:{0}", ex.Message);
            }
        }

        /// <summary>
        /// Sends a message to log queue with message type as log information.
        /// </summary>
        /// <param name="strMessage">message string to log.</param>
        /// <param name="strMessageType">message type</param>
        public void SendMessage(string strMessage, string strMessageType)
        {
            MessageQueue mqLogQueue = new MessageQueue(string.Format(@".\private$\{0}", GetConfigVal("LogQueue")));
            mqLogQueue.Formatter = new System.Messaging.ActiveXMessageFormatter();
            Message message = new Message(strMessage, new System.Messaging.ActiveXMessageFormatter());
            message.Label = strMessageType;
            mqLogQueue.Send(message);
        }

        /// <summary>
        /// Sends to the named private queue on this machine.
        /// </summary>
        public void SendMessage(string strMessage, string strMessageType, string strQueueName)
        {
            MessageQueue mqLogQueue = new MessageQueue(string.Format(@".\private$\{0}", strQueueName));
            mqLogQueue.Formatter = new System.Messaging.ActiveXMessageFormatter();
            Message message = new Message(strMessage, new System.Messaging.ActiveXMessageFormatter());
            message.Label = strMessageType;
            mqLogQueue.Send(message);
        }

        /// <summary>
        /// A strwinDir of "C:\Windows" gives m_strRootDrive "C:" for this machine, and "C$" with
        /// root "\\&lt;server&gt;\C$" for a remote one. Only the drive letter is taken from
        /// strwinDir; the paths below always use "\windows" at that drive's root.
        /// </summary>
        public WebServerWatcher(string strComputerName, string strUserName, string strPassword, string strStoragePath,
            string strwinDir, int nSysBitness, bool bDBWatch,
            string strDBConnString, string strMsgQueuePath)
        {
            m_bWatchDB = bDBWatch;
            m_nSysBitness = nSysBitness;
            m_strServerName = strComputerName;
            m_strUserName = strUserName;
            m_strPassword = strPassword;
            m_strStorageDirPath = strStoragePath;
            m_strWinDir = strwinDir;

            m_strRootDrive = strwinDir.Split(':')[0] +
                (string.Compare(m_strServerName, Environment.MachineName) == 0 ? ":" : "$");
            string strRootPath = "";
            if (string.Compare(m_strServerName, Environment.MachineName) == 0)
                strRootPath = m_strRootDrive;
            else
                strRootPath = @"\\" + m_strServerName + "\\" + m_strRootDrive;
            this.LogInformation(@"RootPath is:" + strRootPath);

            m_strDBConnString = strDBConnString;



            m_strConfigFilePath = strRootPath + @"\windows\system32\inetsrv\config";
            m_strAppHostConfigPath = m_strConfigFilePath + @"\applicationhost.config";
            m_strInetSrvModulePath = strRootPath + @"\windows\system32\inetsrv";
            m_strMachineConfigFilePath = strRootPath + @"\windows\microsoft.net";
            m_strSystemPath = strRootPath + @"\windows\system32";
            m_strGACPath = strRootPath + @"\windows\Assembly";
            m_strDBInstanceName = "SQLEXPRESS";
            m_strCertStoreName = "MY";

            m_RegKeyPathArray = new ArrayList();
            // Content watching is on by default. Watch() reads this flag.
            m_bWatchForContentChange = true;
                        
            m_ContentPathList = new ArrayList();
            m_FSWObjectList = new ArrayList();
            m_InetSrvConfigQueue = new Queue();
            m_InetSrvModuleQueue = new Queue();
            m_MachineConfigQueue = new Queue();
            m_AddedContentArray = new ArrayList();
            m_DeletedContentArray = new ArrayList();
            m_ModifiedContentArray = new ArrayList();
            m_RegKeyPathChangeArray = new ArrayList();
            m_ModAclFileArray = new ArrayList();
            m_ModGacFileArray = new ArrayList();

            m_initCertArray = new ArrayList();
            m_initDBArray = new ArrayList();
            m_newCertArray = new ArrayList();
            m_newDBArray = new ArrayList();
            m_FSContentPathList = new ArrayList();
            m_RenamedContentHashTbl = new Hashtable();
        }

        /// <summary>
        /// Disposes the TempAgentContext that RunRemoteSvc creates for remote servers.
        /// </summary>
        ~WebServerWatcher()
        {
            try
            {
                if (tContext != null)
                {
                    tContext.Dispose();
                }
            }
            catch (Exception)
            {
                LogInformation("Exception trying to dispose tempAC");
            }
        }

        /// <summary>
        /// For a remote server, expands %windir% and %SYSTEMDRIVE% (ignoring case) to the remote
        /// drive and turns the drive into its admin share. For example,
        /// "%SystemDrive%\inetpub\wwwroot" on server S with drive C becomes "C:\inetpub\wwwroot",
        /// then "\\S\C$\inetpub\wwwroot".
        /// </summary>
        private string TranslatePath(string strPath)
        {
            // if server is local machine there is no translation
            if (string.Compare(m_strServerName, Environment.MachineName, true) == 0)
                return strPath;
            strPath = Regex.Replace(strPath, Regex.Escape("%windir%"), m_strRootDrive[0] + @":\windows", RegexOptions.IgnoreCase);
            strPath = Regex.Replace(strPath, Regex.Escape("%SYSTEMDRIVE%"), m_strRootDrive[0] + @":", RegexOptions.IgnoreCase);
            return @"\\" + m_strServerName + @"\" + System.IO.Path.GetPathRoot(strPath).Replace(@":", @"$") + strPath.Replace(System.IO.Path.GetPathRoot(strPath), "");
        }

        /// <summary>
        /// The reverse mapping: "\\S\C$\inetpub\x" becomes "C:\inetpub\x". For this machine,
        /// m_strRootDrive is "C:", so the pattern "\\S\C:" never matches and the path comes back
        /// unchanged.
        /// </summary>
        public string TranslateNetworkPathToLocalPath(string strPath)
        {
            string strRootPath = @"\\" + m_strServerName + System.IO.Path.DirectorySeparatorChar + m_strRootDrive;
            strPath = Regex.Replace(strPath, Regex.Escape(strRootPath), m_strRootDrive[0] + @":", RegexOptions.IgnoreCase);
            return strPath;
        }

        /// <summary>
        /// Unlike the service's version, parameters are also bound for plain query text, which
        /// AddContentChange relies on. No CommandTimeout is set, so SqlCommand's 30-second default
        /// applies.
        /// </summary>
        public Boolean ExecuteCommandsInDB(string strCommandQuery, string strSproc,
            NameValueCollection nvcParams)
        {
            Boolean bRetVal = false;
            SqlConnection SQLConn = new SqlConnection(m_strDBConnString);
            SqlCommand SQLCmd;

            // SQL command is the first option.
            if (strCommandQuery.Length > 0)
            {
                SQLCmd = new SqlCommand(strCommandQuery, SQLConn);

                if (nvcParams != null)
                {
                    foreach (string str in nvcParams.Keys)
                    {
                        SQLCmd.Parameters.AddWithValue(str, nvcParams[str]);
                    }
                }
            }
            // else we will need a stored procedure and a corresponding
            // set of named values corresponding to the parameters of the
            // stored procedure
            else if (strSproc.Length > 0)
            {
                SQLCmd = new SqlCommand(strSproc, SQLConn);
                SQLCmd.CommandType = System.Data.CommandType.StoredProcedure;

                if (nvcParams.Count > 0)
                {
                    NameObjectCollectionBase.KeysCollection col;
                    col = nvcParams.Keys;
                    foreach (string str in col)
                    {
                        SQLCmd.Parameters.AddWithValue(str, nvcParams[str]);
                    }
                }
            }
            // else just return false.
            else
            {
                return bRetVal;

            }

            try
            {
                SQLConn.Open();
                SQLCmd.ExecuteNonQuery();
                bRetVal = true;
            }
            catch (SqlException ex)
            {
                LogInformation("Exception in ExecuteCommandInDB:{0}", ex.Message);
            }
            if (string.Compare(SQLConn.State.ToString(), "Open", true) == 0)
                SQLConn.Close();
            return bRetVal;
        }

        public ArrayList GetDataFromDB(string strQuery, string strSproc,
            NameValueCollection nvcParams)
        {
            ArrayList alValues = new ArrayList();
            // Reads the connection string from config on every call, not from m_strDBConnString.
            String strSQLConn = ConfigurationSettings.AppSettings["DBConnectString"];
            SqlConnection SQLConn = new SqlConnection(strSQLConn);
            SqlCommand SQLCmd;

            // SQL command is the first option.
            if (strQuery.Length > 0)
            {
                SQLCmd = new SqlCommand(strQuery, SQLConn);
            }
            // else we will need a stored procedure and a corresponding
            // set of named values corresponding to the parameters of the
            // stored procedure
            else if (strSproc.Length > 0)
            {
                SQLCmd = new SqlCommand(strSproc, SQLConn);
                SQLCmd.CommandType = System.Data.CommandType.StoredProcedure;

                if (nvcParams.Count > 0)
                {
                    NameObjectCollectionBase.KeysCollection col;
                    col = nvcParams.Keys;
                    foreach (string str in col)
                    {
                        SQLCmd.Parameters.AddWithValue(str, nvcParams[str]);
                    }
                }
            }
            // else just return the empty array
            else
            {
                return alValues;
            }
            SqlDataReader dr = null;

            try
            {
                SQLConn.Open();
                dr = SQLCmd.ExecuteReader();

                while (dr.Read())
                {
                    NameValueCollection nvc = new NameValueCollection();
                    for (int i = 0; i < dr.FieldCount; i++)
                    {
                        string val = (dr.IsDBNull(i) ? "" : dr.GetValue(i).ToString());
                        nvc.Add(dr.GetName(i), val);
                    }
                    alValues.Add(nvc);
                }
                dr.Close();
                SQLConn.Close();
            }
            catch (SqlException ex)
            {
                LogInformation("Error in GetDataFromDB:{0}", ex.Message);
            }
            if (dr != null && dr.IsClosed == false)
                dr.Close();
            if (string.Compare(SQLConn.State.ToString(), "Open", true) == 0)
                SQLConn.Close();


            return alValues;
        }

        /// <summary>
        /// Stores the sorted site paths, in local drive form, through AddContentDump directly, not
        /// through the response queue.
        /// </summary>
        private void WriteContentDump(ArrayList aL)
        {
            StringBuilder sb = new StringBuilder();
            XmlWriter xw = XmlWriter.Create(sb);
            xw.WriteStartDocument();
            xw.WriteStartElement("output");
            xw.WriteStartAttribute("type");
            xw.WriteValue("contentdump");
            xw.WriteEndAttribute();
            foreach (string strVal in aL)
            {
                xw.WriteStartElement("object");
                xw.WriteStartAttribute("dirPath");
                xw.WriteValue(TranslateNetworkPathToLocalPath(strVal));
                xw.WriteEndAttribute();
                xw.WriteEndElement();
            }
            xw.WriteEndElement();
            xw.WriteEndDocument();
            xw.Flush();
            xw.Close();
            string xmlBlob = sb.ToString();

            NameValueCollection nvcDBParams = new NameValueCollection();
            nvcDBParams.Add("@servername", m_strServerName);
            nvcDBParams.Add("@xmlBlob", xmlBlob);

            this.ExecuteCommandsInDB("", "AddContentDump", nvcDBParams);
        }

        /// <summary>
        /// Keeps a list of roots in which no entry lies inside another. Comparison ignores case and
        /// appends a separator, so "C:\web2" is not treated as inside "C:\web". For example, with
        /// [\\S\C$\a\b], adding \\S\C$\a\b\c is skipped, while adding \\S\C$\a replaces \\S\C$\a\b.
        /// </summary>
        void CompareAndAdd(ref ArrayList aL, string strNewVal)
        {
            if (aL.Count == 0)
            {
                aL.Add(strNewVal);
                return;
            }
            string strToReplace = "";
            Boolean bMatched = false;
            foreach (string strVal in aL)
            {
                if ((strNewVal.ToUpper() + System.IO.Path.DirectorySeparatorChar).StartsWith(strVal.ToUpper() + System.IO.Path.DirectorySeparatorChar))
                {
                    bMatched = true;
                    break;
                }
                if ((strVal.ToUpper() + System.IO.Path.DirectorySeparatorChar).StartsWith(strNewVal.ToUpper() + System.IO.Path.DirectorySeparatorChar))
                {
                    bMatched = true;
                    strToReplace = strVal;
                    break;
                }
                if (strVal.ToUpper() == strNewVal.ToUpper())
                {
                    bMatched = true;
                    break;
                }
            }
            if (strToReplace.Length > 0)
            {
                aL.Remove(strToReplace);
                aL.Add(strNewVal);
            }
            else
            {
                if (bMatched == false)
                {
                    aL.Add(strNewVal);
                }
            }
        }

        /// <summary>
        /// Reads every physicalPath in applicationHost.config, records each site path, and picks
        /// the folders to watch.
        /// </summary>
        private void GetFSForAllContent()
        {
            string strRootPath = @"\\" + m_strServerName + System.IO.Path.DirectorySeparatorChar + m_strRootDrive;
            string strInetPubPath = @"\\" + m_strServerName + System.IO.Path.DirectorySeparatorChar + m_strRootDrive + @"\inetpub";
            char[] c = new char[] { System.IO.Path.DirectorySeparatorChar };

            XmlDocument doc = new XmlDocument();
            // No external DTDs or entities are resolved while loading.
            doc.XmlResolver = null;
            doc.Load(m_strAppHostConfigPath);
            XmlNodeList nodes = doc.SelectNodes(@"//@physicalPath");
            foreach (XmlNode xn in nodes)
            {
                string strPath = TranslatePath(xn.Value);
                // The parent folder is watched in place of the site folder unless it is the drive
                // root, inetpub, system32, or has fewer than 3 segments. For example,
                // "\\S\C$\sites\app" watches "\\S\C$\sites" (3 segments), while
                // "\\S\C$\inetpub\wwwroot" watches itself. A path with no separator makes
                // Substring throw, and Watch() catches it.
                string strParentPath = strPath.Substring(0, strPath.LastIndexOf(System.IO.Path.DirectorySeparatorChar));
                if (string.Compare(strParentPath, strRootPath, true) == 0 ||
                        string.Compare(strInetPubPath, strParentPath, true) == 0 ||
                        string.Compare(strParentPath, m_strSystemPath, true) == 0 ||
                        strParentPath.Split(c, StringSplitOptions.RemoveEmptyEntries).Length < 3)
                    strParentPath = strPath;
                CompareAndAdd(ref m_FSContentPathList, strParentPath);

                if (!m_ContentPathList.Contains(strPath))
                {
                    m_ContentPathList.Add(strPath);
                }
                this.LogInformation("Added {0} to contentPathList", strPath);
            }

            m_ContentPathList.Sort();
            WriteContentDump(m_ContentPathList);

            foreach (string strFSPath in this.m_FSContentPathList)
            {
                try
                {
                    // Two watchers per root: one for content events, and one filtered to Security
                    // for ACL changes. A failing root is logged and the others continue.
                    FileSystemWatcher fsContentWatcher = new FileSystemWatcher(strFSPath, "*.*");
                    fsContentWatcher.IncludeSubdirectories = true;
                    fsContentWatcher.Changed += new FileSystemEventHandler(ContentWatcher_Changed);
                    fsContentWatcher.Created += new FileSystemEventHandler(ContentWatcher_Created);
                    fsContentWatcher.Renamed += new RenamedEventHandler(ContentWatcher_Renamed);
                    fsContentWatcher.Deleted += new FileSystemEventHandler(ContentWatcher_Deleted);
                    fsContentWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite |
                        NotifyFilters.CreationTime;
                    fsContentWatcher.EnableRaisingEvents = true;

                    m_FSWObjectList.Add(fsContentWatcher);

                    // ACL
                    FileSystemWatcher fsAclWatcher = new FileSystemWatcher(strFSPath, "*.*");
                    fsAclWatcher.IncludeSubdirectories = true;
                    fsAclWatcher.Changed += new FileSystemEventHandler(FileAclWatcher_Changed);
                    fsAclWatcher.NotifyFilter = NotifyFilters.Security;
                    fsAclWatcher.EnableRaisingEvents = true;
                    m_FSWObjectList.Add(fsAclWatcher);
                    this.LogInformation("Added FSA for ACL and Content for {0} successfully", strFSPath);
                }
                catch (Exception ex)
                {
                    this.LogInformation("Unable to add FSA {0}", ex.Message);
                }
            }

        }

        /// <summary>
        /// Makes WaitForMultipleObjects return index 0, so RegistryMonitorThread leaves its loop
        /// and closes its handles.
        /// </summary>
        public void EndRegistryMonitorThread()
        {
            if (!SetEvent(m_hRegWatchEndSignalEvent))
                this.LogInformation("Failed");
        }

        /// <summary>
        /// Addresses the remote machine's private request queue by direct OS format name. Failures
        /// are logged, never thrown.
        /// </summary>
        private void SendRemoteCmd(string stroperationType, string strPath)
        {
            try
            {
                this.LogInformation("In SendRemoteCmd");
                string strReqQueuePath = string.Format(@"FormatName:Direct=OS:{0}\private$\{1}", m_strServerName, GetConfigVal("ReqQueue"));
                MessageQueue mqReqQueue = new MessageQueue(strReqQueuePath);
                mqReqQueue.Formatter = new ActiveXMessageFormatter();
                string strReqMsg = string.Format(@"<RequestMessage operationType=""{0}"" path=""{1}"" />",
                    stroperationType, strPath);
                Message message = new Message(strReqMsg, new ActiveXMessageFormatter());
                message.Label = "Request Message";
                mqReqQueue.Send(message);
                this.LogInformation("{0} with {1} message sent successfully to queue {2}", stroperationType, strPath, strReqQueuePath);
            }
            catch (Exception ex)
            {
                this.LogInformation("Exception while sending {0} with {1} message: {2} ", stroperationType, strPath, ex.Message);
            }
        }

        /// <summary>
        /// Locally, lists the databases of the default instance on this machine using Windows
        /// authentication, fills aList as the baseline, and sends a DBDump. Remotely, only a
        /// request is sent and aList stays empty. SQL errors propagate; Watch() catches them.
        /// </summary>
        private void EnumerateAllDB(ref ArrayList aList)
        { 
            if (string.Compare(m_strServerName, Environment.MachineName, true) == 0)
            {
                StringBuilder sb = new StringBuilder();
                string strStatusToSend = string.Empty;
                XmlWriter xw = XmlWriter.Create(sb);
                xw.WriteStartDocument();
                xw.WriteStartElement("output");
                xw.WriteStartAttribute("type");
                xw.WriteValue("DBDump");
                xw.WriteEndAttribute();
                xw.WriteStartAttribute("serverName");
                xw.WriteValue(Environment.MachineName);
                xw.WriteEndAttribute();

                string strSQLConn = string.Format("Data Source={0};Initial Catalog=master;Integrated Security=True",
                    Environment.MachineName);

                this.LogInformation("DB Server is " + strSQLConn);

                using (SqlConnection SQLConn = new SqlConnection(strSQLConn))
                {
                    SqlCommand SQLCmd = new SqlCommand("select name from sys.databases", SQLConn);

                    SQLConn.Open();
                    SqlDataReader dr = SQLCmd.ExecuteReader();
                    while (dr.Read())
                    {
                        xw.WriteStartElement("object");
                        xw.WriteStartAttribute("objectType");
                        xw.WriteValue("database");
                        xw.WriteEndAttribute();
                        xw.WriteStartAttribute("path");
                        xw.WriteValue(dr.GetValue(0).ToString());
                        xw.WriteEndAttribute();
                        xw.WriteEndElement();
                        aList.Add(dr.GetValue(0).ToString());
                    }
                    dr.Close();
                    SQLConn.Close();
                }
                xw.WriteEndElement();
                xw.WriteEndDocument();
                xw.Flush();
                xw.Close();

                strStatusToSend = sb.ToString();
                SendMessage(strStatusToSend, "ResponseMsg", GetConfigVal("RespQueue"));
            }
            // handle the remote stuff
            else
            {
                SendRemoteCmd("DBDump", "SQLEXPRESS");
            }
        }

        /// <summary>
        /// Uses the LocalMachine "MY" store. Each certificate is keyed by thumbprint, or by
        /// friendly name when the thumbprint is empty. GetChanges uses the same key, so the two
        /// must stay in step.
        /// </summary>
        private void EnumerateAllCertificates(ref ArrayList aList)
        {
            try
            {
                if (string.Compare(m_strServerName, Environment.MachineName, true) == 0)
                {
                    // This means we are on local machine.
                    StringBuilder sb = new StringBuilder();
                    XmlWriter xw = XmlWriter.Create(sb);
                    xw.WriteStartDocument();
                    xw.WriteStartElement("output");
                    xw.WriteStartAttribute("type");
                    xw.WriteValue("CertDump");
                    xw.WriteEndAttribute();
                    xw.WriteStartAttribute("serverName");
                    xw.WriteValue(Environment.MachineName);
                    xw.WriteEndAttribute();


                    X509Store myXStore = new X509Store("MY", StoreLocation.LocalMachine);
                    myXStore.Open(OpenFlags.ReadOnly);
                    X509Certificate2Collection coll = myXStore.Certificates;
                    X509Certificate2Enumerator coEnumerator = coll.GetEnumerator();
                    string strValToPut;
                    while (coEnumerator.MoveNext())
                    {
                        strValToPut = (coEnumerator.Current.Thumbprint.Length > 0) ?
                            coEnumerator.Current.Thumbprint : coEnumerator.Current.FriendlyName;
                        xw.WriteStartElement("object");
                        xw.WriteStartAttribute("objectType");
                        xw.WriteValue("certificates");
                        xw.WriteEndAttribute();
                        xw.WriteStartAttribute("path");
                        xw.WriteValue(strValToPut);
                        xw.WriteEndAttribute();
                        xw.WriteEndElement();
                        aList.Add(strValToPut);
                    }
                    xw.WriteEndElement();
                    xw.WriteEndDocument();
                    xw.Flush();
                    xw.Close();

                    string strStatusToSend = sb.ToString();
                    this.LogInformation("Enumerated all certs, Adding to DB now");
                    SendMessage(strStatusToSend, "ResponseMsg", GetConfigVal("RespQueue"));
                }
                else
                {
                    SendRemoteCmd("CertDump", "cert");
                }
            }
            catch (Exception ex)
            {
                this.LogInformation("Exception while trying to enumerate certificates in the {0} store: {1}", m_strCertStoreName, ex.Message);
            }
        }

        public static string GetConfigVal(string strAttrib)
        {
            return ConfigurationSettings.AppSettings[strAttrib];
        }

        /// <summary>
        /// The log and response paths name this machine explicitly in direct format, so they stay
        /// valid from another machine. The request path is a "." path.
        /// </summary>
        public void RunRemoteSvc()
        {
            string strReqQueuePath = string.Format(@".\private$\{0}", GetConfigVal("ReqQueue"));
            string strLogQueuePath = string.Format(@"FormatName:Direct=OS:{0}\private$\{1}", Environment.MachineName, GetConfigVal("LogQueue"));
            string strRespQueuePath = string.Format(@"FormatName:Direct=OS:{0}\private$\{1}", Environment.MachineName, GetConfigVal("RespQueue"));
            this.LogInformation("Calling tempAgent with args {0}, {1}, {2}", strReqQueuePath, strLogQueuePath, strRespQueuePath);
            tContext = new TempAgentContext(m_strServerName, m_strPassword, m_strUserName, strReqQueuePath, strLogQueuePath, strRespQueuePath);
        }

        /// <summary>
        /// For a remote server, the agent context is created first, before any SendRemoteCmd below.
        /// Baselines and content watchers come next. The config, module, machine.config and GAC
        /// watchers are enabled only at the end.
        /// </summary>
        public unsafe void Watch()
        {
            Boolean bLocal = Environment.MachineName.Equals(m_strServerName, StringComparison.OrdinalIgnoreCase);

            if (!bLocal)
            {
                this.RunRemoteSvc();
            }
            this.EnumerateAllCertificates(ref m_initCertArray);
            if (m_bWatchDB)
            {
                try
                {
                    this.EnumerateAllDB(ref m_initDBArray);
                }
                catch (Exception ex)
                {
                    this.LogInformation("Exception while enumerating the databases{0}", ex.Message);
                }
            }
            if (this.m_bWatchForContentChange == true)
            {

                try
                {
                    this.GetFSForAllContent();
                }
                catch (Exception ex)
                {
                    this.LogInformation("Exception while getting content{0}", ex.Message);
                }
            }

            m_ConfigWatcher = new System.IO.FileSystemWatcher(m_strConfigFilePath, "*.config");
            m_ConfigWatcher.IncludeSubdirectories = true;
            m_ConfigWatcher.Changed += new System.IO.FileSystemEventHandler(ConfigWatcher_Changed);
            m_ConfigWatcher.Created += new System.IO.FileSystemEventHandler(ConfigWatcher_Changed);
            // A RenamedEventHandler can wrap this FileSystemEventHandler-shaped method because
            // RenamedEventArgs derives from FileSystemEventArgs.
            m_ConfigWatcher.Renamed += new System.IO.RenamedEventHandler(ConfigWatcher_Changed);
            m_ConfigWatcher.Deleted += new System.IO.FileSystemEventHandler(ConfigWatcher_Changed);
            m_ConfigWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;

            m_InetModuleWatcher = new System.IO.FileSystemWatcher(m_strInetSrvModulePath, "*.*");
            m_InetModuleWatcher.IncludeSubdirectories = true;
            m_InetModuleWatcher.Changed += new System.IO.FileSystemEventHandler(InetModuleWatcher_Changed);
            m_InetModuleWatcher.Created += new System.IO.FileSystemEventHandler(InetModuleWatcher_Changed);
            m_InetModuleWatcher.Renamed += new System.IO.RenamedEventHandler(InetModuleWatcher_Changed);
            m_InetModuleWatcher.Deleted += new System.IO.FileSystemEventHandler(InetModuleWatcher_Changed);
            m_InetModuleWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;

            // IncludeSubdirectories covers the machine.config of every framework folder under
            // microsoft.net.
            m_MachineConfigWatcher = new System.IO.FileSystemWatcher(m_strMachineConfigFilePath, "machine.config");
            m_MachineConfigWatcher.IncludeSubdirectories = true;
            m_MachineConfigWatcher.Changed += new System.IO.FileSystemEventHandler(MachineConfigWatcher_Changed);
            m_MachineConfigWatcher.Created += new System.IO.FileSystemEventHandler(MachineConfigWatcher_Changed);
            m_MachineConfigWatcher.Renamed += new System.IO.RenamedEventHandler(MachineConfigWatcher_Changed);
            m_MachineConfigWatcher.Deleted += new System.IO.FileSystemEventHandler(MachineConfigWatcher_Changed);
            m_MachineConfigWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;


            // The GAC watcher has no Renamed handler, so renames are not reported.
            m_GacWatcher = new System.IO.FileSystemWatcher(m_strGACPath, "*.dll");
            m_GacWatcher.IncludeSubdirectories = true;
            m_GacWatcher.Changed += new System.IO.FileSystemEventHandler(GacWatcher_Changed);
            m_GacWatcher.Created += new System.IO.FileSystemEventHandler(GacWatcher_Changed);
            m_GacWatcher.Deleted += new System.IO.FileSystemEventHandler(GacWatcher_Changed);
            m_GacWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite |
                NotifyFilters.CreationTime;


            if (Environment.MachineName.Equals(m_strServerName, StringComparison.OrdinalIgnoreCase))
                this.GetAssembliesInGAC();
            else
                SendRemoteCmd("gacDump", "gac");


            // On the first Watch() nothing has changed yet, so the four keys are always added.
            if (m_RegKeyPathChangeArray.Count == 0)
            {
                m_RegKeyPathArray.Add(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");
                m_RegKeyPathArray.Add(@"Software\Microsoft\IIS Extensions");
                m_RegKeyPathArray.Add(@"Software\Microsoft\Inetmgr");
                m_RegKeyPathArray.Add(@"Software\Microsoft\Inetstp");
            }

            // Registry monitoring only runs for this machine, because RegOpenKey opens the local
            // HKLM. The end event is auto-reset.
            if (Environment.MachineName.Equals(m_strServerName, StringComparison.OrdinalIgnoreCase))
            {
                this.m_hRegWatchEndSignalEvent = CreateEvent(
                    (IntPtr)0,
                    false,
                    false,
                    "StopEvent");
                m_RegMonThread = new Thread(new ThreadStart(this.RegistryMonitorThread));
                m_RegMonThread.Start();
            }

            // Enabled last, so no event fires while the other watchers are still being set up.
            m_MachineConfigWatcher.EnableRaisingEvents = true;
            m_ConfigWatcher.EnableRaisingEvents = true;
            m_InetModuleWatcher.EnableRaisingEvents = true;
            m_GacWatcher.EnableRaisingEvents = true;

        }

        private void GetAssembliesInGAC()
        {
            StringBuilder sb = new StringBuilder();
            XmlWriter xw = XmlWriter.Create(sb);
            xw.WriteStartDocument();
            xw.WriteStartElement("output");
            xw.WriteStartAttribute("type");
            xw.WriteValue("gacDump");
            xw.WriteEndAttribute();
            xw.WriteStartAttribute("serverName");
            xw.WriteValue(Environment.MachineName);
            xw.WriteEndAttribute();

            AssemblyCacheEnum enumerator = new AssemblyCacheEnum(null);

            string strValToPut = enumerator.GetNextAssembly();
            // Enumeration ends when GetNextAssembly returns null or an empty string.
            while (strValToPut != null && strValToPut.Length > 0)
            {
                xw.WriteStartElement("object");
                xw.WriteStartAttribute("objectType");
                xw.WriteValue("gacAssembly");
                xw.WriteEndAttribute();
                xw.WriteStartAttribute("path");
                xw.WriteValue(strValToPut);
                xw.WriteEndAttribute();
                xw.WriteEndElement();
                strValToPut = enumerator.GetNextAssembly();
            }
            xw.WriteEndElement();
            xw.WriteEndDocument();
            xw.Flush();
            xw.Close();

            string strStatusToSend = sb.ToString();
            SendMessage(strStatusToSend, "ResponseMsg", GetConfigVal("RespQueue"));
        }

        /// <summary>
        /// The INSERT has no column list, so the values must stay in the column order of
        /// ContentChanges. The path is stored in local drive form.
        /// </summary>
        private void AddContentChange(string strChangeType, string strDescription, string strOperation, string strPath)
        {
            NameValueCollection nvcDBParams = new NameValueCollection();
            nvcDBParams.Add("@serverName", m_strServerName);
            nvcDBParams.Add("@changeType", strChangeType);
            nvcDBParams.Add("@description", strDescription);
            nvcDBParams.Add("@operation", strOperation);
            nvcDBParams.Add("@path", this.TranslateNetworkPathToLocalPath(strPath));
            nvcDBParams.Add("@pathType", "contentPath");

            this.ExecuteCommandsInDB("Insert into ContentChanges Values (@serverName,@changeType,@description,@operation,@path,@pathType)",
                "", nvcDBParams);
        }

        void FileAclWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            // Each path is recorded once until Refresh() clears the list, so repeated events for
            // one file add one row.
            if (!m_ModAclFileArray.Contains(e.FullPath))
            {
                m_ModAclFileArray.Add(e.FullPath);

                this.AddContentChange("ACLCHANGE", "Modified ACL", "Add", e.FullPath);

                this.LogInformation("FileAcl added:{0}", e.FullPath);
            }
        }

        void ContentWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            // A file already recorded as added gets no separate update row for its later writes.
            if (!m_AddedContentArray.Contains(e.FullPath) &&
                !m_ModifiedContentArray.Contains(e.FullPath))
            {
                m_ModifiedContentArray.Add(e.FullPath);

                this.AddContentChange("Update Content", "Update File", "Update", e.FullPath);
                this.LogInformation("Added {0} to modcontentarray", e.FullPath);
            }
        }

        void ContentWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            if (!m_DeletedContentArray.Contains(e.FullPath))
            {
                m_DeletedContentArray.Add(e.FullPath);

                this.AddContentChange("Delete Content", "Deleted File", "Delete", e.FullPath);
                this.LogInformation("Added {0} to deletedcontentarray", e.FullPath);
            }
        }

        void ContentWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            if (!m_RenamedContentHashTbl.ContainsKey(e.FullPath))
            {
                // Keyed by the new path. The old path goes into the description column.
                m_RenamedContentHashTbl.Add(e.FullPath, e.OldFullPath);

                this.AddContentChange("Rename Content", e.OldFullPath, "Update", e.FullPath);
                this.LogInformation("Added {0} to deletedcontentarray", e.FullPath);
            }
        }

        void ContentWatcher_Created(object sender, FileSystemEventArgs e)
        {
            if (!m_AddedContentArray.Contains(e.FullPath))
            {
                m_AddedContentArray.Add(e.FullPath);

                this.AddContentChange("Add Content", "New File", "Add", e.FullPath);
                this.LogInformation("Added {0} to Addcontentarray", e.FullPath);
            }
        }

        /// <summary>
        /// Watcher delegate for % windir's watcher
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">args</param>
        void MachineConfigWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            // Config, module and machine.config changes are only queued in memory, with no DB row.
            // Refresh() clears them.
            if (!m_MachineConfigQueue.Contains(e.FullPath))
            {
                m_MachineConfigQueue.Enqueue(e.FullPath);
                this.LogInformation("Added {0} to m_MachineConfigQueue but not to DB", e.FullPath);
            }
        }

        void InetModuleWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            // .config files under inetsrv are left to ConfigWatcher, so they are not queued twice.
            if (!e.FullPath.EndsWith(".config", StringComparison.OrdinalIgnoreCase) && !m_InetSrvModuleQueue.Contains(e.FullPath))
            {
                m_InetSrvModuleQueue.Enqueue(e.FullPath);
                LogInformation("{0} queued to InetSrvModule queue but not to DB", e.FullPath);
            }
        }
        /// <summary>
        /// Watcher delegate for the inetsrv dir watcher
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">args</param>
        void ConfigWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            if (!m_InetSrvConfigQueue.Contains(e.FullPath))
            {
                m_InetSrvConfigQueue.Enqueue(e.FullPath);
                LogInformation("{0} queued to config queue but not to DB", e.FullPath);
            }
        }


        void GacWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            string file = System.IO.Path.GetFileName(e.FullPath);
            // Keyed by file name only, so the same DLL name in several GAC folders is reported
            // once until Refresh().
            if (!m_ModGacFileArray.Contains(file))
            {
                m_ModGacFileArray.Add(file);

                if (!Environment.MachineName.Equals(m_strServerName, StringComparison.OrdinalIgnoreCase))
                {
                    this.SendRemoteCmd("GACINFO", this.TranslateNetworkPathToLocalPath(e.FullPath));
                }
                else
                {
                    // The assembly is looked up by file name without its extension, and only the
                    // first match is reported.
                    AssemblyCacheEnum enumerator = new AssemblyCacheEnum(System.IO.Path.GetFileNameWithoutExtension(file));
                    string strAsmName = enumerator.GetNextAssembly();
                    StringBuilder sb = new StringBuilder();
                    XmlWriter xw = XmlWriter.Create(sb);
                    xw.WriteStartDocument();
                    xw.WriteStartElement("output");
                    xw.WriteStartAttribute("type");
                    xw.WriteValue("GACINFO");
                    xw.WriteEndAttribute();
                    xw.WriteStartAttribute("serverName");
                    xw.WriteValue(Environment.MachineName);
                    xw.WriteEndAttribute();
                    xw.WriteStartElement("object");
                    xw.WriteStartAttribute("path");
                    xw.WriteValue(strAsmName);
                    xw.WriteEndAttribute();
                    xw.WriteEndElement();
                    xw.WriteEndElement();
                    xw.WriteEndDocument();
                    xw.Flush();
                    xw.Close();

                    string strStatusToSend = sb.ToString();
                    // sent

                    SendMessage(strStatusToSend, "ResponseMsg", GetConfigVal("RespQueue"));
                }
            }
        }
        public void WriteManifest()
        {
        }
        /// <summary>
        /// For a remote server, requests are sent instead, with DBChanges only when DB watching is
        /// on. Locally, CertChanges is always sent, even with no new certificates. DBChanges is
        /// sent only when at least one database is missing from the baseline. Only additions are
        /// reported.
        /// </summary>
        public void GetChanges()
        {
            if (!Environment.MachineName.Equals(m_strServerName, StringComparison.OrdinalIgnoreCase))
            {
                if (m_bWatchDB)
                {
                    this.SendRemoteCmd("DBChanges", "SQLExpress");
                }
                SendRemoteCmd("CertChanges", "cert");
            }
            else
            {
                // sb used to store status to send to the server
                StringBuilder sb = new StringBuilder();
                XmlWriter xw = XmlWriter.Create(sb);
                xw.WriteStartDocument();
                xw.WriteStartElement("output");
                xw.WriteStartAttribute("type");
                xw.WriteValue("CertChanges");
                xw.WriteEndAttribute();
                xw.WriteStartAttribute("serverName");
                xw.WriteValue(Environment.MachineName);
                xw.WriteEndAttribute();

                X509Store myXStore = new X509Store("MY", StoreLocation.LocalMachine);
                myXStore.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection coll = myXStore.Certificates;
                X509Certificate2Enumerator coEnumerator = coll.GetEnumerator();
                string strValToPut;
                while (coEnumerator.MoveNext())
                {
                    strValToPut = (coEnumerator.Current.Thumbprint.Length > 0) ?
                        coEnumerator.Current.Thumbprint : coEnumerator.Current.FriendlyName;
                    if (!m_initCertArray.Contains(strValToPut))
                    {
                        xw.WriteStartElement("object");
                        xw.WriteStartAttribute("objectType");
                        xw.WriteValue("certificates");
                        xw.WriteEndAttribute();
                        xw.WriteStartAttribute("path");
                        xw.WriteValue(strValToPut);
                        xw.WriteEndAttribute();
                        xw.WriteEndElement();
                    }
                }
                xw.WriteEndElement();
                xw.WriteEndDocument();
                xw.Flush();
                xw.Close();

                string strStatusToSend = sb.ToString();
                SendMessage(strStatusToSend, "ResponseMsg", GetConfigVal("RespQueue"));

                // DB CHANGES
                if (!m_bWatchDB)
                    return;
                sb = new StringBuilder();
                xw = XmlWriter.Create(sb);
                xw.WriteStartDocument();
                xw.WriteStartElement("output");
                xw.WriteStartAttribute("type");
                xw.WriteValue("DBChanges");
                xw.WriteEndAttribute();
                Boolean bCheck = false;
                xw.WriteStartAttribute("serverName");
                xw.WriteValue(Environment.MachineName);
                xw.WriteEndAttribute();

                string strSQLConn = string.Format("Data Source={0};Initial Catalog=master;Integrated Security=True",
                    Environment.MachineName);

                this.LogInformation("DB Server is " + strSQLConn);

                SqlConnection SQLConn = new SqlConnection(strSQLConn);
                SqlCommand SQLCmd = new SqlCommand("select name from sys.databases", SQLConn);

                SQLConn.Open();
                SqlDataReader dr = SQLCmd.ExecuteReader();
                while (dr.Read())
                {
                    string str = dr.GetValue(0).ToString();
                    if (!m_initDBArray.Contains(str))
                    {
                        bCheck = true;
                        xw.WriteStartElement("object");
                        xw.WriteStartAttribute("objectType");
                        xw.WriteValue("database");
                        xw.WriteEndAttribute();
                        xw.WriteStartAttribute("path");
                        xw.WriteValue(str);
                        xw.WriteEndAttribute();
                        xw.WriteEndElement();
                    }
                }
                dr.Close();
                SQLConn.Close();
                xw.WriteEndElement();
                xw.WriteEndDocument();
                xw.Flush();
                xw.Close();

                // bCheck is set only when a new database was written, so an unchanged database
                // list sends nothing.
                strStatusToSend = bCheck ? sb.ToString() : "";
                if (strStatusToSend.Length > 0)
                    SendMessage(strStatusToSend, "ResponseMsg", GetConfigVal("RespQueue"));
            }
        }

        public void Compare()
        {

        }
    }
}
