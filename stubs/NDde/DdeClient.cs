// Stand-in for NDde, Windows DDE and Orbitron: <service>.<topic> is a file in the working
// directory, each line added to it an update, raised within a second.
using System;
using System.IO;
using System.Threading;

namespace NDde
{
    public class DdeException : Exception
    {
    }
}

namespace NDde.Client
{
    public class DdeAdviseEventArgs
    {
        public string Text;
    }

    public class DdeClient
    {
        string fileName;
        ManualResetEvent disconnected = new ManualResetEvent(false);

        public DdeClient(string service, string topic)
        {
            fileName = service + "." + topic;
        }

        public bool IsConnected { get; private set; }

        public event EventHandler<DdeAdviseEventArgs> Advise;

        public void Connect()
        {
            if (!File.Exists(fileName)) {
                throw new DdeException();
            }
            IsConnected = true;
        }

        /// <summary>
        /// The item, format, hot and timeout arguments are ignored and every new line of the file
        /// is raised, whereas NDde advises only the named item.
        /// </summary>
        public void StartAdvise(string item, int format, bool hot, int timeout)
        {
            new Thread(() => {
                int linesRead = 0;
                while (!disconnected.WaitOne(1000)) {
                    string[] lines = File.ReadAllLines(fileName);
                    for (; linesRead < lines.Length; linesRead++) {
                        Advise?.Invoke(this, new DdeAdviseEventArgs { Text = lines[linesRead] });
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Disconnect()
        {
            IsConnected = false;
            disconnected.Set();
        }

        public void Dispose()
        {
            Disconnect();
        }
    }
}
