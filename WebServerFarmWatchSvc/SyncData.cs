/*
 * Carries one unit of work to a thread-pool callback. It holds source and destination credentials,
 * the operation name, database and remote queue settings, and flags choosing what to fetch or
 * watch. It also holds the event the worker sets when it is done, which the queuing thread waits
 * on.
 */
using System.Threading;

namespace WebServerFarmWatchSvc
{
    public class SyncData
    {
        public string m_strSrcServerName;
        public string m_strSrcUserName;
        public string m_strSrcPassword;
        public string m_strDestServerName;
        public string m_strDestUserName;
        public string m_strDestPassword;
        public string m_strOperationType;
        public string m_strDBConnString;
        public string m_strRemoteMsgQPath;
        public ManualResetEvent m_CompletionEvt;
        public bool bGetAppHostConfig = false;
        public bool bGetAppHostSchema = false;
        public bool bGetReg = false;
        public bool bGetMachineConfig = false;
        public bool bGetRootWebConfig = false;
        public bool bGetCert = false;
        public bool bGetGAC = false;
        public bool bGetDB = false;
        public bool bGetContent = false;
        public bool bGetAppPool = false;
        public bool bDoDBWatch = false;

        /// <summary>
        /// Used for the startup snapshot work. It sets the source credentials and completion event,
        /// and every other string starts empty.
        /// </summary>
        public SyncData(string strSvrName, string strUID, string strPwd, ManualResetEvent evt)
        {
            m_strSrcPassword = strPwd;
            m_strSrcServerName = strSvrName;
            m_strSrcUserName = strUID;
            m_CompletionEvt = evt;
            m_strDestPassword="";
            m_strDestServerName="";
            m_strDestUserName="";
            m_strOperationType = "";
            m_strDBConnString = "";
            m_strRemoteMsgQPath = "";
        }

        /// <summary>
        /// Unlike the other constructor, this one leaves m_strDBConnString and m_strRemoteMsgQPath
        /// null and the event null. ProcessRequests fills the names and assigns the event before
        /// queuing.
        /// </summary>
        public SyncData()
        {
            m_strSrcPassword = "";
            m_strSrcServerName = "";
            m_strSrcUserName = "";
            m_CompletionEvt = null;
            m_strDestPassword = "";
            m_strDestServerName = "";
            m_strDestUserName = "";
            m_strOperationType = "";
        }          
    }
}
