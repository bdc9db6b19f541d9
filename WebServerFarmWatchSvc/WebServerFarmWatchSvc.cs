/*
 * Runs a Windows service that keeps one watcher per web server and acts on requests that arrive
 * through local private message queues. The constructor reads settings, creates the request and
 * response queues if needed, and starts receiving responses only. OnStart runs SetInitialState on
 * its own thread. That method loads the server list from the database, snapshots each server on
 * the thread pool, stores a watcher for each reachable server in m_WSTable, and only then starts
 * receiving requests. Each request is split into one SyncData per server, run by DoOperations,
 * while responses are saved to the database through stored procedures. Log lines go to the console
 * and to a log queue.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.ServiceProcess;
using System.Collections;
using System.Threading;
using System.Configuration;
using System.Management;
using System.IO;
using System.Xml;
using System.Messaging;
using Microsoft.Web.Deployment;
using System.Collections.Specialized;
using System.Data.SqlClient;

namespace WebServerFarmWatchSvc
{
    public class WebServerFarmWatchSvc : ServiceBase
    {
        /// <summary>
        /// These operation names are matched case-insensitively against the request's operationType
        /// attribute in DoOperations.
        /// </summary>
        private const string SYNCSERVER = "Sync Servers";
        private const string SYNCCHANGE = "Sync Changes";
        private const string ACCEPTCHANGE = "Accept Changes";
        private const string GETCHANGE = "Get Changes";
        private const string GETSERVERDIFF = "Compare Servers";

        /// <summary>
        /// Maps a server name to its WebServerWatcher. GetSnapShot threads fill it under its
        /// SyncRoot lock, and request handling and OnStop read it.
        /// </summary>
        public Hashtable m_WSTable;
        private string m_strServerSharePath;
        private string m_strLocalReqQPath;
        private string m_strLocalRespQPath;
        private string m_strDBConnString;
        /// <summary>
        /// RespRecvQueue starts receiving in the constructor. ReqRecvQueue starts only at the end
        /// of SetInitialState, after the startup snapshot threads have signalled.
        /// </summary>
        private MessageQueue ReqRecvQueue, RespRecvQueue;

       	protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}


		private void InitializeComponent()
		{
			this.ServiceName = "WebServerFarm Watch Service";
		}

        private System.ComponentModel.IContainer components = null;

        #region Constructors
        public WebServerFarmWatchSvc()
        {
            ServiceController watchService;
            InitializeComponent();

            try
            {
                m_strServerSharePath = ConfigurationSettings.AppSettings["ServerSharePath"];
                // Queue names from WebServerWatcher.GetConfigVal become local private-queue paths,
                // so a value Requests gives .\private$\Requests.
                m_strLocalReqQPath = string.Format(@".\private$\{0}", WebServerWatcher.GetConfigVal("ReqQueue"));
                m_strLocalRespQPath = string.Format(@".\private$\{0}", WebServerWatcher.GetConfigVal("RespQueue"));
                m_WSTable = new Hashtable();
                m_strDBConnString = ConfigurationSettings.AppSettings["DBConnectString"];
                
                // Each queue is created on first run so the receivers opened below can bind to it.
                bool fExists = MessageQueue.Exists(m_strLocalReqQPath);
                if (!fExists)
                    MessageQueue.Create(m_strLocalReqQPath);

                fExists = MessageQueue.Exists(m_strLocalRespQPath);
                if (!fExists)
                    MessageQueue.Create(m_strLocalRespQPath);

                ReqRecvQueue = new MessageQueue(m_strLocalReqQPath);
                // Both receivers use ActiveXMessageFormatter, as SendMessage does, and their
                // handlers read each body as XML text.
                ReqRecvQueue.Formatter = new ActiveXMessageFormatter();
                ReqRecvQueue.ReceiveCompleted += new ReceiveCompletedEventHandler(ReqRecvQueue_ReceiveCompleted);

                RespRecvQueue = new MessageQueue(m_strLocalRespQPath);
                RespRecvQueue.Formatter = new ActiveXMessageFormatter();
                RespRecvQueue.ReceiveCompleted += new ReceiveCompletedEventHandler(RespRecvQueue_ReceiveCompleted);
                // Only responses are received from this point; the first BeginReceive on the
                // request queue comes from SetInitialState.
                RespRecvQueue.BeginReceive();
            }
            catch( Exception e)
            {
                // If any setup step throws, the service logs the error and asks the service
                // controller to stop it.
                this.LogInformation("Error trying to start. Stopping the service now...{0}", e);
                watchService = new ServiceController(this.ServiceName);
                watchService.Stop();
            }
          

        }
        
        /// <summary>
        /// Handles one response and then re-arms with BeginReceive. The re-arm sits outside the
        /// try, so an unparsable body or a database error does not end the receive loop.
        /// </summary>
        private void RespRecvQueue_ReceiveCompleted(Object sender, ReceiveCompletedEventArgs e)
        {
            try
            {
                Object msgObj = e.Message.Body;
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(msgObj.ToString());
                AddResponseToDB(xmlDoc);

            }
            catch (Exception ex)
            {
                LogInformation("Exception while registering for receive:{0}", ex.Message);
            }
            RespRecvQueue.BeginReceive();
            
        }

        /// <summary>
        /// Chooses a stored procedure from the root element's type attribute, compared
        /// case-insensitively. It then sends the serverName attribute and the whole document as
        /// text to that procedure.
        /// </summary>
        private void AddResponseToDB(XmlDocument xmlDoc)
        {
            try
            {
                // Matches only a root output element that has a type attribute. Otherwise valNode
                // or a missing serverName attribute causes an exception, which the catch below
                // logs.
                XmlNode valNode = xmlDoc.SelectSingleNode("/output[@type]");

                string strType = valNode.Attributes["type"].Value;
                string strServerName = valNode.Attributes["serverName"].Value;
                LogInformation("Received reqest to add to DB {0} {1}", strType, strServerName);
                // An unrecognised type leaves the name empty. ExecuteCommandsInDB then returns
                // false without connecting, so only the failure line is logged.
                string strCommandName = "";
                if (string.Compare("GACINFO", strType, true) == 0)
                {
                    strCommandName = "AppendGacChanges";                                                            
                }
                else if (string.Compare("gacDump", strType, true) == 0)
                {
                    strCommandName = "AddGACDump";            
                }
                else if (string.Compare("DBDump", strType, true) == 0)
                {
                    strCommandName = "AddDBDump";                                
                }
                else  if (string.Compare("CertDump", strType, true) == 0)
                {                    
                    strCommandName = "AddCertDump";                                
                }
                else if (string.Compare("DBChanges", strType, true) == 0)
                {
                    strCommandName = "AddDbChanges";
                }
                else if (string.Compare("CertChanges", strType, true) == 0)
                {
                    strCommandName = "AddCertChanges";
                }
                else if (string.Compare("regkeyChanges", strType, true) == 0)
                {
                    strCommandName = "AppendRegKeyChanges";                                        
                }
                

                          
                // Serialises the document back to a string for the @xmlBlob parameter.
                StringWriter sWriter = new StringWriter();
                XmlTextWriter xWriter = new XmlTextWriter(sWriter);
                xmlDoc.WriteTo(xWriter);
                
                NameValueCollection nParams = new NameValueCollection();
                nParams.Add("@servername", strServerName);
                nParams.Add("@xmlBlob", sWriter.ToString().Replace("'","''"));
                LogInformation("Exec cmd to DB {0} {1} {2}", strType, strServerName, strCommandName);
                if (!ExecuteCommandsInDB("", strCommandName, nParams))
                    LogInformation("Unable to add {0} {1} to DB", strType, strServerName);
                
            }
            catch (Exception ex)
            {
                LogInformation("Exception while trying to add to db before calling db {0}", ex);
            }
        }

        /// <summary>
        /// Opens the LogQueue private queue on every call and sends the text labelled with
        /// strMessageType. Errors propagate to the caller, which LogInformation catches.
        /// </summary>
        public void SendMessage(string strMessage, string strMessageType)
        {
            
            MessageQueue msgQueue = new MessageQueue(string.Format(@".\private$\{0}", WebServerWatcher.GetConfigVal("LogQueue")));
            msgQueue.Formatter = new ActiveXMessageFormatter();
            Message msg = new Message(strMessage, new ActiveXMessageFormatter());
            msg.Label = strMessageType;
            msgQueue.Send(msg);
        }

        public void LogInformation(string strToLog, params object[] args)
        {
            try
            {
                // The caller's text is formatted first, then prefixed with the local time and a
                // WSFWSvc tag. For example, "x" becomes "<time>:WSFWSvc:- x".
                string strToSend = string.Format(strToLog, args);
                strToSend = string.Format("{0}:WSFWSvc:- {1}", DateTime.Now, strToSend);
                Console.WriteLine(strToSend);

                SendMessage(strToSend, "LogInformation");
                
            }
            catch (Exception ex)
            {
                // A bad format string or an unavailable log queue only reaches the console, so
                // logging failures do not reach callers.
                Console.WriteLine("Exception in LogInformation Function:{0}",ex);
            }
        }

        /// <summary>
        /// Uses the same receive-and-re-arm pattern as the response handler. ProcessRequests blocks
        /// until every queued server operation finishes, so requests are handled one at a time.
        /// </summary>
        private void ReqRecvQueue_ReceiveCompleted(Object sender, ReceiveCompletedEventArgs e)
        {
            try
            {
                Object msgObj = e.Message.Body;
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(msgObj.ToString());

                LogInformation("Received request: {0}", msgObj.ToString());
                ProcessRequests(xmlDoc);

            }
            catch (Exception ex)
            {
                LogInformation("Exception when re-registering for Receive{0}", ex.Message);
            }
            ReqRecvQueue.BeginReceive();
           
        }

        private void ProcessRequests(XmlDocument xmlDoc)
        {
            // Requires a root RequestMessage with operationType. Without it, the null node throws
            // and the caller's catch logs it.
            XmlNode operationType = xmlDoc.SelectSingleNode("/RequestMessage[@operationType]");
            string strOpType = operationType.Attributes["operationType"].Value;

            // Get the number of servers to sync
            int iNumServers = xmlDoc.SelectNodes("//server").Count;
            // With no server elements there is nothing to queue or wait for.
            if (iNumServers == 0) return;

            // Sized for every server, but only servers found in m_WSTable get an event, and
            // iQueued counts them.
            ManualResetEvent[] doneEvents = new ManualResetEvent[iNumServers];
            // Create SyncData objects and add to the thread pool
            int iQueued = 0;
            
            try
            {
                // XPath positions are 1-based, so i runs from 1 to iNumServers. //server[i] picks
                // a server that is the i-th server child of its parent, which is document order
                // when all servers share one parent.
                for (int i = 1; i <= iNumServers; i++)
                {
                    SyncData syncData = new SyncData();
                    XmlNode eachServer = xmlDoc.SelectSingleNode("//server[" + i + "]");
                    syncData.m_strOperationType = strOpType;
                    syncData.m_strSrcServerName = eachServer.Attributes["sourceServer"].Value;
                    // destServer is optional. Without it, the name is empty, the table lookup
                    // below gives null, and the destination credentials stay empty.
                    syncData.m_strDestServerName = (eachServer.Attributes["destServer"] != null) ? eachServer.Attributes["destServer"].Value : "";

                    XmlNodeList eachAction = xmlDoc.SelectNodes("//server[" + i + "]/action");

                    // Each action element sets one flag chosen by its actionType. Unmatched values
                    // are ignored, and repeated values just set the same flag again.
                    foreach (XmlNode actionNode in eachAction)
                    {
                        //Which are the possible values that we can have here - AppPoolConfig, AppHostConfig, AppHostSchema, MachineConfig
                        //RootWebConfig, GAC, regKey, Cert, DB, content
                        if (string.Equals(actionNode.Attributes["actionType"].Value, "AppPoolConfig", StringComparison.CurrentCultureIgnoreCase))
                            syncData.bGetAppPool = true;
                        else if (string.Equals(actionNode.Attributes["actionType"].Value, "AppHostConfig", StringComparison.CurrentCultureIgnoreCase))
                            syncData.bGetAppHostConfig = true;
                        else if (string.Equals(actionNode.Attributes["actionType"].Value, "AppHostSchema", StringComparison.CurrentCultureIgnoreCase))
                            syncData.bGetAppHostSchema = true;
                        else if (string.Equals(actionNode.Attributes["actionType"].Value, "MachineConfig", StringComparison.CurrentCultureIgnoreCase))
                            syncData.bGetMachineConfig = true;
                        else if (string.Equals(actionNode.Attributes["actionType"].Value, "RootWebConfig", StringComparison.CurrentCultureIgnoreCase))
                            syncData.bGetRootWebConfig = true;
                        else if (string.Equals(actionNode.Attributes["actionType"].Value, "regKey", StringComparison.CurrentCultureIgnoreCase))
                            syncData.bGetReg = true;
                        else if (string.Equals(actionNode.Attributes["actionType"].Value, "Cert", StringComparison.CurrentCultureIgnoreCase))
                            syncData.bGetCert = true;
                        else if (string.Equals(actionNode.Attributes["actionType"].Value, "DB", StringComparison.CurrentCultureIgnoreCase))
                            syncData.bGetDB = true;
                        else if (string.Equals(actionNode.Attributes["actionType"].Value, "Content", StringComparison.CurrentCultureIgnoreCase))
                            syncData.bGetContent = true;
                        else if (string.Equals(actionNode.Attributes["actionType"].Value, "GAC", StringComparison.CurrentCultureIgnoreCase))
                            syncData.bGetGAC = true;
                    }
                   
                    WebServerWatcher objSrcWebServerWatcher, objDestWebServerWatcher;
                    // Credentials are taken from the watcher registered at startup, not from the
                    // request.
                    objSrcWebServerWatcher = (WebServerWatcher)m_WSTable[syncData.m_strSrcServerName];
                    objDestWebServerWatcher = (WebServerWatcher)m_WSTable[syncData.m_strDestServerName];


                    // An unknown source server is logged and skipped, which leaves its doneEvents
                    // slot null.
                    if (objSrcWebServerWatcher == null)
                    {
                        LogInformation("The specified servername {0} is not valid.", syncData.m_strSrcServerName);
                        continue;
                    }
                    syncData.m_strSrcUserName = objSrcWebServerWatcher.m_strUserName;
                    syncData.m_strSrcPassword = objSrcWebServerWatcher.m_strPassword;
                    syncData.m_strDestUserName = (objDestWebServerWatcher != null ) ? objDestWebServerWatcher.m_strUserName : "";
                    syncData.m_strDestPassword = (objDestWebServerWatcher != null) ?  objDestWebServerWatcher.m_strPassword : "";
                    // The worker receives the event through syncData and sets it when it finishes,
                    // including after an exception in its operation.
                    doneEvents[iQueued] = new ManualResetEvent(false);
                    syncData.m_CompletionEvt = doneEvents[iQueued++];
                    ThreadPool.QueueUserWorkItem(new WaitCallback(DoOperations), syncData);
                    LogInformation("Queued a thread with {0} {1}", syncData.m_strSrcServerName, syncData.m_strSrcUserName);
                } //for
                
                // Only the first iQueued slots hold events, and copying them out avoids waiting on
                // null slots. For example, with 3 servers where the second is unknown, slots 0 and
                // 1 are filled and iQueued is 2.
                ManualResetEvent[] queuedEvents = new ManualResetEvent[iQueued];
                Array.Copy(doneEvents, queuedEvents, iQueued);
                foreach (ManualResetEvent doneEvent in queuedEvents)
                {
                    // Waits for each worker in turn, then releases its event handle.
                    doneEvent.WaitOne();
                    doneEvent.Close();
                }
                LogInformation("Finished processing all requests");

            }
            catch (Exception ex)
            {
                LogInformation("Exception in ProcessRequests:{0}", ex);
            }
        }

        /// <summary>
        /// Runs the text query if it is non-empty, or else the named stored procedure with each
        /// nvcParams key as a parameter name; only the procedure path gets parameters. If both
        /// names are empty, an empty list returns without connecting. Each row becomes a
        /// NameValueCollection from column name to string.
        /// </summary>
        public ArrayList GetDataFromDB(string strQuery, string strSproc, NameValueCollection nvcParams)
        {
            // We will read the data into an arraylist, so that we can close the db connection. We can then use the arraylist in read mode without conn..
            ArrayList resultSetArray = new ArrayList();

            System.Data.SqlClient.SqlConnection sqlConn = new System.Data.SqlClient.SqlConnection(m_strDBConnString);
            SqlCommand cmd;
            if (strQuery.Length > 0)
            {
                cmd = new SqlCommand(strQuery, sqlConn);
            }
            else if (strSproc.Length > 0)
            {
                cmd = new SqlCommand(strSproc, sqlConn);
                cmd.CommandType = CommandType.StoredProcedure;
                if (nvcParams.Count > 0)
                {
                    NameObjectCollectionBase.KeysCollection keys = nvcParams.Keys;
                    foreach (string key in keys)
                    {
                        cmd.Parameters.AddWithValue(key, nvcParams[key]);
                    }
                }
            }
            else
            {
                return resultSetArray;
            }
            SqlDataReader dataReader = null;
            try
            {
                cmd.CommandTimeout = 300; // seconds: 5 minutes
                sqlConn.Open();

                dataReader = cmd.ExecuteReader();
                while (dataReader.Read())
                {
                    NameValueCollection retRes = new NameValueCollection();
                    for (int i = 0; i < dataReader.FieldCount; i++)
                    {
                        // DBNull becomes an empty string and other values their ToString text, so
                        // callers see only strings.
                        string tmp = (!dataReader.IsDBNull(i)) ? dataReader.GetValue(i).ToString() : "";
                        retRes.Add(dataReader.GetName(i), tmp);
                    }
                    resultSetArray.Add(retRes);
                }
                dataReader.Close();
                sqlConn.Close();
            }
            catch (SqlException ex)
            {
                // Only SqlException is caught. The list then holds whatever rows were read before
                // the error, and other exception types propagate.
                LogInformation("Error in GetDataFromDB:{0}", ex);
            }
            // After a caught error, these close the reader and connection that the try did not
            // reach.
            if (dataReader != null && !dataReader.IsClosed) dataReader.Close();
            if (string.Compare(sqlConn.State.ToString(), "Open", true) == 0) sqlConn.Close();

            return resultSetArray;
        }

        /// <summary>
        /// Chooses the command the same way as GetDataFromDB but reads no results. It returns true
        /// only after ExecuteNonQuery completes, and false for empty names or a SqlException.
        /// </summary>
        public bool ExecuteCommandsInDB(string strCommandQuery, string strSproc, NameValueCollection nvcParams)
        {
            bool fRetVal = false;
            System.Data.SqlClient.SqlConnection sqlConn = new System.Data.SqlClient.SqlConnection(m_strDBConnString);

            SqlCommand cmd;
            if (strCommandQuery.Length > 0)
            {
                cmd = new SqlCommand(strCommandQuery, sqlConn);
            }
            else if (strSproc.Length > 0)
            {
                cmd = new SqlCommand(strSproc, sqlConn);
                cmd.CommandType = CommandType.StoredProcedure;
                if (nvcParams.Count > 0)
                {
                    NameObjectCollectionBase.KeysCollection keys = nvcParams.Keys;
                    foreach (string key in keys)
                    {
                        cmd.Parameters.AddWithValue(key, nvcParams[key]);
                    }
                }
            }
            else
            {
                return fRetVal;
            }
            try
            {
                cmd.CommandTimeout = 300; // seconds: 5 minutes
                sqlConn.Open();

                cmd.ExecuteNonQuery();
                fRetVal = true;

            }
            catch (SqlException ex)
            {
                LogInformation("Exception in ExecuteCommandInDB:{0}", ex);
            }
            if (string.Compare(sqlConn.State.ToString(), "Open", true) == 0) sqlConn.Close();
            return fRetVal;
        }

        /// <summary>
        /// Thread-pool worker for one server that dispatches on the operation name to SyncManager
        /// or to the server's watcher. The completion event is set after the try/catch, so a failed
        /// operation still releases the waiting ProcessRequests.
        /// </summary>
        public void DoOperations(Object ThreadContext)
        {
            SyncData syncData = (SyncData)ThreadContext;
            try
            {
                SyncManager syncManager = new SyncManager();
                WebServerWatcher objWebServerWatcher;


                // Names match case-insensitively. A name that matches none of the constants does
                // nothing except signal completion.
                if (string.Equals(SYNCSERVER, syncData.m_strOperationType, StringComparison.CurrentCultureIgnoreCase))
                {
                    LogInformation("Carrying out {0} on {1} and {2}", SYNCSERVER, syncData.m_strSrcServerName, syncData.m_strDestServerName);
                    syncManager.Sync(syncData);
                }
                else if (string.Equals(SYNCCHANGE, syncData.m_strOperationType, StringComparison.CurrentCultureIgnoreCase))
                {
                    // This is a request to sync changes from dest to source
                    LogInformation("Carrying out {0} between {1} and {2}", SYNCCHANGE, syncData.m_strSrcServerName, syncData.m_strDestServerName);
                    syncManager.SyncChanges(syncData);

              
                }
                else if (string.Equals(ACCEPTCHANGE, syncData.m_strOperationType, StringComparison.CurrentCultureIgnoreCase)) //ACCEPT changes is the equivalent of a baseline
                {
                    // The source server's watcher is refreshed first, then its stored change
                    // history is deleted, and then GetServerSnapShot records its current state.
                    objWebServerWatcher = (WebServerWatcher)m_WSTable[syncData.m_strSrcServerName];
                    objWebServerWatcher.Refresh();

                    // we truncate the entire history now
                    NameValueCollection nvcParam = new NameValueCollection();
                    nvcParam.Add("@servername", syncData.m_strSrcServerName);
                    ExecuteCommandsInDB("", "DeleteChanges", nvcParam);
                    syncManager.GetServerSnapShot(syncData);
                }
                else if (string.Equals(GETCHANGE, syncData.m_strOperationType, StringComparison.CurrentCultureIgnoreCase))
                {
                    // This is a request to get the changes for the specified servers. 
                    LogInformation("Getting changes for {0}", syncData.m_strSrcServerName);

                    // The watcher gathers changes first, then SyncManager.GetChanges runs for the
                    // same server.
                    objWebServerWatcher = (WebServerWatcher)m_WSTable[syncData.m_strSrcServerName];
                    objWebServerWatcher.GetChanges();

                    syncManager.GetChanges(syncData);
                }
                else if (string.Equals(GETSERVERDIFF, syncData.m_strOperationType, StringComparison.CurrentCultureIgnoreCase))
                {
                    LogInformation("Getting diff for {0} and {1}", syncData.m_strSrcServerName, syncData.m_strDestServerName);

                    syncManager.GetDifferences(syncData);
                }
            }
            catch (Exception ex)
            {
                LogInformation("Exception in DoOperations:{0}", ex);
            }
            syncData.m_CompletionEvt.Set();


        }

        private void SetInitialState()
        {
            // All this function does is to load in all the servers
            // we will just create 1 objWSWatcher for each server.
            try
            {
                int iCount = 0;
                // Each GetServers row supplies ServerName, UserName, Password and DoDBWatch, and
                // one GetSnapShot work item is queued per row.
                ArrayList alServers = GetDataFromDB("", "GetServers", new NameValueCollection());
                // Sized from the row count, and every row gets an event, so no slot is null when
                // the wait starts.
                ManualResetEvent[] doneEvents = new ManualResetEvent[alServers.Count];
                foreach (NameValueCollection nvcDict in alServers)
                {
                    string strSvrName = nvcDict.Get("ServerName");
                    string strUID = nvcDict.Get("UserName");
                    string strPasswd = nvcDict.Get("Password");



                    doneEvents[iCount] = new ManualResetEvent(false);
                    SyncData syncDataObj = new SyncData(strSvrName, strUID, strPasswd, doneEvents[iCount++]);

                    syncDataObj.m_strDBConnString = m_strDBConnString;
                    // Convert.ToBoolean gives false for a missing column and accepts true or false
                    // in any case. Other text throws, and the catch below logs it.
                    syncDataObj.bDoDBWatch = Convert.ToBoolean(nvcDict.Get("DoDBWatch"));     
                    // Passes the raw ReqQueue setting, not the local private-queue path built in
                    // the constructor.
                    syncDataObj.m_strRemoteMsgQPath = ConfigurationSettings.AppSettings["ReqQueue"];
                    ThreadPool.QueueUserWorkItem(new WaitCallback(GetSnapShot), syncDataObj);
                    LogInformation("Queued a thread with {0} {1}", strSvrName, strUID);
                }
                foreach (ManualResetEvent doneEvent in doneEvents)
                {
                    doneEvent.WaitOne();
                    doneEvent.Close();
                }
            }
            catch (Exception ex)
            {
                LogInformation("Exception in Loading severs{0}", ex);
            }
            // Runs even if loading threw, so request receiving starts whether or not every server
            // loaded.
            LogInformation("All threads finished successfully");

            ReqRecvQueue.BeginReceive();


        }


        /// <summary>
        /// Startup worker for one server. It reads the remote Windows directory and processor
        /// architecture, and only when both are non-empty does it snapshot the server, start a
        /// WebServerWatcher and register it in m_WSTable. The completion event is set after the
        /// try/catch for every outcome of the try.
        /// </summary>
        public void GetSnapShot(Object ThreadContext)
        {
            SyncData syncData = (SyncData)ThreadContext;
            try
            {
                SyncManager syncManager = new SyncManager();
                string strRemoteWinDir = syncManager.GetSystemValue(syncData.m_strSrcServerName, syncData.m_strSrcUserName, syncData.m_strSrcPassword, "winDir");
                string strArch = syncManager.GetSystemValue(syncData.m_strSrcServerName, syncData.m_strSrcUserName, syncData.m_strSrcPassword, "processorArchitecture");
                // Any architecture other than x64 (case-insensitive) counts as 32-bit, so x86
                // gives 32.
                int iArch = (string.Compare(strArch, "x64", true) == 0) ? 64 : 32;
                
                if (strRemoteWinDir.Length > 0 && strArch.Length > 0)
                {
                    syncManager.GetServerSnapShot(syncData);

                    
                    WebServerWatcher objWSWatcher = new WebServerWatcher(syncData.m_strSrcServerName, syncData.m_strSrcUserName, syncData.m_strSrcPassword, m_strServerSharePath, strRemoteWinDir, iArch,
                        syncData.bDoDBWatch, syncData.m_strDBConnString, syncData.m_strRemoteMsgQPath);
                    objWSWatcher.Watch();
                    // Several pool threads add entries at once, so Add runs under SyncRoot. A
                    // duplicate server name throws ArgumentException, which the catch logs.
                    lock (m_WSTable.SyncRoot)
                    {
                        m_WSTable.Add(syncData.m_strSrcServerName, objWSWatcher);
                    }

                }
                else
                {
                    LogInformation("Unable to connect to remote server {0}. Make Sure MSDepSvc on the remote machine is running", syncData.m_strSrcServerName);
                }


            }
            catch (Exception ex)
            {
                LogInformation("Exception in getsnapshot:{0}", ex);
            }
           
            syncData.m_CompletionEvt.Set();
        }        

        #endregion

        #region Protected Methods

        protected override void OnStart(string[] args)
        {
            // we create a new thread here to setup initial state
            // this is because the OnStart call needs to be returned sooner. If we take time here(and lets say one of our servers is shutdown),
            // the svc will stop on itself
            Thread oThread = new Thread(new ThreadStart(SetInitialState));
            oThread.Start();
            LogInformation("On Start finished");
        }

        protected override void OnPause()
        {
            base.OnPause();
        }

        protected override void OnContinue()
        {
            base.OnContinue();
        }

        protected override void OnStop()
        {
            // Stops the registry monitor thread of each watcher that loaded. Servers that failed
            // at startup have no entry here.
            foreach (WebServerWatcher objWSWatcher in m_WSTable.Values)
                objWSWatcher.EndRegistryMonitorThread();
        }

        #endregion
    }
}
