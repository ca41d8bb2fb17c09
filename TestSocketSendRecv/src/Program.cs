/*
 * Runs a console loop that sends a numbered, timestamped SocketData through a SocketSender each
 * time a line is entered, until "exit" or end of input, then disposes the sender. The sender's
 * event handlers keep a shared map of connected remote addresses and their latest response
 * message, and every handler locks it before touching it.
 */
using Model;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using Utils;

namespace TestSocketSendRecv
{
    class Program
    {
        /// <summary>
        /// Key is the remote address; the value is the last response Msg, null until that client
        /// answers.
        /// </summary>
        private static Dictionary<string, string> clients = new Dictionary<string, string>();

        static void Main(string[] args)
        {
            int number = 0;
            SocketSender<SocketData, ResponseData> socketSender = new SocketSender<SocketData, ResponseData>(8000, 10000, true);
            socketSender.OnClientConnect += clientConnected;
            socketSender.OnResponseRecieved += responseRecieved;
            socketSender.OnClientRemove += socketSender_OnClientRemove;
            socketSender.OnCanSend += socketSender_OnCanSend;
            socketSender.Start();
            string input = Console.ReadLine();
            // ReadLine returns null at end of input, which ends the loop like "exit" does.
            while (input != null && input != "exit")
            {
                // Incremented before sending, so the first SocketData carries 1.
                number++;
                socketSender.SendData(new SocketData(number, DateTime.Now));
                input = Console.ReadLine();
            }
            socketSender.Dispose();
        }

        /// <summary>
        /// Allows the send when data is null; otherwise only to addresses added by clientConnected
        /// and not yet removed.
        /// </summary>
        private static bool socketSender_OnCanSend(string remoteAddress, SocketData data)
        {
            Console.WriteLine("CanSend: " + remoteAddress);
            if (null == data)
                return true;
            lock (clients)
            {
                return clients.ContainsKey(remoteAddress);
            }
        }
        private static void socketSender_OnClientRemove(string remoteAddress)
        {
            Console.WriteLine("Client Removed: " + remoteAddress);
            lock (clients)
            {
                if (clients.ContainsKey(remoteAddress))
                    clients.Remove(remoteAddress);
            }
        }
        private static void clientConnected(string remoteAddress)
        {
            Console.WriteLine("Client Connected: " + remoteAddress);
            lock (clients)
            {
                // Removing first lets a reconnect from the same address reset its stored message
                // instead of Add throwing on a duplicate key.
                if (clients.ContainsKey(remoteAddress))
                    clients.Remove(remoteAddress);
                clients.Add(remoteAddress, null);
            }
        }
        private static void responseRecieved(string remoteAddress, ResponseData data)
        {
            Console.WriteLine("Client: " + remoteAddress + " : " + data.Time + " : " + data.Msg);
            lock (clients)
            {
                // Responses from addresses not in the map are ignored, so a removed client is not
                // added back.
                if (clients.ContainsKey(remoteAddress))
                    clients[remoteAddress] = data.Msg;
            }
        }

    }
}
