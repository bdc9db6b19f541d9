/*
 * Holds the connection details for one target machine (computer name, credentials, agent URL, a
 * temp-agent flag and three queue names). It also turns local drive paths into
 * administrative-share paths on that machine. AgentUrl has no setter, so it changes only when
 * ComputerName is set, and the two always stay in step.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace WebServerFarmWatchSvc
{

	/// <summary>
	/// This class represents a location.
	/// It abstracts away the knowledge about agents.
	/// </summary>
	internal class LocationInfo
	{
		private string _computerName;
		private string _userName;
		private string _password;
		private string _agentUrl;
		private bool _tempAgent;
		private string _inReqMsgQ;
		private string _outLogMsgQ;
		private string _outRespMsgQ;

		public string ComputerName
		{
			get
			{
				return _computerName;
			}
			set
			{
				if (value == null)
				{
					_computerName = null;
					_agentUrl = null;
				}
				else if (value.StartsWith("http:", StringComparison.OrdinalIgnoreCase) || value.StartsWith("https:", StringComparison.OrdinalIgnoreCase))
				{
					_computerName = value;
					_agentUrl = value;
				}
				else if (value.StartsWith(@"\\", StringComparison.Ordinal))
				{
					_computerName = value.Substring(2);
					_agentUrl = null;
				}
				else
				{
					_computerName = value;
					_agentUrl = @"http://" + value + @"/MSDEPLOYAGENTSERVICE";
				}
			}
		}

		public string UserName
		{
			get
			{
				return _userName;
			}
			set
			{
				_userName = value;
			}
		}

		public string Password
		{
			get
			{
				return _password;
			}
			set
			{
				_password = value;
			}
		}

		public string AgentUrl
		{
			get
			{
				return _agentUrl;
			}
		}

		public bool TempAgent
		{
			get
			{
				return _tempAgent;
			}
			set
			{
				_tempAgent = value;
			}
		}

		public string InReqMsgQ
		{
			get 
			{
				return _inReqMsgQ;
			}
			set 
			{
				_inReqMsgQ = value;
			}
		}

		public string OutLogMsgQ
		{
			get 
			{
				return _outLogMsgQ;
			}
			set 
			{
				_outLogMsgQ = value;
			}
		}

		public string OutRespMsgQ
		{
			get 
			{
				return _outRespMsgQ;
			}
			set 
			{
				_outRespMsgQ = value;
			}
		}
        /// <summary>
		/// Converts a local path to a remote path.
		/// For instance, C:\Inetpub becomes \\servername\C$\Inetpub.
		/// </summary>
		/// <param name="localPath">The local path</param>
		/// <returns>The remote path</returns>
		public string ConvertToRemotePath(string localPath)
		{
			Debug.Assert(!String.IsNullOrEmpty(localPath));

			// With no computer name, the path is treated as local and returned unchanged.
			if (_computerName == null)
			{
				return localPath;
			}

			// Only drive-letter paths are rewritten. With web01, C:\Inetpub becomes
			// \\web01\C$\Inetpub. UNC and relative paths fall through unchanged.
			if (char.IsLetter(localPath[0]) && localPath[1] == ':')
			{
				StringBuilder sb = new StringBuilder();
				sb.Append(@"\\");
				sb.Append(_computerName);
				sb.Append(@"\");
				sb.Append(localPath[0]);
				sb.Append("$");
				sb.Append(localPath.Substring(2));
				return sb.ToString();
			}

			return localPath;
		}
	}

}
