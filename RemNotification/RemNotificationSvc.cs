/*
 * Runs a console listener that answers XML requests from a message queue with XML inventories of
 * this machine and pushes registry change notices to a response queue. Main reads three queue
 * paths and builds the service; the constructor loads the watched keys, arms an asynchronous
 * receive loop and starts a registry monitor thread. ProcessRequests dispatches on operationType,
 * and the dump operations fill the certificate and database lists that the change operations later
 * compare against. Stop signals the shared end event that finishes the monitor thread.
 */
using System;
using System.Linq;
using System.Text;
using System.Messaging;
using System.Runtime;
using System.Xml;
using System.IO;
using System.Threading;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Management;
using ComTypes = System.Runtime.InteropServices.ComTypes;
using System.Collections;
  
namespace RemNotification
{
    public partial class RemNotificationSvc
    {

        /// <summary>
        /// INFINITE makes WaitForMultipleObjects block with no timeout; WAIT_OBJECT_0 is subtracted
        /// from its result to get the index of the signalled handle.
        /// </summary>
        const int INFINITE = -1;
        const int WAIT_OBJECT_0 = 0;

        /// <summary>
        /// RegistryMonitorThread casts this through an unchecked int, so the high bit sign-extends
        /// when it becomes an IntPtr.
        /// </summary>
        const long HKEY_LOCAL_MACHINE = 0x80000002;
        /// <summary>
        /// ORed in RegistryMonitorThread into a filter of 0x4 | 0x1 | 0x2 | 0x8 = 0xF, so a watched
        /// key signals on value writes, subkey adds or deletes, attribute changes and security
        /// changes.
        /// </summary>
        const long REG_NOTIFY_CHANGE_LAST_SET = 0x00000004;
        const long REG_NOTIFY_CHANGE_NAME = 0x00000001;
        const long REG_NOTIFY_CHANGE_ATTRIBUTES = 0x00000002;
        const long REG_NOTIFY_CHANGE_SECURITY = 0x00000008;


        /// <summary>
        /// Operation codes compared case-insensitively with the operationType attribute in
        /// ProcessRequests; the matched code is also written as the type attribute of the reply's
        /// output element.
        /// </summary>
        const string GACINFO = "GACINFO";
        const string GACDUMP = "gacDump";
        const string DBDUMP = "DBDump";
        const string CERTDUMP = "CertDump";
        const string DBCHANGES = "DBChanges";
        const string CERTCHANGES = "CertChanges";
        const string REGCHANGES = "regkeyChanges";

        /// <summary>
        /// Labels attached by SendMessage so a receiver can tell log lines from responses.
        /// </summary>
        const string LOGMESSAGE = "LogInformation";
        const string REQMSG = "RequestMessage";
        const string RESPMSG = "ResponseMsg";


        /// <summary>
        /// Event source and log used by WriteEventEntry; a message of EVENTTHRESHOLDSIZE characters
        /// or more is replaced by a fixed text.
        /// </summary>
        const string SSOURCE = "Test";
        const string SLOG = "Application";
        const int EVENTTHRESHOLDSIZE = 32000;
        System.Threading.Thread m_RegMonThread;
        IntPtr m_hRegWatchEndSignalEvent;
        /// <summary>
        /// Registry paths relative to the local machine root; filled in the constructor before the
        /// monitor thread starts and reads it once.
        /// </summary>
        ArrayList m_RegKeyPathArray;
        /// <summary>
        /// Keys reported as changed at least once, kept without duplicates; entries are only ever
        /// added.
        /// </summary>
        ArrayList m_RegKeyPathChangeArray;
        /// <summary>
        /// Database names recorded by DBDump; DBChanges reports any name not in this list. Repeated
        /// dumps add the same names again, which does not change the Contains checks.
        /// </summary>
        ArrayList m_DBChangeArray;
        /// <summary>
        /// Certificate identifiers recorded by CertDump, the baseline that CertChanges compares
        /// against; entries are only ever added.
        /// </summary>
        ArrayList m_CertChangeArray;
        string _incomingMsgQueue;
        string _outgoingLogMsgQueue;
        string _outgoingRespMsgQueue;
        
        /// <summary>
        /// Request queue whose ReceiveCompleted handler calls BeginReceive again after each
        /// message, so a receive stays pending for the life of the process.
        /// </summary>
        MessageQueue ReqRecvQueue;
        /// <summary>
        /// Formats with String.Format, prefixes local time and machine name, then writes to the
        /// console, the event log and the log queue in that order. For example ("Received {0}",
        /// "x") becomes "&lt;time&gt;:&lt;machine&gt;:Received x". Any exception from a bad format
        /// string or from a sink is caught and printed, so it does not reach the caller, and sinks
        /// after the failing one are skipped.
        /// </summary>
        public void LogInformation(string strToLog, params object[] args )
        {

            try
            {
                string strMsg = String.Format(strToLog, args);
                strMsg = DateTime.Now.ToString() + ":" + System.Environment.MachineName + ":" + strMsg;
                Console.WriteLine(strMsg);
                WriteEventEntry(strMsg);
                SendMessage(strMsg, LOGMESSAGE, _outgoingLogMsgQueue);

            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception in LogInformation Function:{0}", ex.Message);
            }
        }

        /// <summary>
        /// Registers the source in the Application log on first use, then writes one entry; an
        /// over-long message is replaced rather than truncated.
        /// </summary>
        static void WriteEventEntry(string strMessage)
        {

            if (!EventLog.SourceExists(SSOURCE))
            {
                EventLog.CreateEventSource(SSOURCE, SLOG);
            }

            if (strMessage.Length < EVENTTHRESHOLDSIZE)
            {
                EventLog.WriteEntry(SSOURCE, strMessage);
            }
            else
            {
                EventLog.WriteEntry(SSOURCE, "MESSAGE TOO LONG");
            }

        }

        /// <summary>
        /// Opens the queue by path on every call and sends the string body with the ActiveX
        /// formatter, the same formatter the request queue reads with; the label carries the
        /// message type.
        /// </summary>
        public void SendMessage(string strMessage, string strMessageType, string strMsgQueue)
        {
            MessageQueue oQueue = new MessageQueue(strMsgQueue);
            oQueue.Formatter = new ActiveXMessageFormatter();

            Message m = new Message(strMessage, new ActiveXMessageFormatter());
            m.Label = strMessageType;
            oQueue.Send(m);
        }


        #region Registry Functions

        /// <summary>
        /// Native calls for registry change notification and event waiting, used by the
        /// constructor, RegistryMonitorThread and Stop.
        /// </summary>
        [DllImport("advapi32.dll")]
        static extern long RegNotifyChangeKeyValue(
            IntPtr key, bool watchSubTree,
            int notifyFilter, IntPtr regEvent, bool async);

        [DllImport("advapi32.dll")]
        static extern IntPtr RegOpenKey(
            IntPtr key, string subKey,
            out IntPtr resultSubKey);

        [DllImport("advapi32.dll")]
        static extern IntPtr RegCloseKey(IntPtr key);

        [DllImport("kernel32.dll")]
        static extern IntPtr CreateEvent(
            IntPtr eventAttributes, bool manualReset,
            bool initialState, string name);

        [DllImport("kernel32.dll")]
        static extern bool SetEvent(IntPtr hEvent);

        /// <summary>
        /// Takes a pointer to a contiguous handle array, which RegistryMonitorThread builds with
        /// stackalloc.
        /// </summary>
        [DllImport("kernel32.dll")]
        static unsafe extern int WaitForMultipleObjects(
            int numHandles, IntPtr* handleArrays, bool waitAll,
            int timeOut);

        [DllImport("kernel32.dll")]
        static extern IntPtr CloseHandle(IntPtr handle);
        #endregion
        /// <summary>
        /// Stores the three queue paths, builds the watched key list, opens the request queue and
        /// arms its first receive, then starts the registry thread; the key list must be complete
        /// before the thread starts, since the thread reads it only once.
        /// </summary>
        unsafe public RemNotificationSvc(string strOutLogQueue, string strOutRespQueue, string strInQueue)
        {

            
            #region Init
            _outgoingLogMsgQueue = strOutLogQueue;
            _outgoingRespMsgQueue = strOutRespQueue;
            _incomingMsgQueue = strInQueue;

            // Auto-reset, initially unsignalled named event; Stop sets it, and it occupies slot 0
            // of the monitor thread's wait array.
            m_hRegWatchEndSignalEvent = CreateEvent(IntPtr.Zero, false, false, "StopEvent");
            m_RegKeyPathArray = new ArrayList();
            m_RegKeyPathChangeArray = new ArrayList();

            #endregion
            #region if the manifest file is missing, add some default things to report on

            // The manifest is read from the current directory; each regKey element with a path
            // attribute adds one path with "HKLM\" removed, e.g. "HKLM\Software\X" becomes
            // "Software\X". Empty results and duplicates are skipped.
            if (File.Exists(Environment.CurrentDirectory + Path.DirectorySeparatorChar + "regKeyManifest.xml"))
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(Environment.CurrentDirectory + Path.DirectorySeparatorChar + "regKeyManifest.xml");

                XmlNodeList xmlNodes = xmlDoc.SelectNodes("//regKey[@path]");
                string strKeyPath;
                foreach (XmlNode xn in xmlNodes)
                {
 
                              
                    strKeyPath = (xn.Attributes["path"] == null) ? "" : xn.Attributes["path"].Value.Replace("HKLM\\", "");
                    if (strKeyPath.Length > 0)
                    {
                        if (!m_RegKeyPathArray.Contains(strKeyPath))
                        {
                            m_RegKeyPathArray.Add(strKeyPath);
                            
                        }
                    }
                }

            }
            // Defaults apply when the manifest is absent or yields no usable path.
            if (m_RegKeyPathArray.Count == 0)
            {
                  m_RegKeyPathArray.Add("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall");
                  m_RegKeyPathArray.Add("Software\\Microsoft\\IIS Extensions");
                  m_RegKeyPathArray.Add("Software\\Microsoft\\Inetmgr");
                  m_RegKeyPathArray.Add("Software\\Microsoft\\Inetstp");
            }


            m_DBChangeArray = new ArrayList();
            m_CertChangeArray = new ArrayList();
            #endregion
            #region create queue, if one doesn't exist

            // Only the incoming queue is created when missing; the two outgoing queues are not
            // created here.
            if (!MessageQueue.Exists(strInQueue)  )
            {
                MessageQueue.Create(strInQueue);
            }


            ReqRecvQueue = new MessageQueue(strInQueue);
            ReqRecvQueue.Formatter = new ActiveXMessageFormatter();

            //Add event for REceive completed done
            ReqRecvQueue.ReceiveCompleted += new ReceiveCompletedEventHandler(ReqRecvQueue_ReceiveCompleted);
            // Starts the first asynchronous receive; each later receive is started by the
            // completion handler.
            ReqRecvQueue.BeginReceive();

            #endregion 



            // The thread is not marked as background, so the process keeps running until Stop lets
            // the thread leave its loop.
            m_RegMonThread = new Thread(RegistryMonitorThread);
            m_RegMonThread.Start();


            LogInformation("{0}: Service started. The files are at:{1}",DateTime.Now,Environment.CurrentDirectory);
        }

        /// <summary>
        /// Called for each received message; the body is parsed as XML and processed, and
        /// BeginReceive is called again even when parsing or processing threw, because those
        /// exceptions are caught and logged.
        /// </summary>
        void ReqRecvQueue_ReceiveCompleted(object sender, ReceiveCompletedEventArgs e)
        {
            object o = e.Message.Body;

            XmlDocument xmlDoc = new XmlDocument();
            // A null resolver keeps the parser from loading external DTDs or entities named in the
            // request.
            xmlDoc.XmlResolver = null;
            try
            {
                xmlDoc.LoadXml(o.ToString());
                LogInformation("Received request: {0}", o.ToString());
                ProcessRequests(xmlDoc);
            }
            catch (Exception ex)
            {
                LogInformation("Exception in Processing Message{0}", ex.Message);
            }
            ReqRecvQueue.BeginReceive();

        }

        private void ProcessRequests(XmlDocument xmlDoc)
        {
            // An empty response means nothing is sent; unknown operation codes and caught
            // exceptions leave it empty.
            string strResponse="";
            
            try
            {
                #region Get Request
                // Expected shape: <RequestMessage operationType="DBDump" path="SQLEXPRESS"/>. A
                // request missing either attribute throws here, the catch below logs it, and no
                // reply is sent.
                XmlNode xNode = xmlDoc.SelectSingleNode("/RequestMessage[@operationType]");
                string strOpCode = xNode.Attributes["operationType"].Value;
                string strPathReq = xNode.Attributes["path"].Value;
        
                LogInformation("Received {0} with {1}", strOpCode, strPathReq);
                #endregion
               
                #region ProcessGacRequest
                // Uses the file name of path without its extension as the assembly to look up,
                // e.g. "C:\bin\Foo.dll" queries "Foo", and reports only the first matching display
                // name.
                if (string.Compare(strOpCode, GACINFO, true) == 0)
                {
                    //Get the matching Assembly name

                    AssemblyCacheEnum acEnum = new AssemblyCacheEnum(Path.GetFileNameWithoutExtension(strPathReq));
                    string asmName = acEnum.GetNextAssembly();

                    StringBuilder sb = new StringBuilder();

                    XmlWriter writer = XmlWriter.Create(sb);
                    writer.WriteStartDocument();
                    writer.WriteStartElement("output");
                    writer.WriteStartAttribute("type");
                    writer.WriteValue(GACINFO);
                    writer.WriteEndAttribute();
                    writer.WriteStartAttribute("serverName");
                    writer.WriteValue(Environment.MachineName);
                    writer.WriteEndAttribute();
                    writer.WriteStartElement("object");
                    writer.WriteStartAttribute("path");
                    writer.WriteValue(asmName);
                    writer.WriteEndAttribute();
                    writer.WriteEndElement();
                    writer.WriteEndElement();

                    writer.WriteEndDocument();
                    writer.Flush();
                    writer.Close();

                    strResponse = sb.ToString();
                  
                }
                #endregion
                #region ProcessGacDumpRequest
                else if (string.Compare(strOpCode, GACDUMP, true) == 0)
                {
                    //Send all request
                    StringBuilder sb = new StringBuilder();

                    XmlWriter writer = XmlWriter.Create(sb);
                    writer.WriteStartDocument();
                    writer.WriteStartElement("output");
                    writer.WriteStartAttribute("type");
                    writer.WriteValue(GACDUMP);
                    writer.WriteEndAttribute();
                    writer.WriteStartAttribute("serverName");
                    writer.WriteValue(Environment.MachineName);
                    writer.WriteEndAttribute();

                    //Get all Assembly names
                    AssemblyCacheEnum acEnum = new AssemblyCacheEnum(null);
                    // A null name enumerates the whole cache; the loop below ends at the first
                    // null or empty name returned.
                    string asmName = acEnum.GetNextAssembly();

                    // iterate 
                    while (asmName != null && asmName.Length > 0)
                    {
                        writer.WriteStartElement("object");
                        writer.WriteStartAttribute("objectType");
                        writer.WriteValue("gacAssembly");
                        writer.WriteEndAttribute();

                        writer.WriteStartAttribute("path");
                        writer.WriteValue(asmName);
                        writer.WriteEndAttribute();
                        writer.WriteEndElement();
                        asmName = acEnum.GetNextAssembly();
                      
                    }

                    writer.WriteEndElement();

                    writer.WriteEndDocument();
                    writer.Flush();
                    writer.Close();

                    strResponse = sb.ToString();


                }
                #endregion
                #region ProcessCertDump
                else if (string.Compare(strOpCode, CERTDUMP, true) == 0)
                {
                    //Send all request
                    StringBuilder sb = new StringBuilder();

                    XmlWriter writer = XmlWriter.Create(sb);
                    writer.WriteStartDocument();
                    writer.WriteStartElement("output");
                    writer.WriteStartAttribute("type");
                    writer.WriteValue(CERTDUMP);
                    writer.WriteEndAttribute();
                    writer.WriteStartAttribute("serverName");
                    writer.WriteValue(Environment.MachineName);
                    writer.WriteEndAttribute();

                    X509Store store;

                    // Reads the local machine personal store; each certificate is identified by
                    // thumbprint, or by friendly name when the thumbprint is empty.
                    store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                    store.Open(OpenFlags.ReadOnly);


                    foreach (X509Certificate2 certificate in store.Certificates)
                    {
                        string thumbPrint = (certificate.Thumbprint.Length > 0) ? certificate.Thumbprint : certificate.FriendlyName;
                        writer.WriteStartElement("object");
                        writer.WriteStartAttribute("objectType");
                        writer.WriteValue("certificates");
                        writer.WriteEndAttribute();

                        writer.WriteStartAttribute("path");
                        writer.WriteValue(thumbPrint);
                        writer.WriteEndAttribute();
                        writer.WriteEndElement();
                        // The same identifier is recorded as the baseline that CertChanges
                        // compares against.
                        m_CertChangeArray.Add(thumbPrint);

                    }
                    writer.WriteEndElement();

                    writer.WriteEndDocument();
                    writer.Flush();
                    writer.Close();

                    strResponse = sb.ToString();


                }
                #endregion
                #region checkCertChange
                else if (string.Compare(strOpCode, CERTCHANGES, true) == 0)
                {
                    //Send all request
                    StringBuilder sb = new StringBuilder();

                    XmlWriter writer = XmlWriter.Create(sb);
                    writer.WriteStartDocument();
                    writer.WriteStartElement("output");
                    writer.WriteStartAttribute("type");
                    writer.WriteValue(CERTCHANGES);
                    writer.WriteEndAttribute();
                    writer.WriteStartAttribute("serverName");
                    writer.WriteValue(Environment.MachineName);
                    writer.WriteEndAttribute();

                    X509Store store;

                    store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                    store.Open(OpenFlags.ReadOnly);


                    foreach (X509Certificate2 certificate in store.Certificates)
                    {
                        string thumbPrint = (certificate.Thumbprint.Length > 0) ? certificate.Thumbprint : certificate.FriendlyName;

                        // Only certificates whose identifier is not in the baseline are listed;
                        // removed certificates are not reported, and unlike DBChanges the reply is
                        // sent even when it lists none.
                        if (!m_CertChangeArray.Contains(thumbPrint))
                        {
                            writer.WriteStartElement("object");
                            writer.WriteStartAttribute("objectType");
                            writer.WriteValue("certificates");
                            writer.WriteEndAttribute();

                            writer.WriteStartAttribute("path");
                            writer.WriteValue(thumbPrint);
                            writer.WriteEndAttribute();
                            writer.WriteEndElement();
                        
                        }

                    }
                    writer.WriteEndElement();

                    writer.WriteEndDocument();
                    writer.Flush();
                    writer.Close();

                    strResponse = sb.ToString();
                  

                }
                #endregion
                #region ProcessDbDump
                else if (string.Compare(strOpCode, DBDUMP, true) == 0)
                {

                    //Send all request
                    StringBuilder sb = new StringBuilder();

                    XmlWriter writer = XmlWriter.Create(sb);
                    writer.WriteStartDocument();
                    writer.WriteStartElement("output");
                    writer.WriteStartAttribute("type");
                    writer.WriteValue(DBDUMP);
                    writer.WriteEndAttribute();
                    writer.WriteStartAttribute("serverName");
                    writer.WriteValue(Environment.MachineName);
                    writer.WriteEndAttribute();

                    // The data source is the local machine name plus the path attribute as
                    // instance name when given, e.g. path "SQLEXPRESS" on host H gives
                    // "H\SQLEXPRESS"; an empty path gives just "H", the default instance.
                    string strServerNameAndInstance = Environment.MachineName + ((strPathReq.Length > 0) ? "\\" + strPathReq : "");

                    SqlConnectionStringBuilder oConnBuilder = new SqlConnectionStringBuilder();
                    oConnBuilder.DataSource = strServerNameAndInstance;
                    oConnBuilder.InitialCatalog = "master";
                    // Integrated security connects as the Windows account that runs this process,
                    // to the master database where sys.databases is listed.
                    oConnBuilder.IntegratedSecurity = true;
                    string strDBInfo = oConnBuilder.ConnectionString;
                    LogInformation("DB Server is {0}", strDBInfo);
                    SqlConnection oConn = new SqlConnection(strDBInfo);
                    SqlCommand oComm = new SqlCommand("select name from sys.databases", oConn);
                    oConn.Open();
                    SqlDataReader oReader = oComm.ExecuteReader();

                    while (oReader.Read())
                    {
                        writer.WriteStartElement("object");
                        writer.WriteStartAttribute("objectType");
                        writer.WriteValue("database");
                        writer.WriteEndAttribute();

                        writer.WriteStartAttribute("path");
                        writer.WriteValue(oReader.GetValue(0).ToString());
                        writer.WriteEndAttribute();
                        writer.WriteEndElement();

                        // Each listed name joins the baseline used by DBChanges.
                        m_DBChangeArray.Add(oReader.GetValue(0).ToString());
                    }
                    oReader.Close();
                    oConn.Close();

                    writer.WriteEndElement();

                    writer.WriteEndDocument();
                    writer.Flush();
                    writer.Close();


                    strResponse = sb.ToString();


                }

                #endregion
                #region ProcessDbChangeRequest
                else if (string.Compare(strOpCode, DBCHANGES, true) == 0)
                {

                    //Send all request
                    StringBuilder sb = new StringBuilder();

                    XmlWriter writer = XmlWriter.Create(sb);
                    writer.WriteStartDocument();
                    writer.WriteStartElement("output");
                    writer.WriteStartAttribute("type");
                    writer.WriteValue(DBCHANGES);
                    writer.WriteEndAttribute();

                    // Set when at least one new database is written, so a reply containing no
                    // object elements is dropped below.
                    bool bChangeReported = false;
                    writer.WriteStartAttribute("serverName");
                    writer.WriteValue(Environment.MachineName);
                    writer.WriteEndAttribute();

                    string strServerNameAndInstance = Environment.MachineName + ((strPathReq.Length > 0) ? "\\" + strPathReq : "");

                    SqlConnectionStringBuilder oConnBuilder = new SqlConnectionStringBuilder();
                    oConnBuilder.DataSource = strServerNameAndInstance;
                    oConnBuilder.InitialCatalog = "master";
                    oConnBuilder.IntegratedSecurity = true;
                    string strDBInfo = oConnBuilder.ConnectionString;
                    LogInformation("DB Server is {0}", strDBInfo);
                    SqlConnection oConn = new SqlConnection(strDBInfo);
                    SqlCommand oComm = new SqlCommand("select name from sys.databases", oConn);
                    oConn.Open();
                    SqlDataReader oReader = oComm.ExecuteReader();

                    while (oReader.Read())
                    {
                        string strDB = oReader.GetValue(0).ToString();
                        if (!m_DBChangeArray.Contains(strDB))
                        {
                            bChangeReported = true;
                            writer.WriteStartElement("object");
                            writer.WriteStartAttribute("objectType");
                            writer.WriteValue("database");
                            writer.WriteEndAttribute();

                            writer.WriteStartAttribute("path");
                            writer.WriteValue(strDB);
                            writer.WriteEndAttribute();
                            writer.WriteEndElement();
                        }
                    }
                    oReader.Close();
                    oConn.Close();

                    writer.WriteEndElement();

                    writer.WriteEndDocument();
                    writer.Flush();
                    writer.Close();

                    strResponse = bChangeReported ? sb.ToString() :"";
                    
                }
                #endregion
            }
            catch (Exception ex)
            {
                LogInformation( "Exception in Processing Message{0}", ex.Message);

            }

            // A send failure is logged with the inner exception's message when there is one.
            if (strResponse.Length > 0)
            {
                try
                {
                    LogInformation("Sending  message to {0}", _outgoingRespMsgQueue);
                    SendMessage(strResponse, RESPMSG, _outgoingRespMsgQueue);


                }
                catch (Exception ex)
                {
                    LogInformation("Exception while sending{0}{1}", ex.Message, (((ex.InnerException!=null)? ex.InnerException.Message:"")));
                  
                }

            }
        }


        /// <summary>
        /// Runs an executable without the shell and captures both output streams. Any exception
        /// while starting or reading is returned as text in strErr, leaving strOut empty or
        /// partial.
        /// </summary>
        static void RunCommand(string strExe, string strArgs, out string strOut, out string strErr)
        {
            strOut = "";
            strErr = "";
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(strExe, strArgs);
                info.RedirectStandardError = true;
                info.RedirectStandardOutput = true;
                info.UseShellExecute = false;
                info.CreateNoWindow = false;
                Process p = new Process();
                p.StartInfo = info;
                p.Start();
                StreamReader strmOut = p.StandardOutput;
                StreamReader strmErr = p.StandardError;
                // Reading stderr in the background while stdout is read to its end keeps the child
                // from stalling when it fills the stderr pipe while this thread waits on stdout.
                System.Threading.Tasks.Task<string> errRead = strmErr.ReadToEndAsync();
                strOut = strmOut.ReadToEnd();
                strErr = errRead.Result;


            }
            catch (Exception ex)
            {
                strErr = string.Format("{0}", ex);
            }
        }
        /// <summary>
        /// Detects MSMQ by reading, through WMI, the product version of the executable registered
        /// for the MSMQ service. A missing service, an unreadable path or an empty version all
        /// reach the catch, which runs ocsetup with MSMQ-Server and ignores its output.
        /// </summary>
        public static void InstallMSMQIfNotInstalled()
        {
            try
            {

                //check if MSMQ is installed


                string msmqVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(
                    
                    new System.Management.ManagementObject("Win32_Service.Name=\"MSMQ\"").Properties["PathName"].Value.ToString()).ProductVersion;

                if (msmqVersion.Length == 0)
                    throw new InvalidOperationException("MSMQ not installed");

            }
            catch (Exception)
            {
                Console.WriteLine("installing MSMQ");
                string strOut;
                string strErr;
                RunCommand("ocsetup", "MSMQ-Server", out strOut, out strErr);
            }
        }

       
        /// <summary>
        /// Needs more than two arguments, each of the form -NAME:value, with INCOMINGMSGQ,
        /// OUTLOGMSGQ and OUTRESPMSGQ as names matched case-insensitively; other arguments are
        /// ignored, and a later duplicate replaces an earlier one. If any of the three is missing
        /// it returns 0 without starting.
        /// </summary>
        static int Main(string[] args)
        {
            

            if (args.Length > 2)
            {
                InstallMSMQIfNotInstalled();
                string inMsgQ = "";
                string outMsgQ = "";
                string outRespQ = "";
                foreach (string incomingParam in args)
                {
                    if (incomingParam.StartsWith("-INCOMINGMSGQ:",StringComparison.OrdinalIgnoreCase ))
                    {
                        // The value is everything after the first colon, so a queue path that
                        // holds colons stays whole, e.g.
                        // "-INCOMINGMSGQ:FormatName:DIRECT=OS:h\private$\q" yields
                        // "FormatName:DIRECT=OS:h\private$\q".
                        inMsgQ = incomingParam.Substring(incomingParam.IndexOf(":") + 1, (incomingParam.Length - (incomingParam.IndexOf(":") + 1)));
                    }
                    else if (incomingParam.StartsWith("-OUTLOGMSGQ:", StringComparison.OrdinalIgnoreCase))
                    {
                        outMsgQ = incomingParam.Substring(incomingParam.IndexOf(":") + 1, (incomingParam.Length - (incomingParam.IndexOf(":") + 1)));
                    }
                    else if (incomingParam.StartsWith("-OUTRESPMSGQ:", StringComparison.OrdinalIgnoreCase))
                    {
                        outRespQ = incomingParam.Substring(incomingParam.IndexOf(":") + 1, (incomingParam.Length - (incomingParam.IndexOf(":") + 1)));
                    }

                }

                if ((inMsgQ.Length > 0) && (outRespQ.Length > 0) && (outMsgQ.Length > 0))
                {
                    RemNotificationSvc oNotifSvc = new RemNotificationSvc(outMsgQ, outRespQ, inMsgQ);
                    //Keep-Alive
                    Console.WriteLine("Started Listener. Press the enter key to exit...");
                    // Blocks until Enter is pressed; Stop then signals the registry thread, whose
                    // exit lets the process end.
                    Console.ReadLine();
                    oNotifSvc.Stop();
                }
            }

            

            return 0;
        }


        //Get RegKey values
        string WriteEntry(string strName)
        {
            //RegKeyChanges entry
            StringBuilder sb = new StringBuilder();

            // Builds a regkeyChanges reply naming a single key, rebuilt as "HKLM" plus the
            // directory separator plus the relative path, e.g. "Software\X" gives
            // "HKLM\Software\X" on Windows.
            XmlWriter writer = XmlWriter.Create(sb);
            writer.WriteStartDocument();
            writer.WriteStartElement("output");
            writer.WriteStartAttribute("type");
            writer.WriteValue(REGCHANGES);
            writer.WriteEndAttribute();
            writer.WriteStartAttribute("serverName");
            writer.WriteValue(Environment.MachineName);
            writer.WriteEndAttribute();
            writer.WriteStartElement("object");
            writer.WriteStartAttribute("path");
            writer.WriteValue("HKLM" + Path.DirectorySeparatorChar + strName);
            writer.WriteEndAttribute();
            writer.WriteEndElement();
            writer.WriteEndElement();

            writer.WriteEndDocument();
            writer.Flush();
            writer.Close();

            return sb.ToString();
        }

        #region RegistryMonitorThread
        /// <summary>
        /// Watch the keys of m_RegKeyPathArray and send a regkeyChanges response for each change, until Stop().
        /// </summary>
        unsafe void RegistryMonitorThread()
        {
            // Parallel lists holding one entry per key that opened: index i refers to the same key
            // in all three, and wait slot i + 1 maps back to index i.
            ArrayList keyNames = new ArrayList();
            ArrayList keyHandles = new ArrayList();
            ArrayList keyEvents = new ArrayList();
            int iFilter = (int)(REG_NOTIFY_CHANGE_LAST_SET | REG_NOTIFY_CHANGE_NAME | REG_NOTIFY_CHANGE_ATTRIBUTES | REG_NOTIFY_CHANGE_SECURITY);

            foreach (string strKey in m_RegKeyPathArray)
            {
                IntPtr hKey;
                // A nonzero status from RegOpenKey means the key could not be opened; it is logged
                // and left out of the wait set, so the indexes stay aligned.
                if (RegOpenKey((IntPtr)unchecked((int)HKEY_LOCAL_MACHINE), strKey, out hKey) != IntPtr.Zero)
                {
                    LogInformation("Unable to open registry key {0}", strKey);
                    continue;
                }
                // One auto-reset event per key; with async true the call returns at once and the
                // event is signalled on the next change to the key or its subtree.
                IntPtr hEvent = CreateEvent(IntPtr.Zero, false, false, null);
                RegNotifyChangeKeyValue(hKey, true, iFilter, hEvent, true);
                keyNames.Add(strKey);
                keyHandles.Add(hKey);
                keyEvents.Add(hEvent);
            }

            // Slot 0 is the stop event and slots 1..n the key events, e.g. three opened keys give
            // four handles. The native wait accepts at most 64 handles, so at most 63 keys can be
            // watched together.
            IntPtr* handles = stackalloc IntPtr[keyEvents.Count + 1];
            handles[0] = m_hRegWatchEndSignalEvent;
            for (int i = 0; i < keyEvents.Count; i++)
            {
                handles[i + 1] = (IntPtr)keyEvents[i];
            }

            while (true)
            {
                // The result is the index of the lowest signalled handle; 0 is the stop event, and
                // anything outside 1..n, including the failure value -1, ends the loop.
                int iIndex = WaitForMultipleObjects(keyEvents.Count + 1, handles, false, INFINITE) - WAIT_OBJECT_0;
                if (iIndex <= 0 || iIndex > keyEvents.Count)
                {
                    break;
                }
                string strKey = (string)keyNames[iIndex - 1];
                // Records the key once no matter how often it changes.
                if (!m_RegKeyPathChangeArray.Contains(strKey))
                {
                    m_RegKeyPathChangeArray.Add(strKey);
                }
                LogInformation("Registry key {0} changed", strKey);
                try
                {
                    SendMessage(WriteEntry(strKey), RESPMSG, _outgoingRespMsgQueue);
                }
                catch (Exception ex)
                {
                    LogInformation("Exception while sending{0}", ex.Message);
                }
                // Registry notification fires once per registration, so the key is registered
                // again to catch its next change.
                RegNotifyChangeKeyValue((IntPtr)keyHandles[iIndex - 1], true, iFilter, (IntPtr)keyEvents[iIndex - 1], true);
            }

            // Cleanup runs only after the loop ends; the end event is closed here as well, once
            // the thread no longer waits on it.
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

        /// <summary>
        /// Stop the thread by triggering a stop event.
        /// </summary>
        public void Stop()
        {
            // trigger stop event
            if (!SetEvent(m_hRegWatchEndSignalEvent))
            {
                // SetEvent returns false when the handle is invalid, for instance after the
                // monitor thread has already closed it.
                LogInformation("Failed to stop the thread");
            }


        }
        #endregion
    }

}
