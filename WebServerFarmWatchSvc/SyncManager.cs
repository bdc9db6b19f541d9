/*
 * Captures, compares and replicates web server configuration between servers of a farm through the
 * Web Deploy API, stores the results in SQL Server, and logs to a local private MSMQ queue.
 * GetServerSnapShot archives a source server's providers into per-provider folders under the
 * storage share, and GetChanges later syncs those archives against live providers in WhatIf mode,
 * recording the trace XML as change rows. GetDifferences compares inventory lists read from the
 * dump tables and runs WhatIf syncs between the two servers. Sync and SyncChanges apply changes,
 * using manifest files built from stored procedures or queries in a temporary GUID folder. Every
 * Web Deploy call goes through CallMsDeployAPI, which installs a fresh writer in _outputXmlWriter
 * that TraceEventHandler fills, so one instance runs one such call at a time.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using System.Configuration;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using Microsoft.Web.Deployment;
using System.Messaging;

namespace WebServerFarmWatchSvc
{
	class SyncManager
	{
		private const string ACLCHANGE = "ACLCHANGE";
		private const int MAXATTEMPTS = 30; //5 min
		private const int SECOND = 1000;
		private const int MINUTE = 60000;
        
		/// <summary>
		/// Root of the storage share. Snapshot archives go in a subfolder named after the source
		/// server; temporary manifest folders go under a subfolder named after the destination
		/// server.
		/// </summary>
		public string m_strStorageDirPath;
		/// <summary>
		/// Used by ExecuteCommandsInDB; both GetDataFromDB overloads read DBConnectString from
		/// configuration again instead.
		/// </summary>
		public string m_strDBConnString;
		/// <summary>
		/// The constructor sets this to true, so TraceEventHandler dumps trace events as XML into
		/// _outputXmlWriter rather than writing them to the log.
		/// </summary>
		private bool m_bOutputXml;
		public string m_strXmlDumpFilePath = "";
		/// <summary>
		/// Replaced at the start of every CallMsDeployAPI call with a writer over that call's
		/// MemoryStream. TraceEventHandler writes to whichever writer was installed most recently.
		/// </summary>
		private XmlTextWriter _outputXmlWriter;
	
		/// <summary>
		/// Both settings are read once here; the other appSettings keys (LogQueue,
		/// processorArchitecture lookups aside) are read on each use.
		/// </summary>
		public SyncManager()
		{
			m_strStorageDirPath = ConfigurationSettings.AppSettings["ServerSharePath"];
			m_strDBConnString = ConfigurationSettings.AppSettings["DBConnectString"];
			m_bOutputXml = true;
		}//SyncManager

		/// <summary>
		/// AppSettings returns null for a missing key, so callers receive null rather than an
		/// exception.
		/// </summary>
		public static string GetConfigVal(string strAttrib)
		{
			return ConfigurationSettings.AppSettings[strAttrib];
		}//GetConfigVal
		
		/// <summary>
		/// Formats the message, prefixes the current time and "SyncManager", writes it to the
		/// console and sends it to the MSMQ log queue. For example, ("System value:{0} is {1}",
		/// "processorArchitecture", "x86") produces "&lt;time&gt;:SyncManager:- System
		/// value:processorArchitecture is x86". Exceptions from formatting or from SendMessage are
		/// caught and only printed, so a logging failure does not reach callers.
		/// </summary>
		public void LogInformation(string strToLog, params Object[] args)
		{
			try
			{
				string strLogMsg = string.Format(strToLog, args);
				strLogMsg = string.Format("{0}:SyncManager:- {1}",DateTime.Now,strLogMsg);
				Console.WriteLine(strLogMsg);
				SendMessage(strLogMsg,"LogInformation");

			}
			catch (Exception e)
			{
				// The queue send may already have failed here, so only the console receives this
				// report.
				Console.WriteLine("Exception in LogInformation Function:{0}",e.Message);
			}
		}//LogInformation

		/// <summary>
		/// Opens the local private queue named by the LogQueue setting and sends the text with the
		/// ActiveX formatter, using strMessageType as the label. The queue has to exist; any send
		/// error propagates to the caller, which for LogInformation is caught there.
		/// </summary>
		public void SendMessage(string strMessage, string strMessageType)
		{
			MessageQueue mq = new MessageQueue(string.Format(".\\private$\\{0}",GetConfigVal("LogQueue")));
			mq.Formatter = new ActiveXMessageFormatter();
			Message mqMessage = new Message(strMessage,new ActiveXMessageFormatter());
			mqMessage.Label = strMessageType;
			mq.Send(mqMessage);

		}//SendMessage

		/// <summary>
		/// Reads one attribute of the systemInfo element from a Web Deploy dump of the systeminfo
		/// provider on the given computer. The file path passed to DumpProvider only decides which
		/// folder gets created; the XML comes back as a string. Any failure, including an empty
		/// dump, a missing element or a missing attribute, is logged and yields "".
		/// </summary>
		public string GetSystemValue(string strComputerName, string strUserName, string strPassword, string strAttributeName)
		{
			string outputDirPath = m_strStorageDirPath+"\\"+strComputerName;

			string attribValue = "";
			string strXml = DumpProvider("systeminfo", "",strComputerName, strUserName, strPassword,outputDirPath+"\\SystemInfo.xml");

			XmlDocument xdoc = new XmlDocument();
			try
			{
				xdoc.LoadXml(strXml);
				XmlNode nod = xdoc.SelectSingleNode("//systemInfo");
				// When the element or the attribute is absent, this dereference throws and the
				// catch below turns it into the empty result.
				attribValue = nod.Attributes[strAttributeName].Value;
				LogInformation("System value:{0} is {1}", strAttributeName, attribValue);
			}
			catch (Exception e)
			{
				LogInformation("Errory trying to get system value {0} : {1}", strAttributeName, e);
			}

			return attribValue;
		}//GetSystemValue

		/// <summary>
		/// Archives six providers of the source server into separate folders under the storage
		/// share, with WhatIf and ACLs off, so the archives are really written. GetChanges later
		/// reads the same folder names, so the two methods must agree on them.
		/// </summary>
		public void GetServerSnapShot (SyncData sData)
		{
			string outputDirPath = m_strStorageDirPath+"\\"+sData.m_strSrcServerName;

			// Each name is later used as a case-insensitive regex, and matching destination link
			// extensions are disabled, so apphostconfig is archived without those links.
			ArrayList alist = new ArrayList();
			alist.Add("ContentExtension");
			alist.Add("AppPoolExtension");

			CallMsDeployAPI("apphostconfig", "","archiveDir", outputDirPath+"\\apphostconfigArchiveDir",alist,sData, false, false);
			CallMsDeployAPI("apppoolconfig", "", "archiveDir", outputDirPath+"\\apppoolconfigArchiveDir",new ArrayList(), sData, false, false);
			CallMsDeployAPI("apphostschema", "", "archiveDir", outputDirPath+"\\apphostschemaArchiveDir",new ArrayList(), sData, false, false);
			CallMsDeployAPI("serverregsettings","","archiveDir", outputDirPath+"\\serverregsettingsArchiveDir",new ArrayList(), sData, false, false);

			// The comparison here is case-sensitive. "x86" selects rootwebconfig32 and
			// machineconfig32; any other value, including "" from a failed lookup, selects the 64
			// variants.
			string archName = (string.Compare(GetSystemValue(sData.m_strSrcServerName, sData.m_strSrcUserName, sData.m_strSrcPassword, "processorArchitecture"),"x86") == 0) ? "32" : "64";
			CallMsDeployAPI("rootwebconfig"+archName,"", "archiveDir", outputDirPath+"\\rootWebConfigArchiveDir",new ArrayList(), sData, false, false);
			CallMsDeployAPI("machineconfig"+archName,"","archiveDir", outputDirPath+"\\machineConfigArchiveDir",new ArrayList(), sData, false, false);

		}//GetServerSnapShot

		/// <summary>
		/// Runs one Web Deploy sync from a source provider/path to a destination and returns the
		/// collected trace XML wrapped in an output root. Each side is remote only when its server
		/// name is non-empty and differs from this machine, ignoring case. Credentials are set only
		/// when both user name and password are non-empty, and a temporary agent is used for remote
		/// sides. Every failure is logged and returns "", which callers treat as nothing to record.
		/// </summary>
		private string CallMsDeployAPI(string strSrcProvider, string strSrcPath, string strDestProvider, string strDestPath, ArrayList disableLinkList, SyncData sData, bool bWhatif, bool bIncludeAcls)
		{
			string strChangeXml = "";
			using (MemoryStream ms = new MemoryStream())
			{
				// The trace handlers attached below write into this writer, so it must exist
				// before the source object is created and the sync runs.
				_outputXmlWriter = new XmlTextWriter(ms, Encoding.UTF8);

				DeploymentBaseOptions srcBaseOptions = new DeploymentBaseOptions();
				// The source options carry the same trace handler as the destination options, so
				// events from both sides end up in one stream.
				srcBaseOptions.Trace += new EventHandler<DeploymentTraceEventArgs>(TraceEventHandler);
				srcBaseOptions.TraceLevel = TraceLevel.Info;
				srcBaseOptions.IncludeAcls = bIncludeAcls;
				// A matching or empty name leaves ComputerName unset, so the local machine is
				// used.
				if (!sData.m_strSrcServerName.Equals(System.Environment.MachineName, StringComparison.OrdinalIgnoreCase) && (sData.m_strSrcServerName.Length > 0) )
				{
					srcBaseOptions.ComputerName = sData.m_strSrcServerName;
					if (sData.m_strSrcUserName.Length > 0 && sData.m_strSrcPassword.Length > 0)
					{
						srcBaseOptions.UserName = sData.m_strSrcUserName;
						srcBaseOptions.Password = sData.m_strSrcPassword;
					}
					srcBaseOptions.TempAgent = true;
				}

				try
				{
					using (DeploymentObject sourceObject = DeploymentManager.CreateObject(strSrcProvider, strSrcPath, srcBaseOptions))
					{

						try
						{
							List<DeploymentLinkExtension> disabledExtensions = new List<DeploymentLinkExtension>();
							DeploymentSyncOptions syncOptions = new DeploymentSyncOptions();

							// The 64-bit to 32-bit configuration rule is not applied.
							syncOptions.Rules.Remove("IISConfigFrom64To32");

							DeploymentBaseOptions destBaseOptions = new DeploymentBaseOptions();
							destBaseOptions.Trace += new EventHandler<DeploymentTraceEventArgs>(TraceEventHandler);
							destBaseOptions.TraceLevel = TraceLevel.Info;

							foreach (DeploymentRule deplRule in syncOptions.Rules){
								string ruleName = deplRule.FriendlyName + " " + deplRule.Name;
								if (deplRule.Name.Equals("IISConfigFrom64To32", StringComparison.OrdinalIgnoreCase)){
									ruleName = "";
								}
							}
							// Names are regex patterns matched with IsMatch, so they match
							// substrings: "ContentExtension" disables every destination link
							// extension whose name contains that text in any case. An empty list
							// leaves all links enabled.
							if (disableLinkList.Count > 0)
							{
								foreach (string strLink in disableLinkList)
								{
									Regex re = new Regex(strLink, RegexOptions.IgnoreCase);
									foreach (DeploymentLinkExtension dlext in destBaseOptions.LinkExtensions)
									{
										if (re.IsMatch(dlext.Name))
										{
											dlext.Enabled = false;
										}
									}
								}
							}

							// The same locality and credential rules as for the source apply to
							// the destination.
							if (!sData.m_strDestServerName.Equals(System.Environment.MachineName, StringComparison.OrdinalIgnoreCase) && (sData.m_strDestServerName.Length > 0) )
							{
								destBaseOptions.ComputerName = sData.m_strDestServerName;
								if (sData.m_strDestUserName.Length > 0 && sData.m_strDestPassword.Length > 0)
								{
									destBaseOptions.UserName = sData.m_strDestUserName;
									destBaseOptions.Password = sData.m_strDestPassword;
								}
								destBaseOptions.TempAgent = true;
							}
							// With WhatIf set, Web Deploy reports what it would change without
							// changing the destination. GetChanges and GetDifferences rely on this
							// to collect differences as trace XML.
							syncOptions.WhatIf = bWhatif;
							destBaseOptions.IncludeAcls = bIncludeAcls;
							// With an empty destination provider, the overload without a provider
							// syncs to the same provider and path as the source, on the
							// destination options.
							if (strDestProvider.Length > 0)
							{
								sourceObject.SyncTo(strDestProvider, strDestPath, destBaseOptions, syncOptions);
							}
							else
							{
								sourceObject.SyncTo(destBaseOptions, syncOptions);
							}

							// Buffered trace output must reach the MemoryStream and the position
							// must return to 0 before reading, or the read would be short or
							// empty.
							_outputXmlWriter.Flush();
							ms.Seek(0, SeekOrigin.Begin);
							StreamReader sReader = new StreamReader(ms);
							strChangeXml = sReader.ReadToEnd();
							// The trace events form a fragment of sibling elements, so they are
							// wrapped in one root. When nothing was traced, "" becomes
							// "<output></output>", which is non-empty, so callers still record a
							// row for every sync that completed.
							if (!strChangeXml.StartsWith("<output>", StringComparison.OrdinalIgnoreCase))
							{
								strChangeXml = "<output>" + strChangeXml + "</output>";
							}

							LogInformation("Sync Successful SrcPC:{0} SrcUID:{1}",sData.m_strSrcServerName,sData.m_strSrcUserName);
							LogInformation("Sync Successful DestPC:{0} DestUID:{1}",sData.m_strDestServerName,sData.m_strDestUserName);
							LogInformation("Done dumping xmltrace");
						}
						catch (Exception ex)
						{
							// Errors raised during the sync itself are reported with both servers
							// and user names. Failures while creating the source object are caught
							// by the outer handler.
							LogInformation("Error syncing provider:{0} with path:{1}", strSrcProvider, strSrcPath);
							LogInformation("SrcPC:{0} SrcUID:{1}",sData.m_strSrcServerName,sData.m_strSrcUserName);
							LogInformation("DestPC:{0} DestUID:{1}",sData.m_strDestServerName,sData.m_strDestUserName);
							LogInformation("{0}",ex);
						}
					}
				}
				catch (Exception exc)
				{
					LogInformation("{0}:{1}", sData.m_strSrcServerName, exc);
				}
			}
			return strChangeXml;
		}//CallMsDeployAPI

		/// <summary>
		/// Attached to both sides' options in CallMsDeployAPI. Each event's XPath view is dumped at
		/// Info level into the current _outputXmlWriter.
		/// </summary>
		private void TraceEventHandler(object sender, DeploymentTraceEventArgs traceEvent)
		{
			if (m_bOutputXml == true)
			{
				XPathNavigator nav = traceEvent.CreateNavigator();
				OutputWriter.DumpNavigator(_outputXmlWriter, nav, null, false, TraceLevel.Info);
			}
			else
			{
				WriteEvent(traceEvent);
			}
		}

		private void WriteEvent(DeploymentTraceEventArgs e)
		{
			LogInformation("{0}", e.Message);
		}

		/// <summary>
		/// Reads a provider object on a computer (this machine when the name is empty) and
		/// serialises it at Verbose level inside an output element. A temporary agent is used
		/// whenever a name is given; credentials are set only when the name, user and password are
		/// all non-empty. Errors are logged and give "".
		/// </summary>
		private string DumpProvider(string strProvider, string strPath, string strComputername, string strUserName, string strPassword,string strOutXmlFilePath) 
		{
			string strXml = "";
			DeploymentBaseOptions destBaseOptions = new DeploymentBaseOptions();
			// Creates the folder for strOutXmlFilePath, but nothing in this method writes that
			// file.
			Directory.CreateDirectory(Path.GetDirectoryName(strOutXmlFilePath));			
			// ComputerName is set even for the local case, using the local machine name.
			destBaseOptions.ComputerName = ((strComputername.Length>0) ?strComputername : System.Environment.MachineName);
			if (strComputername.Length>0 && strUserName.Length>0 && strPassword.Length>0)
			{
				destBaseOptions.UserName = strUserName;
				destBaseOptions.Password = strPassword;
				destBaseOptions.TempAgent = true;

			}
			else if (strComputername.Length>0)
			{
				destBaseOptions.TempAgent = true;
			}
 
			try
			{
				using (DeploymentObject sourceObject = DeploymentManager.CreateObject(strProvider, strPath, destBaseOptions))
				{
					StringBuilder sb = new StringBuilder();
					// The StringBuilder receives the whole XML text, which becomes the return
					// value once the writer is flushed and closed.
					XmlWriter xmlWriter = XmlWriter.Create(sb);
					xmlWriter.WriteStartElement("output");
					OutputWriter.DumpObjectXml(xmlWriter, sourceObject, false, TraceLevel.Verbose);
					xmlWriter.WriteEndElement();
					xmlWriter.Flush();
					xmlWriter.Close();
					strXml = sb.ToString();
				}				

			}
			catch (Exception exc)
			{
				LogInformation("Exception trying to get dump provider:{0}", exc);
			}
			return strXml;
		}//DumpProvider

		/// <summary>
		/// Runs a non-query against the configured database. A non-empty query text wins over the
		/// stored procedure name, and parameters are bound only for the stored-procedure path. When
		/// both are empty it returns false without opening a connection. It returns true only after
		/// ExecuteNonQuery succeeds; a SqlException is logged and gives false, while other
		/// exceptions reach the caller.
		/// </summary>
		public bool ExecuteCommandsInDB(string strCommandQuery, string strSproc, NameValueCollection nvcParams)
		{
            bool bSuccess = false;
			
			//db connection			
			SqlConnection cnn = new SqlConnection(m_strDBConnString);

			//code for commands in the db						
			SqlCommand cmd;
			if (strCommandQuery.Length >  0)
			{
				 cmd = new SqlCommand(strCommandQuery, cnn);
			}
			else if(strSproc.Length > 0)
			{				
				cmd = new SqlCommand(strSproc, cnn);
				cmd.CommandType = CommandType.StoredProcedure;
				// nvcParams must not be null on this path. A key added twice yields one parameter
				// whose value is both values joined by a comma, because of how the
				// NameValueCollection indexer combines values.
				if (nvcParams.Count >  0)
				{
					NameObjectCollectionBase.KeysCollection paramNames                    = nvcParams.Keys;
					foreach (string paramName in paramNames)
					{                           
						cmd.Parameters.AddWithValue (paramName, nvcParams[paramName]);
					}
                }
			}
			else
			{
                return bSuccess;
			}
			try
			{
				cnn.Open();
				cmd.ExecuteNonQuery();
				bSuccess = true;
			}
			catch (SqlException e)
			{
				LogInformation("Exception in ExecuteCommandInDB:{0}",e);
			}
			// Closes the connection when it was opened, whether or not the command succeeded.
			if (String.Compare(cnn.State.ToString(),"Open",true) == 0) cnn.Close();
			return bSuccess;
			
		}//ExecuteCommands
        
        //The overload to write out to a file
		public bool  GetDataFromDB(string strQuery, string strSproc, NameValueCollection nvcParams, string strOutXmlPath)
		{
			// Runs a query or stored procedure returning XML and writes the concatenated top-level
			// nodes to strOutXmlPath, overwriting any existing file. It returns true only when the
			// XML is non-empty and the file is written. Sync and SyncChanges call the Web Deploy
			// manifest provider only on true, so an empty result skips that category. Parameters
			// are bound only for the stored-procedure path, and only a SqlException is caught
			// here.
			bool bSuccess = false;

			//db connection string
			string conn = ConfigurationSettings.AppSettings["DBConnectString"];

			//db connection			
			SqlConnection cnn = new SqlConnection(conn);
			//code for commands in the db						
			SqlCommand cmd = new SqlCommand();
			if (strQuery.Length >  0)
			{
				cmd = new SqlCommand(strQuery, cnn);
			}
			else if (strSproc.Length >  0) 
			{                   
				cmd = new SqlCommand(strSproc, cnn);
				cmd.CommandType = CommandType.StoredProcedure;
				if (nvcParams.Count >  0)
				{
					NameObjectCollectionBase.KeysCollection paramNames                    = nvcParams.Keys;
					foreach (string paramName in paramNames)
					{                           
						cmd.Parameters.AddWithValue (paramName, nvcParams[paramName]);
					}
				}
			}
			try
			{
				cmd.CommandTimeout = 300; // seconds: 5 minutes
				cnn.Open();				
				XmlReader xReader = cmd.ExecuteXmlReader();
				StringBuilder sb = new StringBuilder();

				// ReadOuterXml moves on to the next top-level node itself
				xReader.MoveToContent();
				// Several top-level elements, for example two sibling rows A and B, are appended
				// one after another as "<A/><B/>", with no wrapping root added.
				while (!xReader.EOF)
				{
					sb.Append(xReader.ReadOuterXml());
				}
				xReader.Close();
				string strXml = sb.ToString();
				if (strXml.Length > 0 )
				{
					StreamWriter sw = new StreamWriter(strOutXmlPath);
					sw.WriteLine(strXml);
					sw.Flush();
					sw.Close();
					bSuccess = true;
				}
				cnn.Close();
			}
			catch (SqlException e)
			{
				this.LogInformation("Error in GetDataFromDB:{0}",e);
			}
			if (cnn != null && (String.Compare(cnn.State.ToString(),"Open",true) == 0) ) cnn.Close();
			return bSuccess;            
		}//GetDataFromDB

		/// <summary>
		/// Returns each result row as a NameValueCollection mapping column name to a string value,
		/// with DB NULL mapped to "". The query path binds parameters when nvcParams is not null;
		/// the procedure path requires it to be non-null. Both empty gives an empty list. After a
		/// SqlException, the rows read so far are still returned.
		/// </summary>
		public ArrayList  GetDataFromDB(string strQuery, string strSproc, NameValueCollection nvcParams)
		{
			ArrayList altoreturn = new ArrayList();
			//db connection string
			string conn = ConfigurationSettings.AppSettings["DBConnectString"];

			//db connection			
			SqlConnection cnn = new SqlConnection(conn);
			//code for commands in the db						
			SqlCommand cmd;
			if (strQuery.Length >  0)
			{
				cmd = new SqlCommand(strQuery, cnn);
				if (nvcParams != null)
				{
					foreach (string paramName in nvcParams.Keys)
					{
						cmd.Parameters.AddWithValue (paramName, nvcParams[paramName]);
					}
				}
			}
			else if (strSproc.Length >  0) 
			{                   
				cmd = new SqlCommand(strSproc, cnn);
				cmd.CommandType = CommandType.StoredProcedure;
				if (nvcParams.Count >  0)
				{
					NameObjectCollectionBase.KeysCollection paramNames                    = nvcParams.Keys;
					foreach (string paramName in paramNames)
					{                           
						cmd.Parameters.AddWithValue (paramName, nvcParams[paramName]);
					}
				}
			}
			else
			{
				return altoreturn;
			}
			SqlDataReader sdr = null;
			try
			{
				cmd.CommandTimeout = 300; // seconds: 5 minutes
				cnn.Open();
				sdr = cmd.ExecuteReader();
							
				while (sdr.Read())
				{
					NameValueCollection nvc = new NameValueCollection();
					for (int i = 0; i < sdr.FieldCount; i++)
					{
						// Example: a row with dirPath "site1" and a NULL column x becomes
						// {dirPath:"site1", x:""}.
						string ret = (sdr.IsDBNull(i)) ? "" : sdr.GetValue(i).ToString();
						nvc.Add(sdr.GetName(i), ret);
					}
					altoreturn.Add(nvc);
				}
				sdr.Close();
				cnn.Close();
			}
			catch (SqlException e)
			{
				this.LogInformation("Error in GetDataFromDB:{0}",e);
			}
			// Cleanup for the exception path, where the reader and the connection may still be
			// open.
			if (sdr != null && !sdr.IsClosed) sdr.Close();
			if (cnn != null && (String.Compare(cnn.State.ToString(),"Open",true) == 0) ) cnn.Close();
			return altoreturn;            
		}//GetDataFromDB

		/// <summary>
		/// For each enabled category, syncs the snapshot archive (source) to the live provider on
		/// sData's destination server with WhatIf and ACLs on. Each non-empty trace is stored
		/// through AddConfigChanges, keyed by the source server name and a change type.
		/// GetServerSnapShot must have produced the archive folders under the source server's
		/// subfolder first.
		/// </summary>
		public void GetChanges(SyncData sData)
		{
			string dumpPath = m_strStorageDirPath + "\\" + sData.m_strSrcServerName;
			string changeXml = "";
			if (sData.bGetAppHostConfig == true)
			{
				ArrayList excludeLinkList = new ArrayList();
                excludeLinkList.Add("ContentExtension");
                excludeLinkList.Add("AppPoolExtension");
				changeXml = CallMsDeployAPI("archiveDir",dumpPath + "\\apphostconfigArchiveDir","apphostconfig","",excludeLinkList,sData, true, true);
				if (changeXml.Length > 0)
				{
					NameValueCollection nvc = new NameValueCollection();
					nvc.Add("@servername",sData.m_strSrcServerName);
					nvc.Add("@changetype","apphostconfigchanges");
					// Single quotes are doubled before the blob is passed as a parameter value.
					nvc.Add("@xmlBlob",changeXml.Replace("'","''"));
					this.ExecuteCommandsInDB("","AddConfigChanges",nvc);
					changeXml = "";
				}
			}

			if (sData.bGetAppPool == true)
			{
				changeXml = CallMsDeployAPI("archiveDir",dumpPath + "\\apppoolconfigArchiveDir","apppoolconfig","",new ArrayList(),sData, true, true);
				if (changeXml.Length > 0)
				{
					NameValueCollection nvc = new NameValueCollection();
					nvc.Add("@servername",sData.m_strSrcServerName);
					nvc.Add("@changetype","apppoolconfigchanges");
					nvc.Add("@xmlBlob",changeXml.Replace("'","''"));
					this.ExecuteCommandsInDB("","AddConfigChanges",nvc);
					changeXml = "";
				}
			}

			if (sData.bGetAppHostSchema == true)
			{
				changeXml = CallMsDeployAPI("archiveDir",dumpPath + "\\apphostschemaArchiveDir","apphostschema","",new ArrayList(),sData, true, true);
				if (changeXml.Length > 0)
				{
					NameValueCollection nvc = new NameValueCollection();
					nvc.Add("@servername",sData.m_strSrcServerName);
					nvc.Add("@changetype","apphostschemachanges");
					nvc.Add("@xmlBlob",changeXml.Replace("'","''"));
					this.ExecuteCommandsInDB("","AddConfigChanges",nvc);
					changeXml = "";
				}

			}

			// Registry settings go through the same WhatIf sync, but no row is written for them.
			if (sData.bGetReg == true)
			{
				CallMsDeployAPI("archiveDir",dumpPath + "\\serverregsettingsArchiveDir","serverregsettings","",new ArrayList(),sData, true, true);

			}

			// The architecture is looked up even when neither config flag is set. The comparison
			// ignores case, so "X86" also maps to "32", and "" from a failed lookup maps to "64".
			string archName = GetSystemValue(sData.m_strSrcServerName, sData.m_strSrcUserName, sData.m_strSrcPassword, "processorArchitecture");
			archName = (String.Compare(archName,"x86",true) == 0) ? "32" : "64";
			if (sData.bGetRootWebConfig == true)
			{
				changeXml = CallMsDeployAPI("archiveDir",dumpPath + "\\rootWebConfigArchiveDir","rootwebconfig"+archName,"",new ArrayList(), sData, true, true);
				if (changeXml.Length > 0)
				{
					NameValueCollection nvc = new NameValueCollection();
					nvc.Add("@servername",sData.m_strSrcServerName);
					nvc.Add("@changetype","rootwebconfigchanges");
					nvc.Add("@xmlBlob",changeXml.Replace("'","''"));
					this.ExecuteCommandsInDB("","AddConfigChanges",nvc);
					changeXml = "";
				}
			}

			if (sData.bGetMachineConfig == true)
			{
				changeXml = CallMsDeployAPI("archiveDir",dumpPath + "\\machineConfigArchiveDir","machineconfig"+archName,"",new ArrayList(), sData, true, true);
				if (changeXml.Length > 0)
				{
					NameValueCollection nvc = new NameValueCollection();
					nvc.Add("@servername",sData.m_strSrcServerName);
					nvc.Add("@changetype","machineconfigchanges");
					nvc.Add("@xmlBlob",changeXml.Replace("'","''"));
					this.ExecuteCommandsInDB("","AddConfigChanges",nvc);
					changeXml = "";
				}
			}

		}//GetChanges

		/// <summary>
		/// Projects column strColName out of both row lists and fills newonsrcList with values
		/// missing from the destination and newonDestList with values missing from the source.
		/// Example: source [a,b] and destination [b,c] give newonsrcList [a] and newonDestList [c].
		/// Duplicates are kept: a value listed twice in the source and absent from the destination
		/// is added twice. Note that the destination output comes before the source output in the
		/// parameter list.
		/// </summary>
		public void CompareList(ArrayList srcList, ArrayList destList, string strColName, ref ArrayList newonDestList, ref ArrayList newonsrcList )
		{
			ArrayList strSrcList = new ArrayList();
			ArrayList strDestList = new ArrayList();
			foreach(NameValueCollection nvc in srcList)
			{
				strSrcList.Add(nvc.Get(strColName));
			}
			foreach(NameValueCollection nvc in destList)
			{
				strDestList.Add(nvc.Get(strColName));
			}

			foreach (string strSrcObj in strSrcList)
			{
				if (!strDestList.Contains(strSrcObj)) newonsrcList.Add(strSrcObj);
			}

			foreach (string strDestObj in strDestList)
			{
				if (!strSrcList.Contains(strDestObj)) newonDestList.Add(strDestObj);
			}

		}//CompareList

		/// <summary>
		/// Writes source-only entries first and destination-only entries second. Because XmlWriter
		/// targets a StringBuilder, the declaration states utf-16. Two empty lists give just the
		/// output element with its type attribute.
		/// </summary>
		public string ArrayListToXml(ArrayList newonSrc, ArrayList newonDest, string strCompareType)
		{
			//<output type="contentcompare"><object path="..\..\root" message="ONLY_ON_DEST"/></output>
			StringBuilder sb = new StringBuilder();
			
			XmlWriter xmlWriter = XmlWriter.Create(sb);
			xmlWriter.WriteStartDocument();
			xmlWriter.WriteStartElement("output");
			xmlWriter.WriteStartAttribute("type");
			xmlWriter.WriteValue(strCompareType);
			xmlWriter.WriteEndAttribute();

			foreach (string strSrcObj in newonSrc)
			{
				xmlWriter.WriteStartElement("object");
				xmlWriter.WriteStartAttribute("path");
				xmlWriter.WriteValue(strSrcObj);
				xmlWriter.WriteEndAttribute();
				xmlWriter.WriteStartAttribute("message");
				xmlWriter.WriteValue("ONLY_ON_SOURCE");
				xmlWriter.WriteEndAttribute();
				xmlWriter.WriteEndElement();
			}

			foreach (string strDestObj in newonDest)
			{
				xmlWriter.WriteStartElement("object");
				xmlWriter.WriteStartAttribute("path");
				xmlWriter.WriteValue(strDestObj);
				xmlWriter.WriteEndAttribute();
				xmlWriter.WriteStartAttribute("message");
				xmlWriter.WriteValue("ONLY_ON_DEST");
				xmlWriter.WriteEndAttribute();
				xmlWriter.WriteEndElement();
			}
			xmlWriter.WriteEndElement();
			xmlWriter.WriteEndDocument();
			xmlWriter.Flush();
			xmlWriter.Close();
			return sb.ToString();
			
		}

		/// <summary>
		/// Writes a manifest file with an MSDeploy.dirPath root and one dirPath element per row,
		/// taken from the "path" column, overwriting any file at xmlPath. An empty list still
		/// produces the root element.
		/// </summary>
		public void GetContentManifest(ArrayList aL, string xmlPath)
		{
			XmlTextWriter xmlWriter = new XmlTextWriter(xmlPath, null);
			xmlWriter.WriteStartElement ("MSDeploy.dirPath");
			foreach (NameValueCollection nvc in aL)
			{
				xmlWriter.WriteStartElement ("dirPath");
				xmlWriter.WriteStartAttribute ("path");
				xmlWriter.WriteValue (nvc.Get("path"));
				xmlWriter.WriteEndAttribute (); 
				xmlWriter.WriteEndElement();
			}
			xmlWriter.WriteEndElement();
			xmlWriter.Flush();
			xmlWriter.Close();

		}

		/// <summary>
		/// Returns "" when the file does not exist; otherwise returns its whole text.
		/// </summary>
		private string GetFileContent(string strFilePath)
		{
			string strRetVal = "";
			if (File.Exists(strFilePath))
			{
				StreamReader sr = new StreamReader(strFilePath);
				strRetVal = sr.ReadToEnd();
				sr.Close();
			}
			return strRetVal;
		}

		/// <summary>
		/// Compares the two servers in sData. First, four inventory lists (content paths, GAC
		/// names, databases, certificate paths) are diffed from the dump tables, and each diff is
		/// passed as XML to its own compare procedure. Then WhatIf syncs from the source's live
		/// configuration to the destination's are recorded through AddConfigCompare. Each step runs
		/// even if an earlier one produced nothing.
		/// </summary>
		public void GetDifferences(SyncData sData)
		{
			string dumpPath = m_strStorageDirPath;

			NameValueCollection srcParams = new NameValueCollection();
			srcParams.Add("@servername", sData.m_strSrcServerName);
			NameValueCollection destParams = new NameValueCollection();
			destParams.Add("@servername", sData.m_strDestServerName);

			//This section is for content and content hardware profile compares
			ArrayList srcnamelist = this.GetDataFromDB("Select dirPath from contentdump where servername=@servername","",srcParams);
			ArrayList destnamelist = this.GetDataFromDB("Select dirPath from contentdump where servername=@servername","",destParams);
			ArrayList newsrcnames = new ArrayList();
			ArrayList newdestnames = new ArrayList();
			// The arguments are passed destination-first, matching CompareList's parameter order,
			// so newsrcnames ends up holding the values found only on the source.
			this.CompareList(srcnamelist, destnamelist, "dirPath",ref newdestnames, ref newsrcnames);
			string modXml = ArrayListToXml(newsrcnames, newdestnames, "contentcompare");			
			NameValueCollection nvc = new NameValueCollection();
			nvc.Add("@xmlBlob", modXml.Replace("'","''"));
			nvc.Add("@sourceserver", sData.m_strSrcServerName);
			nvc.Add("@destserver", sData.m_strDestServerName);
			this.ExecuteCommandsInDB("", "spContentCompare", nvc);
			//End: Content and content hardware profile compares

			//GAC compare
			srcnamelist = GetDataFromDB("Select fullgacname from gacdump where servername=@servername","",srcParams);
			destnamelist = GetDataFromDB("Select fullgacname from gacdump where servername=@servername","",destParams);
			newsrcnames = new ArrayList();
			newdestnames = new ArrayList();
			CompareList(srcnamelist, destnamelist, "fullgacname",ref newdestnames, ref newsrcnames);
			modXml = ArrayListToXml(newsrcnames, newdestnames, "gaccompare");
			nvc = new NameValueCollection();
			nvc.Add("@xmlBlob", modXml.Replace("'","''"));
			nvc.Add("@sourceserver", sData.m_strSrcServerName);
			nvc.Add("@destserver", sData.m_strDestServerName);
			this.ExecuteCommandsInDB("", "spGACCompare", nvc);

			//DB compare
			srcnamelist = GetDataFromDB("Select dbname from dbdump where servername=@servername","",srcParams);
			destnamelist = GetDataFromDB("Select dbname from dbdump where servername=@servername","",destParams);
			newsrcnames = new ArrayList();
			newdestnames = new ArrayList();
			CompareList(srcnamelist, destnamelist, "dbname",ref newdestnames, ref newsrcnames);
			modXml = ArrayListToXml(newsrcnames, newdestnames, "DBcompare");
			nvc = new NameValueCollection();
			nvc.Add("@xmlBlob", modXml.Replace("'","''"));
			nvc.Add("@sourceserver", sData.m_strSrcServerName);
			nvc.Add("@destserver", sData.m_strDestServerName);
			this.ExecuteCommandsInDB("", "spDBCompare", nvc);

			//cert compare
			srcnamelist = GetDataFromDB("Select path from certdump where servername=@servername","",srcParams);
			destnamelist = GetDataFromDB("Select path from certdump where servername=@servername","",destParams);
			newsrcnames = new ArrayList();
			newdestnames = new ArrayList();
			CompareList(srcnamelist, destnamelist, "path",ref newdestnames, ref newsrcnames);
			modXml = ArrayListToXml(newsrcnames, newdestnames, "certcompare");
			nvc = new NameValueCollection();
			nvc.Add("@xmlBlob", modXml.Replace("'","''"));
			nvc.Add("@sourceserver", sData.m_strSrcServerName);
			nvc.Add("@destserver", sData.m_strDestServerName);
			this.ExecuteCommandsInDB("", "spCertCompare", nvc);

			//config compare
			ArrayList excludeLinkList = new ArrayList();
			excludeLinkList.Add("ContentExtension");
			excludeLinkList.Add("AppPoolExtension");
			// The same exclusion list, with ContentExtension and AppPoolExtension, is reused for
			// the app pool and schema compares below.
			modXml = CallMsDeployAPI("apphostconfig", "", "apphostconfig", "", excludeLinkList, sData, true, true);
			if (modXml.Length > 0)
			{
				nvc = new NameValueCollection();
				nvc.Add("@sourceservername", sData.m_strSrcServerName);
				nvc.Add("@destservername", sData.m_strDestServerName);
				nvc.Add("@changetype", "apphostconfigcompare");
				nvc.Add("@xmlBlob", modXml.Replace("'","''"));
				this.ExecuteCommandsInDB("", "AddConfigCompare", nvc);
				modXml = "";
			}

			modXml = CallMsDeployAPI("apppoolconfig", "", "apppoolconfig", "", excludeLinkList, sData, true, true);
			if (modXml.Length > 0)
			{
				nvc = new NameValueCollection();
				nvc.Add("@sourceservername", sData.m_strSrcServerName);
				nvc.Add("@destservername", sData.m_strDestServerName);
				nvc.Add("@changetype", "apppoolconfigcompare");
				nvc.Add("@xmlBlob", modXml.Replace("'","''"));
				this.ExecuteCommandsInDB("", "AddConfigCompare", nvc);
				modXml = "";
			}

			modXml = CallMsDeployAPI("apphostschema", "", "apphostschema", "", excludeLinkList, sData, true, true);
			if (modXml.Length > 0)
			{
				nvc = new NameValueCollection();
				nvc.Add("@sourceservername", sData.m_strSrcServerName);
				nvc.Add("@destservername", sData.m_strDestServerName);
				nvc.Add("@changetype", "apphostschemacompare");
				nvc.Add("@xmlBlob", modXml.Replace("'","''"));
				this.ExecuteCommandsInDB("", "AddConfigCompare", nvc);
				modXml = "";
			}

			//Now do root.config and machine.config
			string sourceArch = GetSystemValue(sData.m_strSrcServerName, sData.m_strSrcUserName, sData.m_strSrcPassword, "processorArchitecture");
			sourceArch = (String.Compare(sourceArch,"x86",true) == 0) ? "32" : "64";
			string destArch = GetSystemValue(sData.m_strDestServerName, sData.m_strDestUserName, sData.m_strDestPassword, "processorArchitecture");
			destArch = (String.Compare(destArch,"x86",true) == 0) ? "32" : "64";

			modXml = CallMsDeployAPI("rootwebconfig"+sourceArch, "", "rootwebconfig"+destArch, "", new ArrayList(), sData, true, true);
			if (modXml.Length > 0)
			{
				nvc = new NameValueCollection();
				nvc.Add("@sourceservername", sData.m_strSrcServerName);
				nvc.Add("@destservername", sData.m_strDestServerName);
				nvc.Add("@changetype", "rootwebconfigcompare");
				nvc.Add("@xmlBlob", modXml.Replace("'","''"));
				this.ExecuteCommandsInDB("", "AddConfigCompare", nvc);
				modXml = "";
			}

			modXml = CallMsDeployAPI("machineconfig"+sourceArch, "", "machineconfig"+destArch, "", new ArrayList(), sData, true, true);
			if (modXml.Length > 0)
			{
				nvc = new NameValueCollection();
				nvc.Add("@sourceservername", sData.m_strSrcServerName);
				nvc.Add("@destservername", sData.m_strDestServerName);
				nvc.Add("@changetype", "machineconfigcompare");
				nvc.Add("@xmlBlob", modXml.Replace("'","''"));
				this.ExecuteCommandsInDB("", "AddConfigCompare", nvc);
				modXml = "";
			}

			return;

		}//GetDifferences

		/// <summary>
		/// Applies a full sync from source to destination with WhatIf and ACLs off. For each of
		/// GAC, certificates and databases, a compare procedure writes a manifest into a temporary
		/// GUID folder, and the manifest provider syncs it. Configuration is synced afterwards. The
		/// temporary folder is removed only when every step finishes; an exception leaves it in
		/// place.
		/// </summary>
		public void Sync(SyncData sData)
		{
			string dumpPath = m_strStorageDirPath + "\\" + sData.m_strDestServerName;
			string outputDirPath = dumpPath +Path.DirectorySeparatorChar+ Guid.NewGuid().ToString();
			try 
			{
				Directory.CreateDirectory(outputDirPath);
				//Sync GAC
				if (sData.bGetGAC == true)
				{
					NameValueCollection nvc = new NameValueCollection();
					nvc.Add("@sourceservername",sData.m_strSrcServerName);
					nvc.Add("@destservername",sData.m_strDestServerName);
					string strManifestPath = outputDirPath+Path.DirectorySeparatorChar+"GAC_"+sData.m_strSrcServerName+"_"+sData.m_strDestServerName+"_manifest.xml";
					if (GetDataFromDB("","GACCompareManifest",nvc,strManifestPath))
					{
						// With the destination provider empty, the same manifest path is used for
						// the destination side.
						CallMsDeployAPI("manifest", strManifestPath, "", "",new ArrayList(), sData, false, false);
					}
				}//end GAC

				//Sync Cert
				if (sData.bGetCert == true)
				{
					NameValueCollection nvc = new NameValueCollection();
					nvc.Add("@sourceservername",sData.m_strSrcServerName);
					nvc.Add("@destservername",sData.m_strDestServerName);
					string strManifestPath = outputDirPath+Path.DirectorySeparatorChar+"CERT_"+sData.m_strSrcServerName+"_"+sData.m_strDestServerName+"_manifest.xml";
					if (GetDataFromDB("","CertCompareManifest",nvc,strManifestPath))
					{
						CallMsDeployAPI("manifest", strManifestPath, "", "",new ArrayList(), sData, false, false);
					}
				}//end Cert
				//Sync DB
				if (sData.bGetDB == true)
				{
					NameValueCollection nvc = new NameValueCollection();
					nvc.Add("@sourceservername",sData.m_strSrcServerName);
					nvc.Add("@destservername",sData.m_strDestServerName);
					string strManifestPath = outputDirPath+Path.DirectorySeparatorChar+"DB_"+sData.m_strSrcServerName+"_"+sData.m_strDestServerName+"_manifest.xml";
					if (GetDataFromDB("","DBCompareManifest",nvc,strManifestPath))
					{
						CallMsDeployAPI("manifest", strManifestPath, "", "",new ArrayList(), sData, false, false);
					}
				}//end DB

				ArrayList excludeLinkList = new ArrayList();
				
				//All content and acl changes.		
				if (sData.bGetContent == false)
				{
					excludeLinkList.Add("ContentExtension");
					CallMsDeployAPI("apphostconfig", "", "apphostconfig", "", excludeLinkList,sData, false, false);
				}
				else
				{
					CallMsDeployAPI("webserver", "", "webserver", "", excludeLinkList,sData, false, false);
				}
				Directory.Delete(outputDirPath,true);
			}
			catch (Exception e)
			{
				LogInformation("Exception while syncing servers {0} with {1}: {2}",sData.m_strSrcServerName,sData.m_strDestServerName,e);
			}
			
			return;

		}//Sync

		/// <summary>
		/// Applies recorded changes instead of full differences. The change manifest procedures are
		/// keyed by the source server only, and content paths come from the contentchanges table.
		/// Categories run in a fixed order. After the app host config step, excludeLinkList keeps
		/// ContentExtension, so the content, app pool and schema syncs that follow also skip that
		/// link.
		/// </summary>
		public void SyncChanges(SyncData sData)
		{
			string dumpPath = m_strStorageDirPath + "\\" + sData.m_strDestServerName;
			string outputDirPath = dumpPath +Path.DirectorySeparatorChar+ Guid.NewGuid().ToString();
			ArrayList excludeLinkList = new ArrayList();


			LogInformation("Starting changes sync");
			try 
			{
				Directory.CreateDirectory(outputDirPath);
				//Sync GAC
				if (sData.bGetGAC == true)
				{
					NameValueCollection nvc = new NameValueCollection();
					nvc.Add("@servername",sData.m_strSrcServerName);
					string strManifestPath = outputDirPath+Path.DirectorySeparatorChar+"GAC_"+sData.m_strSrcServerName+"_"+sData.m_strDestServerName+"_manifest.xml";
					if (GetDataFromDB("","GACChangeManifest",nvc,strManifestPath))
					{
						CallMsDeployAPI("manifest", strManifestPath, "", "",new ArrayList(), sData, false, false);
						LogInformation("GAC synced ");
					}
				}//end GAC

				//Sync Cert
				if (sData.bGetCert == true)
				{
					NameValueCollection nvc = new NameValueCollection();
					nvc.Add("@servername",sData.m_strSrcServerName);
					string strManifestPath = outputDirPath+Path.DirectorySeparatorChar+"CERT_"+sData.m_strSrcServerName+"_"+sData.m_strDestServerName+"_manifest.xml";
					if (GetDataFromDB("","CertChangeManifest",nvc,strManifestPath))
					{
						CallMsDeployAPI("manifest", strManifestPath, "", "",new ArrayList(), sData, false, false);
						LogInformation("Cert synced");
					}
				}//end Cert
				//Sync DB
				if (sData.bGetDB == true)
				{
					NameValueCollection nvc = new NameValueCollection();
					nvc.Add("@servername",sData.m_strSrcServerName);
					string strManifestPath = outputDirPath+Path.DirectorySeparatorChar+"DB_"+sData.m_strSrcServerName+"_"+sData.m_strDestServerName+"_manifest.xml";
					if (GetDataFromDB("","DBChangeManifest",nvc,strManifestPath))
					{

						CallMsDeployAPI("manifest", strManifestPath, "", "",new ArrayList(), sData, false, false);
						LogInformation("DB synced");
					}
				}//end DB

				//AppHostConfig
				if (sData.bGetAppHostConfig == true)
				{
					excludeLinkList.Add("ContentExtension");
					CallMsDeployAPI("apphostconfig", "", "apphostconfig", "", excludeLinkList,sData, false, false);
					LogInformation("Apphostconfig synced");
				}
				//Content
				if (sData.bGetContent == true)
				{
					NameValueCollection queryParams = new NameValueCollection();
					queryParams.Add("@servername",sData.m_strSrcServerName);

					// LIKE with no wildcard works as an equality test here, so this query selects
					// every change except ACL changes and the next one selects only ACL changes.
					string strquery = "select path from contentchanges where operationtype not like 'ACLCHANGE' and servername=@servername";
					ArrayList aL = GetDataFromDB(strquery,"",queryParams);
					string manifestPath = outputDirPath+Path.DirectorySeparatorChar+"ContentNOAcl_"+sData.m_strSrcServerName+"_"+sData.m_strDestServerName+"_manifest.xml";
					// Manifests are written even when a query returns no rows, so the syncs below
					// may run on a manifest with an empty root.
					GetContentManifest(aL, manifestPath);


					strquery = "select path from contentchanges where operationtype like 'ACLCHANGE' and servername=@servername";
					aL = GetDataFromDB(strquery,"",queryParams);
					string manifestAclPath = outputDirPath+Path.DirectorySeparatorChar+"Content_"+sData.m_strSrcServerName+"_"+sData.m_strDestServerName+"_manifest.xml";
					GetContentManifest(aL, manifestAclPath);

					// Content changes are synced first without ACLs; the ACL-only manifest is then
					// synced with IncludeAcls on, so permission entries are copied for those
					// paths.
					CallMsDeployAPI("manifest", manifestPath, "", "",excludeLinkList, sData, false, false);
					CallMsDeployAPI("manifest", manifestAclPath, "", "",excludeLinkList, sData, false, true);
					LogInformation("Synced content with {0} with ACL and {1}",manifestAclPath,manifestPath);
				}//end Content

				if (sData.bGetAppPool == true)
				{
					CallMsDeployAPI("apppoolconfig", "","apppoolconfig", "",excludeLinkList, sData, false, false);
					LogInformation("AppPool synced");
				}

				if (sData.bGetAppHostSchema == true)
				{
					CallMsDeployAPI("apphostschema", "", "apphostschema", "",excludeLinkList, sData, false, false);
					LogInformation("AppHostSchema synced");
				}
				Directory.Delete(outputDirPath,true);
			}
			catch (Exception e)
			{
				LogInformation("Exception while syncing changes {0} with {1} {2}",sData.m_strSrcServerName,sData.m_strDestServerName,e);
			}
			
			return;

		}//SyncChanges




	}//SyncManager
}//namespace
