/*
 * Connects as a TCP client on a background thread and reads length-prefixed strings holding
 * XML-serialized TData, raising OnNewData for each. Responses go back as XML on the same stream
 * through the shared writer, which is non-null only while connected. Any connect or read failure
 * drops the connection, and after reconnectInterval milliseconds the loop tries again until Stop
 * is called. Events fire on the background thread.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Serialization;

namespace Utils
{
    public class SocketReciever<TData, TResponse>
    {
        public delegate void ConnectionChanged(bool connected);
        public delegate void NewData(TData data);
        public event ConnectionChanged OnConnectionChanged;
        public event NewData OnNewData;

        private string host;
        private int port;
        /// <summary>
        /// Volatile so the reading thread sees Stop's write at its next loop check.
        /// </summary>
        private volatile bool stopped;
        // Not null while connected.
        private BinaryWriter writer;

        public SocketReciever(string host, int port)
        {
            this.host = host;
            this.port = port;
        }

        public void Start(int reconnectInterval)
        {
            new Thread(() => Run(reconnectInterval)) { IsBackground = true }.Start();
        }

        public void SendResponse(TResponse response)
        {
            StringWriter text = new StringWriter();
            new XmlSerializer(typeof(TResponse)).Serialize(text, response);
            try
            {
                // A null writer means no connection, so the response is silently dropped.
                writer?.Write(text.ToString());
            }
            catch (Exception)
            {
                // Not connected.
            }
        }

        public void Stop()
        {
            stopped = true;
            Disconnect();
        }

        private void Run(int reconnectInterval)
        {
            while (!stopped)
            {
                try
                {
                    NetworkStream stream = new TcpClient(host, port).GetStream();
                    writer = new BinaryWriter(stream);
                    OnConnectionChanged?.Invoke(true);
                    BinaryReader reader = new BinaryReader(stream);
                    while (true)
                    {
                        string text = reader.ReadString();
                        // An empty string is the sender's keep-alive and carries no data.
                        if (text != "")
                            OnNewData?.Invoke((TData)new XmlSerializer(typeof(TData)).Deserialize(new StringReader(text)));
                    }
                }
                catch (Exception)
                {
                    Disconnect();
                }
                Thread.Sleep(reconnectInterval);
            }
        }

        private void Disconnect()
        {
            // Swapping in null lets only one of Stop and the reading thread dispose the writer and
            // raise the false event.
            BinaryWriter old = Interlocked.Exchange(ref writer, null);
            if (old == null)
                return;
            old.Dispose();
            OnConnectionChanged?.Invoke(false);
        }
    }
}
