/*
 * Shared constants for the service: templates for MSMQ private queue paths, timing values, string
 * keys that name dumps, change sets, messages and operations, and the column names of the server
 * table. Nothing here holds state, and every value is a compile-time constant.
 */
using System.Configuration.Install;
using System.Management;
using System.Messaging;
using System.Net.Configuration;
using System.Security;
using System.ServiceProcess;
using Microsoft.Web.Deployment;

namespace WebServerFarmWatchSvc
{
    public static class CONSTS
    {
        /// <summary>
        /// Direct format name for a private queue on another machine, with {0} as the host and {1}
        /// as the queue: server1 and q1 give FormatName:Direct=OS:server1\private$\q1.
        /// </summary>
        public const string REMOTEQUEUEFORMAT = "FormatName:Direct=OS:{0}\\private$\\{1}";
        /// <summary>
        /// Path of a private queue on the local machine, with {0} as the queue name: q1 gives
        /// .\private$\q1.
        /// </summary>
        public const string LOCALQUEUEFORMAT = ".\\private$\\{0}";
        public const int MAXATTEMPTS = 30;
        public const int SECOND = 1000;
        /// <summary>
        /// Built from SECOND: 60 * 1000 = 60000.
        /// </summary>
        public const int MINUTE = 60 * SECOND;
        public const string GACINFO = "GACINFO";
        public const string GACDUMP = "gacDump";
        public const string DBDUMP = "DBDump";
        public const string CERTDUMP = "CertDump";
        public const string DBCHANGES = "DBChanges";
        public const string CERTCHANGES = "CertChanges";
        public const string ACLCHANGE = "ACLCHANGE";
        /// <summary>
        /// Written as a literal, but it equals 10 * SECOND.
        /// </summary>
        public const int SLEEPTIME = 10000;
        public const string REGCHANGES = "regkeyChanges";
        /// <summary>
        /// Operation names contain spaces, so any match against them must use the exact text.
        /// </summary>
        public const string GETCHANGESOP = "Get Changes";
        public const string LOGMESSAGE = "LogInformation";
        public const string RESPMSG = "ResponseMsg";
        public const string SYNCOP = "Sync Servers";
        public const string REVERTOP = "Revert Changes";
        public const string SYNCCHANGESOP = "Sync Changes";
        public const string ACCEPTOP = "Accept Changes";
        public const string COMPAREOP = "Compare Servers";
    }

    public static class SERVERNAMETBL
    {
        // all mappings to TargetServer SQL database table
        public const string SVRNAME = "ServerName";
        public const string UNAME = "UserName";
        public const string PWD = "Password";
        public const string DODB = "DoDBWatch";
    }
}
