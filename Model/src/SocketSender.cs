/*
 * Runs a TCP server that keeps one writer per connected client, keyed by remote endpoint text, and
 * broadcasts XML-serialized TData to each client as a length-prefixed string. An accept thread
 * starts one reading thread per client. That thread adds the client, deserializes TResponse
 * messages for OnResponseRecieved, and removes the client when reading fails. A timer sends an
 * empty string as a keep-alive. Start must run before Dispose, which uses the timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Serialization;

namespace Utils
{
    public class SocketSender<TData, TResponse> : IDisposable
    {
        public delegate void ClientConnect(string remoteAddress);
        public delegate void ClientRemove(string remoteAddress);
        public delegate void ResponseRecieved(string remoteAddress, TResponse data);
        public delegate bool CanSend(string remoteAddress, TData data);
        public event ClientConnect OnClientConnect;
        public event ClientRemove OnClientRemove;
        public event ResponseRecieved OnResponseRecieved;
        public event CanSend OnCanSend;

        private TcpListener listener;
        private int keepAliveInterval;
        private Timer timer;
        private Dictionary<string, BinaryWriter> clients = new Dictionary<string, BinaryWriter>();

        public SocketSender(int port, int keepAliveInterval, bool keepAlive)
        {
            this.listener = new TcpListener(IPAddress.Any, port);
            // Timeout.Infinite as both due time and period keeps the timer from ever firing, so
            // keepAlive false sends no keep-alives.
            this.keepAliveInterval = keepAlive ? keepAliveInterval : Timeout.Infinite;
        }

        public void Start()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
            // The keep-alive: null data, the empty string.
            timer = new Timer(state => SendData(default(TData)), null, keepAliveInterval, keepAliveInterval);
        }

        public void SendData(TData data)
        {
            StringWriter text = new StringWriter();
            // A null payload leaves the text empty, which the receiver skips.
            if (data != null)
                new XmlSerializer(typeof(TData)).Serialize(text, data);
            lock (clients)
            {
                foreach (string key in clients.Keys)
                {
                    // Only an explicit false skips a client; with no handler the comparison is
                    // false and the data goes out.
                    if (OnCanSend?.Invoke(key, data) == false)
                        continue;
                    try
                    {
                        // The lock keeps reading threads from removing entries while the keys are
                        // enumerated.
                        clients[key].Write(text.ToString());
                    }
                    catch (Exception)
                    {
                        // Ends its reading thread, which removes it.
                        clients[key].Dispose();
                    }
                }
            }
        }

        public void Dispose()
        {
            timer.Dispose();
            // Stopping the listener makes AcceptTcpClient throw, which ends the accept thread.
            listener.Stop();
            lock (clients)
                foreach (BinaryWriter writer in clients.Values)
                    writer.Dispose();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Read(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // Dispose stopped the listener.
            }
        }

        private void Read(TcpClient client)
        {
            // A new connection with the same endpoint text overwrites the earlier writer.
            string key = client.Client.RemoteEndPoint.ToString();
            lock (clients)
            {
                clients[key] = new BinaryWriter(client.GetStream());
                OnClientConnect?.Invoke(key);
            }
            BinaryReader reader = new BinaryReader(client.GetStream());
            try
            {
                // Any failure, a closed stream or bad XML alike, ends the loop and removes the
                // client.
                while (true)
                    OnResponseRecieved?.Invoke(key, (TResponse)new XmlSerializer(typeof(TResponse)).Deserialize(new StringReader(reader.ReadString())));
            }
            catch (Exception)
            {
                lock (clients)
                    clients.Remove(key);
                client.Close();
                OnClientRemove?.Invoke(key);
            }
        }
    }
}
