using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Security.AccessControl;
using System.Threading;

namespace WebServerFarmWatchSvc
{
    public class TempAgentContext : IDisposable
    {
        private const int RETRYATTEMPTS = 5;
        private const int RETRYINTERVAL = 1000; // 1 sec

        private string _guid;
        private string _remoteDestDir;
        private string _remoteDestShare;
        private bool _remoteDestShareNeedsToBeCleanedUp = false;
        private string _remoteWindowsDir;
        private string _remoteWindowsShare;
        private ManagementScope _manScope;
        private ManagementObject _processObject;
        private string _agentUrl = "";
        private LocationInfo locationInfo;  

        //Constructor
        public TempAgentContext(string strPCName, string strPassword, string strUID, 
                                string strInMsgQ, string strOutLogMsgQ, string strOutRespMsgQ)
        {
            try
            {
                locationInfo = new LocationInfo();

                locationInfo.ComputerName = strPCName;
                locationInfo.UserName = strUID;
                locationInfo.Password = strPassword;
                locationInfo.InReqMsgQ = strInMsgQ;
                locationInfo.OutLogMsgQ = strOutLogMsgQ;
                locationInfo.OutRespMsgQ = strOutRespMsgQ;

                Guid = System.Guid.NewGuid().ToString();
                Initialize();
            }
            catch
            {
                Dispose();
                throw;
            }       
        } //End Constructor

        ~TempAgentContext()
        {
            Console.WriteLine("Temp Agent destroyed");
        } //End Finalizer

        private void Initialize()
        {
            // if we create the remote directory name; on the off chance that it already exists
            // then it would already be cleaned as an artifact of the previous execution and
            // we would be out of luck - better to risk it ...? can be discussed.
            CreateRemoteDirectories();
            List<string> files = new List<string>();
            files.AddRange(new string[] { "RemNotification.exe" });  
            foreach (string file in files)
            {
                CopyFile(file);
            }       

            //Create the process using the WMI management object, so that the params could be set
            using (ManagementClass classObject = GetManagementClass(ManagementScope, "Win32_Process"))
            using (ManagementBaseObject methodParams = classObject.GetMethodParameters("Create"))
            {
                string createCommand = Path.Combine(RemoteDestDir, "RemNotification.exe");
                createCommand += String.Format(" -INCOMINGMSGQ:{0} -OUTLOGMSGQ:{1} -OUTRESPMSGQ:{2}", locationInfo.InReqMsgQ, locationInfo.OutLogMsgQ, locationInfo.OutRespMsgQ);
                methodParams["CommandLine"] = createCommand;

                string processId;
                using (ManagementBaseObject managementObject = classObject.InvokeMethod("Create", methodParams, null))
                {                
                    // Win32_Process.Create returns 0 on success, else an error code and no ProcessId
                    if (Convert.ToInt32(managementObject["ReturnValue"]) != 0)
                        throw new InvalidOperationException(String.Format("Unable to start {0} on {1}: Win32_Process.Create returned {2}", createCommand, locationInfo.ComputerName, managementObject["ReturnValue"]));
                    processId = managementObject["ProcessId"].ToString();
                } //End of using

                // we have to search the win32 process class - doesn't allow for creation of the ManagementObject
                // with the ProcessId. Per the API, ManagementObjects only have access to the key properties
                // post object creation...
                ObjectQuery processQuery = new ObjectQuery("SELECT * FROM Win32_Process WHERE ProcessId = " + processId);
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(ManagementScope, processQuery))              
                {          
                    using (ManagementObjectCollection queryResults =  searcher.Get())
                    {    
                        foreach (ManagementObject mo in queryResults)
                        {            
                            _processObject = mo;                
                        }
                    }
                }
            }     
        }

        private void CreateRemoteDirectories()
        {
            // in the remote case( if it matters ), grant the builtin administrators group  ownnership
            // of the directory and owning permissions
            DirectorySecurity directorySecurity = new DirectorySecurity();
            directorySecurity.SetSecurityDescriptorSddlForm("D:PAI(A;;FA;;;BA)");

            try
            {
                Directory.CreateDirectory(RemoteDestShare, directorySecurity);

                // to be safe set this to true
                _remoteDestShareNeedsToBeCleanedUp = true;
            }
            catch(IOException)
            {
            }
        }

        public void Dispose()
        {
            // terminate the remote notification process, if one was started
            if (_processObject != null)
            {
                try
                {
                    try
                    {
                        object[] terminateParams = new object[] { 0 };
                        _processObject.InvokeMethod("Terminate", terminateParams);
                    }
                    catch (ManagementException)
                    {
                    }
                }
                finally
                {
                    _processObject.Dispose();
                    _processObject = null;
                    GC.SuppressFinalize(this);
                }
            }

            // remove the remote directory, retrying a few times while it is still locked
            if (_remoteDestShareNeedsToBeCleanedUp)
            {
                int attempts = 0;
                do
                {
                    try
                    {
                        if (Directory.Exists(RemoteDestShare))
                        {
                            Directory.Delete(RemoteDestShare, true);
                        }
                        _remoteDestShareNeedsToBeCleanedUp = false;
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                    catch (IOException)
                    {
                    }

                    if (_remoteDestShareNeedsToBeCleanedUp)
                    {
                        if (++attempts > RETRYATTEMPTS)
                        {
                            _remoteDestShareNeedsToBeCleanedUp = false;
                        }
                        else
                        {
                            Thread.Sleep(RETRYINTERVAL);
                        }
                    }
                } while (_remoteDestShareNeedsToBeCleanedUp);
            }
        } //End of Dispose method

        private void CopyFile(string fileName)
        {
            Debug.Assert(!String.IsNullOrEmpty(fileName));
            string curPath = System.Configuration.ConfigurationSettings.AppSettings["BINPATH"];  //directory of the current service executable
            FileCopy(Path.Combine(curPath, fileName), Path.Combine(RemoteDestShare, fileName));
        }//End CopyFile method

        private static string GetRemoteWindowsFolder(ManagementScope manScope, string computerName)
        {
            // for some reason DO want to swallow all errors
            // since code callers will not deal with an empty string
            // very well. So swallow errors and return ""
            Debug.Assert(manScope != null);
            Debug.Assert(!String.IsNullOrEmpty(computerName));

            try
            {
                using (ManagementClass managementClass = GetManagementClass(manScope, @"Win32_OperatingSystem"))
                {
                    foreach (ManagementObject obj in managementClass.GetInstances())
                    {
                        using (obj)
                        {
                            string prop = obj.GetPropertyValue("WindowsDirectory") as string;
                            if (!String.IsNullOrEmpty(prop))
                            {
                                return prop;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return "";
        }

        private static ManagementClass GetManagementClass(ManagementScope manScope, string className)
        {
            Debug.Assert(manScope != null);
            Debug.Assert(!String.IsNullOrEmpty(className));

            // WMI stuff annoys the crap out of me, I feel its easier to just pass everything
            // as arguments, instead of trying to set up members which basically mirror what's
            // in local variables anyway. There must be another way...
            ObjectGetOptions options = new ObjectGetOptions();
            ManagementPath managementPath = new ManagementPath(className);
            ManagementClass managementClass = new ManagementClass(manScope, managementPath, options);
            return managementClass;
        }

        private string RemoteDestDir
        {
            get
            {
                if (String.IsNullOrEmpty(_remoteDestDir))
                {
                    string windowsTempDir = Path.Combine(RemoteWindowsDir, "TEMP");
                    _remoteDestDir = Path.Combine(Path.Combine(windowsTempDir, "PC"), Guid);
                }
                return _remoteDestDir;
            }
        }

        public string RemoteDestShare
        {
            get
            {
                if (String.IsNullOrEmpty(_remoteDestShare))
                {
                    _remoteDestShare = locationInfo.ConvertToRemotePath(RemoteDestDir);
                }
                return _remoteDestShare;
            }
        }

        public string AgentUrl
        {
            get { return _agentUrl; }
        }

        public string RemoteWindowsDir
        {
            get
            {
                if (String.IsNullOrEmpty(_remoteWindowsDir))
                {
                    _remoteWindowsDir = GetRemoteWindowsFolder(ManagementScope, locationInfo.ComputerName);
                }
                return _remoteWindowsDir;
            }
        }

        public string RemoteWindowsShare
        {
            get
            {
                if (String.IsNullOrEmpty(_remoteWindowsShare))
                {
                    _remoteWindowsShare = locationInfo.ConvertToRemotePath(RemoteWindowsDir);
                }
                return _remoteWindowsShare;
            }
        }

        private ManagementScope ManagementScope
        {
            get
            {
                if (_manScope == null)
                {
                    _manScope = GetManagementScope(locationInfo);
                }
                return _manScope;
            }
        }

        private static ManagementScope GetManagementScope(LocationInfo locationInfo)
        {
            Debug.Assert(locationInfo != null);

            ConnectionOptions options = new ConnectionOptions();
            options.Impersonation = ImpersonationLevel.Impersonate;
            options.EnablePrivileges = true;
            if (!String.IsNullOrEmpty(locationInfo.UserName))
            {
                options.Username = locationInfo.UserName;
                options.Password = locationInfo.Password;
            }
            string managementPath = String.Format(@"\\{0}\ROOT\CIMV2", locationInfo.ComputerName);
            ManagementScope manScope = new ManagementScope(managementPath, options);
            try
            {
                manScope.Connect();
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // ignore this exception, some versions on Windows don't support
                // ConnectionOptions.EnablePrivileges
            }
            return manScope;
        }// End GetManagementScope method

        private static void FileCopy(string source, string dest)
        {
            File.Copy(source, dest, true);
        }//End FileCopy method

        private string Guid
        {
            get { return _guid; }
            set { _guid = value; }
        }
    }
}
