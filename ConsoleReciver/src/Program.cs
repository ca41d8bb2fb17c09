/*
 * Wires a SocketReciever, built with localhost and 8000, to the console: incoming SocketData and
 * connection changes are printed, and each typed line goes back as a ResponseData stamped with the
 * current time. The loop ends on "exit" or end of input, and then the receiver is stopped.
 */
using System;
using Utils;
using Model;

namespace ConsoleReciver
{
    class Program
    {
        static void Main(string[] args)
        {
            SocketReciever<SocketData, ResponseData> socketReciver = new SocketReciever<SocketData, ResponseData>("localhost", 8000);
            socketReciver.OnConnectionChanged += socketReciver_OnConnectionChanged;
            socketReciver.OnNewData += socketReciver_OnNewData;
            socketReciver.Start(5000);
            string input = Console.ReadLine();
            // ReadLine returns null once console input is closed, so the null test ends the loop
            // there.
            while (input != null && input != "exit")
            {
                socketReciver.SendResponse(new ResponseData(input, DateTime.Now));
                input = Console.ReadLine();
            }
            socketReciver.Stop();
        }

        static void socketReciver_OnNewData(SocketData data)
        {
            Console.WriteLine("Data: " + data.Number.ToString() + " : " + data.Time.ToString());
        }

        static void socketReciver_OnConnectionChanged(bool connected)
        {
            Console.WriteLine("Connection: " + connected.ToString());
        }
    }
}
