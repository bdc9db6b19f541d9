// Stand-in for MSMQ's System.Messaging (Mono's throws NotImplementedException and MSMQ does not run on Linux).
// Only the members the two programs call. A queue is a folder under the root folder named by the
// MSMQ_ROOT environment variable (default: <temp>/msmq), one sub-folder per machine; a message is one
// file holding its label on the first line and its body after it, taken oldest first.
using System.IO;
using System.Threading;

namespace System.Messaging
{
    public interface IMessageFormatter
    {
    }

    public class ActiveXMessageFormatter : IMessageFormatter
    {
    }

    public class Message
    {
        public Message(object body, IMessageFormatter formatter)
        {
            Body = body;
        }

        public object Body { get; set; }
        public string Label { get; set; }
    }

    public class ReceiveCompletedEventArgs : EventArgs
    {
        public ReceiveCompletedEventArgs(Message message)
        {
            Message = message;
        }

        public Message Message { get; private set; }
    }

    public delegate void ReceiveCompletedEventHandler(object sender, ReceiveCompletedEventArgs e);

    public class MessageQueue
    {
        static long s_nSequence;
        readonly string m_strFolder;

        public MessageQueue(string path)
        {
            m_strFolder = GetFolder(path);
        }

        public IMessageFormatter Formatter { get; set; }

        public event ReceiveCompletedEventHandler ReceiveCompleted;

        public static bool Exists(string path)
        {
            return Directory.Exists(GetFolder(path));
        }

        public static MessageQueue Create(string path)
        {
            Directory.CreateDirectory(GetFolder(path));
            return new MessageQueue(path);
        }

        // .\private$\q and FormatName:Direct=OS:<machine>\private$\q, <machine> being this one, name the same queue
        static string GetFolder(string path)
        {
            string strMachine = ".";
            string strPath = path;
            const string DIRECT = "FormatName:Direct=OS:";
            if (strPath.StartsWith(DIRECT, StringComparison.OrdinalIgnoreCase))
                strPath = strPath.Substring(DIRECT.Length);
            string[] parts = strPath.Split('\\');
            if (parts.Length < 2)
                throw new ArgumentException("Invalid queue path: " + path);
            strMachine = parts[0];
            if (strMachine == "." || string.Equals(strMachine, "localhost", StringComparison.OrdinalIgnoreCase))
                strMachine = Environment.MachineName;
            string strRoot = Environment.GetEnvironmentVariable("MSMQ_ROOT");
            if (string.IsNullOrEmpty(strRoot))
                strRoot = Path.Combine(Path.GetTempPath(), "msmq");
            return Path.Combine(strRoot, strMachine.ToLowerInvariant(), parts[parts.Length - 1].ToLowerInvariant());
        }

        public void Send(Message message)
        {
            if (!Directory.Exists(m_strFolder))
                throw new InvalidOperationException("The queue does not exist: " + m_strFolder);
            string strName = string.Format("{0:D20}-{1:D10}-{2}", DateTime.UtcNow.Ticks, Interlocked.Increment(ref s_nSequence), Guid.NewGuid().ToString("N"));
            string strTemp = Path.Combine(m_strFolder, "." + strName);
            File.WriteAllText(strTemp, (message.Label ?? "") + "\n" + Convert.ToString(message.Body));
            File.Move(strTemp, Path.Combine(m_strFolder, strName + ".msg"));
        }

        // one asynchronous receive: waits for the oldest message, takes it off the queue, raises ReceiveCompleted once
        public void BeginReceive()
        {
            Thread thread = new Thread(delegate ()
            {
                Message message = Receive();
                ReceiveCompletedEventHandler handler = ReceiveCompleted;
                if (handler != null)
                    handler(this, new ReceiveCompletedEventArgs(message));
            });
            thread.IsBackground = true;
            thread.Start();
        }

        Message Receive()
        {
            while (true)
            {
                string[] files = Directory.Exists(m_strFolder) ? Directory.GetFiles(m_strFolder, "*.msg") : new string[0];
                Array.Sort(files, StringComparer.Ordinal);
                foreach (string strFile in files)
                {
                    string strTaken = strFile + "." + Guid.NewGuid().ToString("N");
                    try
                    {
                        File.Move(strFile, strTaken);
                    }
                    catch (IOException)
                    {
                        continue; // another receiver took it
                    }
                    string strText = File.ReadAllText(strTaken);
                    File.Delete(strTaken);
                    int iLine = strText.IndexOf('\n');
                    Message message = new Message(strText.Substring(iLine + 1), Formatter);
                    message.Label = strText.Substring(0, iLine);
                    return message;
                }
                Thread.Sleep(50);
            }
        }
    }
}
