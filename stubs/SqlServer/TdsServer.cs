// Stand-in for SQL Server, which does not run on Linux: a TDS listener that the framework's
// System.Data.SqlClient talks to unchanged. It hands every statement and procedure call to PostgreSQL
// (through Npgsql), where the service's schema lives (WebServerFarmWatchSvc/db/schema.sql): SQL logins log in to
// PostgreSQL as themselves, Integrated Security logins are accepted and run as SQLSTANDIN_USER; a login's
// database is the PostgreSQL database of that name. Listens on TCP 1433 of the addresses this machine's
// name resolves to (and loopback), and answers the named instance SQLEXPRESS on UDP 1434 (SSRP).
// Settings: SQLSTANDIN_PG (Npgsql connection string without database and user), SQLSTANDIN_USER/PASSWORD.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Npgsql;

namespace SqlServerStandIn
{
    /// <summary>
    /// Integrated Security logins are accepted without checking the client's SSPI token, whereas
    /// SQL Server authenticates it before sending LOGINACK.
    /// </summary>
    static class Program
    {
        internal const string INSTANCE = "SQLEXPRESS";
        internal const int PORT = 1433;

        static void Main(string[] args)
        {
            List<IPAddress> addresses = Dns.GetHostAddresses(Dns.GetHostName()).Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToList();
            addresses.Add(IPAddress.Loopback);
            foreach (IPAddress address in addresses.Distinct())
            {
                TcpListener listener = new TcpListener(address, PORT);
                listener.Start();
                new Thread(() => Accept(listener)) { IsBackground = true }.Start();
                UdpClient udp = new UdpClient(new IPEndPoint(address, 1434));
                new Thread(() => AnswerBrowser(udp)) { IsBackground = true }.Start();
                Console.WriteLine("Listening on {0}:{1} and UDP {0}:1434", address, PORT);
            }
            Thread.Sleep(Timeout.Infinite);
        }

        static void Accept(TcpListener listener)
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new TdsSession(client).Run()) { IsBackground = true }.Start();
            }
        }

        // SSRP: CLNT_UCAST_INST (4) names an instance; CLNT_BCAST_EX (2) / CLNT_UCAST_EX (3) ask for all
        static void AnswerBrowser(UdpClient udp)
        {
            while (true)
            {
                IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                byte[] request = udp.Receive(ref remote);
                if (request.Length == 0)
                    continue;
                string strInstance = request[0] == 4 ? Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0') : INSTANCE;
                if ((request[0] != 2 && request[0] != 3 && request[0] != 4) || !strInstance.Equals(INSTANCE, StringComparison.OrdinalIgnoreCase))
                    continue;
                byte[] text = Encoding.ASCII.GetBytes(string.Format("ServerName;{0};InstanceName;{1};IsClustered;No;Version;15.0.2000.5;tcp;{2};;",
                    Environment.MachineName.ToUpperInvariant(), INSTANCE, PORT));
                byte[] response = new byte[3 + text.Length];
                response[0] = 5;
                BitConverter.GetBytes((ushort)text.Length).CopyTo(response, 1);
                text.CopyTo(response, 3);
                udp.Send(response, response.Length, remote);
            }
        }
    }

    class TdsSession
    {
        const byte PRELOGIN = 0x12, LOGIN7 = 0x10, SQLBATCH = 0x01, RPC = 0x03, ATTENTION = 0x06, REPLY = 0x04;
        const ushort DONE_MORE = 0x01, DONE_ERROR = 0x02, DONE_COUNT = 0x10;

        readonly TcpClient m_Client;
        readonly NetworkStream m_Stream;
        int m_nPacketSize = 4096;
        NpgsqlConnection m_Pg;

        public TdsSession(TcpClient client)
        {
            m_Client = client;
            m_Stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    byte type;
                    byte[] message = ReadMessage(out type);
                    if (message == null)
                        break;
                    TokenWriter reply = new TokenWriter();
                    if (type == PRELOGIN)
                        reply = PreLogin();
                    else if (type == LOGIN7)
                    {
                        if (!Login(message, reply))
                        {
                            Send(reply);
                            break;
                        }
                    }
                    else if (type == SQLBATCH)
                        Batch(message, reply);
                    else if (type == RPC)
                        Rpc(message, reply);
                    else if (type == ATTENTION)
                        reply.Done(0xFD, 0x20, 0);
                    Send(reply);
                }
            }
            catch (IOException)
            {
            }
            catch (Exception ex)
            {
                Console.WriteLine("Session ended: {0}", ex);
            }
            if (m_Pg != null)
                m_Pg.Dispose();
            m_Client.Close();
        }

        byte[] ReadMessage(out byte type)
        {
            MemoryStream message = new MemoryStream();
            type = 0;
            while (true)
            {
                byte[] header = ReadExactly(8);
                if (header == null)
                    return null;
                type = header[0];
                int nLength = (header[2] << 8) | header[3];
                byte[] payload = ReadExactly(nLength - 8);
                if (payload == null)
                    return null;
                message.Write(payload, 0, payload.Length);
                if ((header[1] & 0x01) != 0)
                    return message.ToArray();
            }
        }

        byte[] ReadExactly(int nCount)
        {
            byte[] buffer = new byte[nCount];
            int nRead = 0;
            while (nRead < nCount)
            {
                int n = m_Stream.Read(buffer, nRead, nCount - nRead);
                if (n <= 0)
                    return null;
                nRead += n;
            }
            return buffer;
        }

        void Send(TokenWriter reply)
        {
            byte[] payload = reply.ToArray();
            int nChunk = m_nPacketSize - 8;
            byte nPacket = 1;
            for (int nOffset = 0; nOffset < payload.Length || nOffset == 0; nOffset += nChunk)
            {
                int nLength = Math.Min(nChunk, payload.Length - nOffset);
                byte[] packet = new byte[nLength + 8];
                packet[0] = REPLY;
                packet[1] = (byte)(nOffset + nLength >= payload.Length ? 1 : 0);
                packet[2] = (byte)((nLength + 8) >> 8);
                packet[3] = (byte)(nLength + 8);
                packet[6] = nPacket++;
                Array.Copy(payload, nOffset, packet, 8, nLength);
                m_Stream.Write(packet, 0, packet.Length);
                if (payload.Length == 0)
                    break;
            }
        }

        // VERSION, ENCRYPTION (not supported), INSTOPT, MARS (off)
        static TokenWriter PreLogin()
        {
            TokenWriter reply = new TokenWriter();
            byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
            byte[] tokens = { 0, 1, 2, 4 };
            int nOffset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                reply.Byte(tokens[i]);
                reply.BigEndian16(nOffset);
                reply.BigEndian16(options[i].Length);
                nOffset += options[i].Length;
            }
            reply.Byte(0xFF);
            foreach (byte[] option in options)
                reply.Bytes(option);
            return reply;
        }

        static string LoginString(byte[] login, int nField)
        {
            int nOffset = BitConverter.ToUInt16(login, nField);
            int nChars = BitConverter.ToUInt16(login, nField + 2);
            return Encoding.Unicode.GetString(login, nOffset, nChars * 2);
        }

        bool Login(byte[] login, TokenWriter reply)
        {
            uint tdsVersion = BitConverter.ToUInt32(login, 4);
            m_nPacketSize = Math.Max(512, Math.Min(32767, BitConverter.ToInt32(login, 8)));
            bool bIntegrated = (login[25] & 0x80) != 0;
            string strUser = LoginString(login, 40);
            byte[] password = new byte[BitConverter.ToUInt16(login, 46) * 2];
            Array.Copy(login, BitConverter.ToUInt16(login, 44), password, 0, password.Length);
            for (int i = 0; i < password.Length; i++)
            {
                int b = password[i] ^ 0xA5;
                password[i] = (byte)(((b & 0x0F) << 4) | ((b & 0xF0) >> 4));
            }
            string strPassword = Encoding.Unicode.GetString(password);
            string strDatabase = LoginString(login, 68);
            if (strDatabase.Length == 0)
                strDatabase = "master";
            if (bIntegrated)
            {
                // the client's SSPI token is taken as it is: the stand-in signs in no one
                strUser = Environment.GetEnvironmentVariable("SQLSTANDIN_USER") ?? "wsfw";
                strPassword = Environment.GetEnvironmentVariable("SQLSTANDIN_PASSWORD") ?? "wsfw";
            }
            NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("SQLSTANDIN_PG") ?? "Host=localhost;Port=5432");
            builder.Database = strDatabase.ToLowerInvariant();
            builder.Username = strUser;
            builder.Password = strPassword;
            try
            {
                m_Pg = new NpgsqlConnection(builder.ConnectionString);
                m_Pg.Open();
            }
            catch (Exception ex)
            {
                reply.Error(18456, 14, string.Format("Login failed for user '{0}'. {1}", strUser, ex.Message));
                reply.Done(0xFD, DONE_ERROR, 0);
                return false;
            }
            reply.EnvChange(1, strDatabase, "master");
            reply.EnvChangeBytes(7, new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
            reply.EnvChange(4, m_nPacketSize.ToString(CultureInfo.InvariantCulture), "4096");
            reply.LoginAck(tdsVersion);
            reply.Done(0xFD, 0, 0);
            return true;
        }

        static int SkipAllHeaders(byte[] message)
        {
            return message.Length >= 4 ? BitConverter.ToInt32(message, 0) : 0;
        }

        void Batch(byte[] message, TokenWriter reply)
        {
            int nStart = SkipAllHeaders(message);
            string strSql = Encoding.Unicode.GetString(message, nStart, message.Length - nStart);
            Execute(strSql, new List<KeyValuePair<string, object>>(), reply, 0xFD);
        }

        void Rpc(byte[] message, TokenWriter reply)
        {
            RpcReader reader = new RpcReader(message, SkipAllHeaders(message));
            string strProc = reader.ProcName();
            reader.UShort();
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            while (!reader.End)
                parameters.Add(reader.Parameter());

            string strSql;
            if (strProc == "sp_executesql")
            {
                strSql = Convert.ToString(parameters[0].Value);
                parameters = parameters.Skip(2).ToList();
            }
            else
            {
                string strName = strProc.Split('.').Last().Trim('[', ']');
                strSql = string.Format("select * from {0}({1})", strName,
                    string.Join(", ", parameters.Select(p => p.Key.TrimStart('@') + " => @" + p.Key.TrimStart('@'))));
            }
            Execute(strSql, parameters, reply, 0xFF);
            // The return status is always 0 here, whereas SQL Server sends the procedure's own
            // return value.
            reply.ReturnStatus(0);
            reply.Done(0xFE, 0, 0);
        }

        // doneToken: 0xFD after a batch, 0xFF (DONEINPROC) inside an RPC
        void Execute(string strSql, List<KeyValuePair<string, object>> parameters, TokenWriter reply, byte doneToken)
        {
            try
            {
                using (NpgsqlCommand cmd = new NpgsqlCommand(strSql, m_Pg))
                {
                    cmd.CommandTimeout = 0;
                    foreach (KeyValuePair<string, object> p in parameters)
                        cmd.Parameters.AddWithValue(p.Key.TrimStart('@'), p.Value ?? DBNull.Value);
                    using (NpgsqlDataReader dr = cmd.ExecuteReader())
                    {
                        do
                        {
                            bool bVoid = dr.FieldCount == 1 && dr.GetDataTypeName(0) == "void";
                            if (dr.FieldCount == 0 || bVoid)
                                continue;
                            bool[] xml = Enumerable.Range(0, dr.FieldCount).Select(i => dr.GetDataTypeName(i) == "xml").ToArray();
                            reply.ColMetadata(Enumerable.Range(0, dr.FieldCount).Select(i => dr.GetName(i)).ToArray(), xml);
                            long nRows = 0;
                            while (dr.Read())
                            {
                                reply.Byte(0xD1);
                                for (int i = 0; i < dr.FieldCount; i++)
                                    reply.Plp(dr.IsDBNull(i) ? null : Convert.ToString(dr.GetValue(i), CultureInfo.InvariantCulture));
                                nRows++;
                            }
                            reply.Done(doneToken, (ushort)(DONE_COUNT | DONE_MORE), nRows);
                        } while (dr.NextResult());
                        reply.Done(doneToken, (ushort)(doneToken == 0xFD ? DONE_COUNT : DONE_COUNT | DONE_MORE), Math.Max(dr.RecordsAffected, 0));
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error in [{0}]: {1}", strSql, ex.Message);
                // Every failure is reported as error 50000, class 16, whatever PostgreSQL raised.
                // SQL Server sends each error's own number and severity.
                reply.Error(50000, 16, ex.Message);
                reply.Done(doneToken, (ushort)(doneToken == 0xFD ? DONE_ERROR : DONE_ERROR | DONE_MORE), 0);
            }
        }
    }

    class RpcReader
    {
        readonly byte[] m_Data;
        int m_nPos;

        public RpcReader(byte[] data, int nStart)
        {
            m_Data = data;
            m_nPos = nStart;
        }

        public bool End
        {
            get { return m_nPos >= m_Data.Length || m_Data[m_nPos] == 0xFF || m_Data[m_nPos] == 0x80; }
        }

        public int UShort()
        {
            m_nPos += 2;
            return BitConverter.ToUInt16(m_Data, m_nPos - 2);
        }

        string Chars(int nCount)
        {
            m_nPos += nCount * 2;
            return Encoding.Unicode.GetString(m_Data, m_nPos - nCount * 2, nCount * 2);
        }

        byte[] Bytes(int nCount)
        {
            m_nPos += nCount;
            return m_Data.Skip(m_nPos - nCount).Take(nCount).ToArray();
        }

        public string ProcName()
        {
            int nLength = UShort();
            if (nLength != 0xFFFF)
                return Chars(nLength);
            return UShort() == 10 ? "sp_executesql" : "unknown";
        }

        public KeyValuePair<string, object> Parameter()
        {
            string strName = Chars(m_Data[m_nPos++]);
            m_nPos++; // status flags
            byte type = m_Data[m_nPos++];
            return new KeyValuePair<string, object>(strName, Value(type));
        }

        // the code sends only strings: NVARCHAR (NCHAR) and VARCHAR (CHAR) parameters, of any length
        object Value(byte type)
        {
            // Any other parameter type throws here, while SQL Server accepts every TDS data type.
            if (type != 0xE7 && type != 0xEF && type != 0xA7 && type != 0xAF)
                throw new NotSupportedException("Parameter type 0x" + type.ToString("X2"));
            int nMax = UShort();
            m_nPos += 5; // collation
            byte[] bytes = nMax == 0xFFFF ? Plp() : Short();
            if (bytes == null)
                return null;
            return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(bytes) : Encoding.UTF8.GetString(bytes);
        }

        byte[] Short()
        {
            int nLength = UShort();
            return nLength == 0xFFFF ? null : Bytes(nLength);
        }

        byte[] Plp()
        {
            ulong total = BitConverter.ToUInt64(m_Data, m_nPos);
            m_nPos += 8;
            if (total == ulong.MaxValue)
                return null;
            MemoryStream value = new MemoryStream();
            while (true)
            {
                int nChunk = BitConverter.ToInt32(m_Data, m_nPos);
                m_nPos += 4;
                if (nChunk == 0)
                    return value.ToArray();
                value.Write(m_Data, m_nPos, nChunk);
                m_nPos += nChunk;
            }
        }
    }

    class TokenWriter
    {
        static readonly byte[] COLLATION = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        readonly MemoryStream m_Stream = new MemoryStream();
        readonly BinaryWriter m_Writer;

        public TokenWriter()
        {
            m_Writer = new BinaryWriter(m_Stream, Encoding.Unicode);
        }

        public byte[] ToArray()
        {
            m_Writer.Flush();
            return m_Stream.ToArray();
        }

        public void Byte(byte b) { m_Writer.Write(b); }
        public void Bytes(byte[] b) { m_Writer.Write(b); }
        public void BigEndian16(int n) { m_Writer.Write((byte)(n >> 8)); m_Writer.Write((byte)n); }

        void BVarChar(string s)
        {
            m_Writer.Write((byte)s.Length);
            m_Writer.Write(Encoding.Unicode.GetBytes(s));
        }

        void UsVarChar(string s)
        {
            m_Writer.Write((ushort)s.Length);
            m_Writer.Write(Encoding.Unicode.GetBytes(s));
        }

        // a token whose body is written by write, preceded by its 16-bit length
        void Token(byte token, Action<TokenWriter> write)
        {
            TokenWriter body = new TokenWriter();
            write(body);
            byte[] bytes = body.ToArray();
            m_Writer.Write(token);
            m_Writer.Write((ushort)bytes.Length);
            m_Writer.Write(bytes);
        }

        public void EnvChange(byte type, string strNew, string strOld)
        {
            Token(0xE3, w => { w.Byte(type); w.BVarChar(strNew); w.BVarChar(strOld); });
        }

        public void EnvChangeBytes(byte type, byte[] value)
        {
            Token(0xE3, w => { w.Byte(type); w.Byte((byte)value.Length); w.Bytes(value); w.Byte(0); });
        }

        public void LoginAck(uint tdsVersion)
        {
            Token(0xAD, w =>
            {
                w.Byte(1);
                w.Bytes(BitConverter.GetBytes(tdsVersion).Reverse().ToArray());
                w.BVarChar("Microsoft SQL Server");
                w.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
            });
        }

        public void Error(int nNumber, byte nClass, string strMessage)
        {
            Token(0xAA, w =>
            {
                w.m_Writer.Write(nNumber);
                w.Byte(1);
                w.Byte(nClass);
                w.UsVarChar(strMessage.Length > 4000 ? strMessage.Substring(0, 4000) : strMessage);
                w.BVarChar(Environment.MachineName);
                w.BVarChar("");
                w.m_Writer.Write(1);
            });
        }

        public void Done(byte token, ushort status, long nCount)
        {
            m_Writer.Write(token);
            m_Writer.Write(status);
            m_Writer.Write((ushort)0xC1);
            m_Writer.Write(nCount);
        }

        public void ReturnStatus(int nStatus)
        {
            m_Writer.Write((byte)0x79);
            m_Writer.Write(nStatus);
        }

        // every column is NVARCHAR(MAX), or XML where PostgreSQL's type is xml (what ExecuteXmlReader reads)
        public void ColMetadata(string[] names, bool[] xml)
        {
            m_Writer.Write((byte)0x81);
            m_Writer.Write((ushort)names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                m_Writer.Write(0);
                m_Writer.Write((ushort)0x0001);
                if (xml[i])
                {
                    m_Writer.Write((byte)0xF1);
                    m_Writer.Write((byte)0);
                }
                else
                {
                    m_Writer.Write((byte)0xE7);
                    m_Writer.Write((ushort)0xFFFF);
                    m_Writer.Write(COLLATION);
                }
                BVarChar(names[i]);
            }
        }

        public void Plp(string strValue)
        {
            if (strValue == null)
            {
                m_Writer.Write(ulong.MaxValue);
                return;
            }
            byte[] bytes = Encoding.Unicode.GetBytes(strValue);
            m_Writer.Write((ulong)bytes.Length);
            if (bytes.Length > 0)
            {
                m_Writer.Write(bytes.Length);
                m_Writer.Write(bytes);
            }
            m_Writer.Write(0);
        }
    }
}
