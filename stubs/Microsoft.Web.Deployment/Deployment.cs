// Stand-in for Web Deploy (Microsoft.Web.Deployment), which no package registry serves: only the members
// the service calls. A provider resolves to files and folders of the machine that ComputerName names: this
// machine (no name, or its own) through the Windows folders that stubs/layout.sh lays out in the working
// folder; any other name through the same layout under the working folder's sub-folder of that name.
// SyncTo raises one Trace event per difference and, unless WhatIf, copies it. No agent, no network.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.XPath;

namespace Microsoft.Web.Deployment
{
    [Flags]
    public enum DeploymentObjectAttributeKind
    {
        None = 0,
        Secure = 1,
    }

    public class DeploymentObjectAttributeValue
    {
        internal DeploymentObjectAttributeValue(string strValue)
        {
            Value = strValue;
        }

        public object Value { get; private set; }

        public string CultureInvariantValue
        {
            get { return Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture); }
        }
    }

    public class DeploymentObjectAttribute
    {
        internal DeploymentObjectAttribute(string strName, string strValue)
        {
            Name = strName;
            Value = new DeploymentObjectAttributeValue(strValue);
            Kind = strName.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0 ? DeploymentObjectAttributeKind.Secure : DeploymentObjectAttributeKind.None;
        }

        public string Name { get; private set; }
        public DeploymentObjectAttributeValue Value { get; private set; }
        public DeploymentObjectAttributeKind Kind { get; private set; }
    }

    public class DeploymentLinkExtension
    {
        internal DeploymentLinkExtension(string strName)
        {
            Name = strName;
            Enabled = true;
        }

        public string Name { get; private set; }
        public bool Enabled { get; set; }
    }

    public class DeploymentRule
    {
        internal DeploymentRule(string strName, string strFriendlyName)
        {
            Name = strName;
            FriendlyName = strFriendlyName;
        }

        public string Name { get; private set; }
        public string FriendlyName { get; private set; }
    }

    public class DeploymentRuleCollection : IEnumerable<DeploymentRule>
    {
        readonly List<DeploymentRule> m_Rules = new List<DeploymentRule>();

        internal DeploymentRuleCollection()
        {
            m_Rules.Add(new DeploymentRule("IISConfigFrom64To32", "IIS configuration from 64-bit to 32-bit"));
        }

        public bool Remove(string strName)
        {
            return m_Rules.RemoveAll(r => r.Name.Equals(strName, StringComparison.OrdinalIgnoreCase)) > 0;
        }

        public IEnumerator<DeploymentRule> GetEnumerator()
        {
            return m_Rules.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class DeploymentSyncOptions
    {
        public DeploymentSyncOptions()
        {
            Rules = new DeploymentRuleCollection();
        }

        public DeploymentRuleCollection Rules { get; private set; }
        public bool WhatIf { get; set; }
    }

    public class DeploymentTraceEventArgs : EventArgs
    {
        readonly string m_strXml;

        internal DeploymentTraceEventArgs(TraceLevel level, string strMessage, string strXml)
        {
            EventLevel = level;
            Message = strMessage;
            m_strXml = strXml;
        }

        public TraceLevel EventLevel { get; private set; }
        public string Message { get; private set; }

        public XPathNavigator CreateNavigator()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(m_strXml);
            return doc.DocumentElement.CreateNavigator();
        }
    }

    public class DeploymentBaseOptions
    {
        public DeploymentBaseOptions()
        {
            LinkExtensions = new List<DeploymentLinkExtension> { new DeploymentLinkExtension("ContentExtension"), new DeploymentLinkExtension("AppPoolExtension") };
        }

        public string ComputerName { get; set; }
        /// <summary>
        /// UserName, Password, TempAgent and IncludeAcls are never read in this stub, unlike Web
        /// Deploy, which uses the credentials and agent choice to connect and IncludeAcls to carry
        /// folder permissions.
        /// </summary>
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool TempAgent { get; set; }
        public bool IncludeAcls { get; set; }
        public TraceLevel TraceLevel { get; set; }
        public List<DeploymentLinkExtension> LinkExtensions { get; private set; }
        public event EventHandler<DeploymentTraceEventArgs> Trace;

        internal bool IsEnabled(string strExtension)
        {
            return LinkExtensions.All(l => l.Enabled || !l.Name.Equals(strExtension, StringComparison.OrdinalIgnoreCase));
        }

        internal void RaiseTrace(object sender, string strType, string strPath, string strMessage)
        {
            StringBuilder sb = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement("traceEvent");
                writer.WriteAttributeString("type", strType);
                writer.WriteAttributeString("path", strPath);
                writer.WriteAttributeString("message", strMessage);
                writer.WriteEndElement();
            }
            EventHandler<DeploymentTraceEventArgs> handler = Trace;
            // Every event goes out at Info, and only when TraceLevel is Info or Verbose, in this
            // stub; Web Deploy raises each event at its own level, Verbose among them.
            if (handler != null && TraceLevel >= TraceLevel.Info)
                handler(sender, new DeploymentTraceEventArgs(TraceLevel.Info, strMessage, sb.ToString()));
        }
    }

    public static class DeploymentManager
    {
        public static DeploymentObject CreateObject(string provider, string path, DeploymentBaseOptions baseOptions)
        {
            return new DeploymentObject(provider, path, baseOptions, null);
        }
    }

    public class DeploymentObject : IDisposable
    {
        readonly string m_strProvider;
        readonly string m_strPath;
        readonly DeploymentBaseOptions m_Options;
        readonly List<Part> m_Parts = new List<Part>();
        readonly List<DeploymentObjectAttribute> m_Attributes = new List<DeploymentObjectAttribute>();
        readonly List<DeploymentObject> m_Children = new List<DeploymentObject>();

        internal DeploymentObject(string strProvider, string strPath, DeploymentBaseOptions options, DeploymentBaseOptions otherOptions)
        {
            m_strProvider = strProvider;
            m_strPath = strPath ?? "";
            m_Options = options;
            Name = strProvider;
            AbsolutePath = m_strPath;
            string strRoot = MachineRoot(options.ComputerName);
            Func<string, bool> enabled = x => options.IsEnabled(x) && (otherOptions == null || otherOptions.IsEnabled(x));
            Resolve(strProvider, m_strPath, strRoot, "", enabled);
            if (m_Parts.Count == 1 && m_Parts[0] is FilePart)
                AbsolutePath = ((FilePart)m_Parts[0]).FullPath("");
        }

        DeploymentObject(XmlElement element)
        {
            Name = element.LocalName;
            AbsolutePath = element.LocalName;
            foreach (XmlAttribute attr in element.Attributes)
                m_Attributes.Add(new DeploymentObjectAttribute(attr.Name, attr.Value));
            foreach (XmlElement child in element.ChildNodes.OfType<XmlElement>())
                m_Children.Add(new DeploymentObject(child));
            KeyAttribute = m_Attributes.FirstOrDefault(a => a.Name == "name");
        }

        public string Name { get; private set; }
        public string AbsolutePath { get; private set; }
        public string LinkName { get { return null; } }
        public DeploymentObjectAttribute KeyAttribute { get; private set; }
        public IEnumerable<DeploymentObjectAttribute> Attributes { get { return m_Attributes; } }

        public IEnumerable<DeploymentObject> GetChildren()
        {
            return m_Children;
        }

        /// <summary>
        /// SyncTo returns nothing in this stub, unlike Web Deploy, where it returns a
        /// DeploymentChangeSummary with the counts of added, updated and deleted objects.
        /// </summary>
        public void SyncTo(string provider, string path, DeploymentBaseOptions baseOptions, DeploymentSyncOptions syncOptions)
        {
            Sync(new DeploymentObject(provider, path, baseOptions, m_Options), baseOptions, syncOptions);
        }

        public void SyncTo(DeploymentBaseOptions baseOptions, DeploymentSyncOptions syncOptions)
        {
            Sync(new DeploymentObject(m_strProvider, m_strPath, baseOptions, m_Options), baseOptions, syncOptions);
        }

        /// <summary>
        /// Dispose does nothing in this stub; in Web Deploy it releases what the object holds.
        /// </summary>
        public void Dispose()
        {
        }

        void Sync(DeploymentObject dest, DeploymentBaseOptions destOptions, DeploymentSyncOptions syncOptions)
        {
            // the link extensions that either side disables are left out of both
            DeploymentObject sourceObject = new DeploymentObject(m_strProvider, m_strPath, m_Options, destOptions);
            // a site the destination lacks: its content goes to the same physicalPath there
            foreach (Part part in sourceObject.m_Parts.Where(p => p.Prefix.Contains("content:") && !dest.m_Parts.Any(d => d.Prefix == p.Prefix)))
                dest.m_Parts.Add(new DirPart(part.Prefix, OnMachine(MachineRoot(destOptions.ComputerName), part.Prefix.Substring(part.Prefix.IndexOf("content:") + 8).TrimEnd('/'))));
            Dictionary<string, byte[]> source = sourceObject.Read();
            Dictionary<string, byte[]> target = dest.Read();
            foreach (KeyValuePair<string, byte[]> entry in source)
            {
                byte[] current;
                if (target.TryGetValue(entry.Key, out current) && current.SequenceEqual(entry.Value))
                    continue;
                string strType = current == null ? "Add" : "Update";
                Part part = dest.PartOf(entry.Key);
                destOptions.RaiseTrace(this, strType, part.FullPath(entry.Key.Substring(part.Prefix.Length)), strType + " " + entry.Key);
                if (!syncOptions.WhatIf)
                    part.Write(entry.Key.Substring(part.Prefix.Length), entry.Value);
            }
            foreach (string strKey in target.Keys.Where(k => !source.ContainsKey(k)).ToList())
            {
                Part part = dest.PartOf(strKey);
                destOptions.RaiseTrace(this, "Delete", part.FullPath(strKey.Substring(part.Prefix.Length)), "Delete " + strKey);
                if (!syncOptions.WhatIf)
                    part.Delete(strKey.Substring(part.Prefix.Length));
            }
        }

        Dictionary<string, byte[]> Read()
        {
            Dictionary<string, byte[]> entries = new Dictionary<string, byte[]>();
            foreach (Part part in m_Parts)
                foreach (KeyValuePair<string, byte[]> entry in part.Read())
                    entries[part.Prefix + entry.Key] = entry.Value;
            return entries;
        }

        Part PartOf(string strKey)
        {
            return m_Parts.Where(p => strKey.StartsWith(p.Prefix, StringComparison.Ordinal)).OrderByDescending(p => p.Prefix.Length).First();
        }

        static string MachineRoot(string strComputer)
        {
            if (string.IsNullOrEmpty(strComputer) || strComputer.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                return "";
            return Path.Combine(Environment.CurrentDirectory, strComputer);
        }

        static string OnMachine(string strRoot, string strPath)
        {
            return strRoot.Length == 0 ? strPath : Path.Combine(strRoot, strPath.TrimStart('/'));
        }

        static string WinDir
        {
            get { return Environment.GetEnvironmentVariable("windir") ?? @"C:\windows"; }
        }

        void Resolve(string strProvider, string strPath, string strRoot, string strPrefix, Func<string, bool> enabled)
        {
            string strConfigDir = OnMachine(strRoot, WinDir + @"\system32\inetsrv\config");
            string strAppHost = Path.Combine(strConfigDir, "applicationhost.config");
            switch (strProvider.ToLowerInvariant())
            {
                case "systeminfo":
                    Name = "systemInfo";
                    m_Attributes.Add(new DeploymentObjectAttribute("winDir", WinDir));
                    m_Attributes.Add(new DeploymentObjectAttribute("processorArchitecture", Environment.Is64BitOperatingSystem ? "x64" : "x86"));
                    break;
                case "apphostconfig":
                    m_Parts.Add(new FilePart(strPrefix, strAppHost, "applicationhost.config"));
                    AddXmlChildren(strAppHost, "/configuration");
                    if (enabled("ContentExtension"))
                        AddContent(strAppHost, strRoot, strPrefix);
                    break;
                case "apppoolconfig":
                    m_Parts.Add(new XmlSectionPart(strPrefix, strAppHost, "/configuration/system.applicationHost/applicationPools"));
                    AddXmlChildren(strAppHost, "/configuration/system.applicationHost/applicationPools");
                    break;
                case "apphostschema":
                    m_Parts.Add(new DirPart(strPrefix + "schema/", Path.Combine(strConfigDir, "schema")));
                    break;
                case "rootwebconfig32":
                case "rootwebconfig64":
                case "machineconfig32":
                case "machineconfig64":
                    string strFile = strProvider.StartsWith("root", StringComparison.OrdinalIgnoreCase) ? "web.config" : "machine.config";
                    string strFramework = strProvider.EndsWith("64", StringComparison.Ordinal) ? "Framework64" : "Framework";
                    m_Parts.Add(new FilePart(strPrefix, Path.Combine(OnMachine(strRoot, WinDir + @"\microsoft.net"), strFramework, "v4.0.30319", "Config", strFile), strFile));
                    break;
                case "serverregsettings":
                    string strRegistry = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") ?? "/etc/mono/registry";
                    m_Parts.Add(new DirPart(strPrefix + "inetstp/", OnMachine(strRoot, strRegistry + "/LocalMachine/software/microsoft/inetstp")));
                    break;
                case "webserver":
                    Resolve("apphostconfig", "", strRoot, strPrefix + "config/", enabled);
                    Resolve("apphostschema", "", strRoot, strPrefix, enabled);
                    break;
                case "archivedir":
                case "dirpath":
                case "contentpath":
                    m_Parts.Add(new DirPart(strPrefix, OnMachine(strRoot, strPath)));
                    break;
                case "gacassembly":
                    m_Parts.Add(new DirPart(strPrefix, GacFolder(strRoot, strPath)));
                    break;
                case "cert":
                    m_Parts.Add(CertPart(strPrefix, strRoot, strPath));
                    break;
                case "manifest":
                    XmlDocument manifest = new XmlDocument();
                    using (Stream stream = File.OpenRead(strPath)) manifest.Load(stream);
                    foreach (XmlElement item in manifest.DocumentElement.ChildNodes.OfType<XmlElement>())
                    {
                        string strItemPath = item.GetAttribute("path");
                        Resolve(item.LocalName, strItemPath, strRoot, strPrefix + item.LocalName + ":" + strItemPath + "/", enabled);
                    }
                    break;
                default:
                    throw new NotSupportedException("The provider '" + strProvider + "' is not supported.");
            }
        }

        void AddXmlChildren(string strFile, string strXPath)
        {
            if (!File.Exists(strFile))
                return;
            XmlDocument doc = new XmlDocument();
            using (Stream stream = File.OpenRead(strFile)) doc.Load(stream);
            XmlElement section = doc.SelectSingleNode(strXPath) as XmlElement;
            if (section != null)
                foreach (XmlElement child in section.ChildNodes.OfType<XmlElement>())
                    m_Children.Add(new DeploymentObject(child));
        }

        void AddContent(string strAppHost, string strRoot, string strPrefix)
        {
            if (!File.Exists(strAppHost))
                return;
            XmlDocument doc = new XmlDocument();
            using (Stream stream = File.OpenRead(strAppHost)) doc.Load(stream);
            foreach (XmlNode node in doc.SelectNodes("//site//virtualDirectory/@physicalPath"))
                m_Parts.Add(new DirPart(strPrefix + "content:" + node.Value + "/", OnMachine(strRoot, node.Value)));
        }

        // "Name, Version=1.0.0.0, Culture=neutral, PublicKeyToken=..." -> <gac>/Name/1.0.0.0__token in Mono's layout
        static string GacFolder(string strRoot, string strDisplayName)
        {
            Dictionary<string, string> parts = strDisplayName.Split(',').Skip(1).Select(p => p.Split('='))
                .Where(p => p.Length == 2).ToDictionary(p => p[0].Trim().ToLowerInvariant(), p => p[1].Trim());
            string strName = strDisplayName.Split(',')[0].Trim();
            string strCulture = parts.ContainsKey("culture") && parts["culture"] != "neutral" ? parts["culture"] : "";
            string strFolder = Path.Combine(strName, string.Format("{0}_{1}_{2}", parts.ContainsKey("version") ? parts["version"] : "", strCulture,
                parts.ContainsKey("publickeytoken") ? parts["publickeytoken"].ToLowerInvariant() : ""));
            List<string> roots = (Environment.GetEnvironmentVariable("MONO_GAC_PREFIX") ?? "").Split(':')
                .Where(p => p.Length > 0).Select(p => Path.Combine(p, "lib/mono/gac")).ToList();
            roots.Add("/usr/lib/mono/gac");
            if (strRoot.Length == 0)
                return roots.Select(r => Path.Combine(r, strFolder)).FirstOrDefault(Directory.Exists) ?? Path.Combine(roots.Last(), strFolder);
            return OnMachine(strRoot, Path.Combine(roots.Last(), strFolder));
        }

        // a certificate of the LocalMachine My store (Mono keeps one file a certificate), named by its thumbprint
        static Part CertPart(string strPrefix, string strRoot, string strThumbprint)
        {
            string strStore = OnMachine(strRoot, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ".mono/certs/My"));
            string strFile = Directory.Exists(strStore) ? Directory.GetFiles(strStore).FirstOrDefault(f =>
                new X509Certificate2(f).Thumbprint.Equals(strThumbprint, StringComparison.OrdinalIgnoreCase)) : null;
            return new FilePart(strPrefix, strFile ?? Path.Combine(strStore, strThumbprint + ".cer"), strThumbprint + ".cer");
        }
    }

    abstract class Part
    {
        protected Part(string strPrefix)
        {
            Prefix = strPrefix;
        }

        public string Prefix { get; private set; }
        public abstract Dictionary<string, byte[]> Read();
        public abstract void Write(string strKey, byte[] data);
        public abstract void Delete(string strKey);
        public abstract string FullPath(string strKey);
    }

    class FilePart : Part
    {
        readonly string m_strFile;
        readonly string m_strKey;

        public FilePart(string strPrefix, string strFile, string strKey) : base(strPrefix)
        {
            m_strFile = strFile;
            m_strKey = strKey;
        }

        public override Dictionary<string, byte[]> Read()
        {
            Dictionary<string, byte[]> entries = new Dictionary<string, byte[]>();
            if (File.Exists(m_strFile))
                entries[m_strKey] = File.ReadAllBytes(m_strFile);
            return entries;
        }

        public override void Write(string strKey, byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_strFile)));
            File.WriteAllBytes(m_strFile, data);
        }

        public override void Delete(string strKey)
        {
            File.Delete(m_strFile);
        }

        public override string FullPath(string strKey)
        {
            return m_strFile;
        }
    }

    class DirPart : Part
    {
        readonly string m_strDir;

        public DirPart(string strPrefix, string strDir) : base(strPrefix)
        {
            m_strDir = strDir;
        }

        public override Dictionary<string, byte[]> Read()
        {
            Dictionary<string, byte[]> entries = new Dictionary<string, byte[]>();
            if (File.Exists(m_strDir))
                entries[Path.GetFileName(m_strDir)] = File.ReadAllBytes(m_strDir);
            else if (Directory.Exists(m_strDir))
                foreach (string strFile in Directory.GetFiles(m_strDir, "*", SearchOption.AllDirectories))
                    entries[strFile.Substring(m_strDir.TrimEnd('/').Length + 1)] = File.ReadAllBytes(strFile);
            return entries;
        }

        public override void Write(string strKey, byte[] data)
        {
            string strFile = FullPath(strKey);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(strFile)));
            File.WriteAllBytes(strFile, data);
        }

        public override void Delete(string strKey)
        {
            File.Delete(FullPath(strKey));
        }

        public override string FullPath(string strKey)
        {
            // a dirPath naming a file holds that one file
            return strKey == Path.GetFileName(m_strDir) && !Directory.Exists(m_strDir) ? m_strDir : Path.Combine(m_strDir, strKey);
        }
    }

    // one section of an XML file (the application pools of applicationhost.config)
    class XmlSectionPart : Part
    {
        readonly string m_strFile;
        readonly string m_strXPath;

        public XmlSectionPart(string strPrefix, string strFile, string strXPath) : base(strPrefix)
        {
            m_strFile = strFile;
            m_strXPath = strXPath;
        }

        string Key
        {
            get { return m_strXPath.Substring(m_strXPath.LastIndexOf('/') + 1) + ".xml"; }
        }

        public override Dictionary<string, byte[]> Read()
        {
            Dictionary<string, byte[]> entries = new Dictionary<string, byte[]>();
            if (File.Exists(m_strFile))
            {
                XmlDocument doc = new XmlDocument();
                using (Stream stream = File.OpenRead(m_strFile)) doc.Load(stream);
                XmlNode section = doc.SelectSingleNode(m_strXPath);
                if (section != null)
                    entries[Key] = Encoding.UTF8.GetBytes(section.OuterXml);
            }
            return entries;
        }

        XmlDocument Load()
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            using (Stream stream = File.OpenRead(m_strFile)) doc.Load(stream);
            return doc;
        }

        public override void Write(string strKey, byte[] data)
        {
            XmlDocument doc = Load();
            XmlDocument fragment = new XmlDocument();
            fragment.LoadXml(Encoding.UTF8.GetString(data));
            XmlNode section = doc.SelectSingleNode(m_strXPath);
            XmlNode imported = doc.ImportNode(fragment.DocumentElement, true);
            if (section != null)
                section.ParentNode.ReplaceChild(imported, section);
            else
                doc.SelectSingleNode(m_strXPath.Substring(0, m_strXPath.LastIndexOf('/'))).AppendChild(imported);
            doc.Save(m_strFile);
        }

        public override void Delete(string strKey)
        {
            XmlDocument doc = Load();
            XmlNode section = doc.SelectSingleNode(m_strXPath);
            section.ParentNode.RemoveChild(section);
            doc.Save(m_strFile);
        }

        public override string FullPath(string strKey)
        {
            return m_strFile + m_strXPath;
        }
    }
}
