/*
 * Starts the sender and receiver programs as child processes and drives them through their
 * standard input and output. Data goes out, a response comes back, the receiver reconnects to a
 * restarted sender, and both programs exit.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace Tests
{
    public class ProgramsTest
    {
        [Fact]
        public void SenderAndRecieverTalkAndReconnect()
        {
            Process sender = Run("TestSocketSendRecv");
            Process reciever = Run("ConsoleReciver");
            try
            {
                // The prefix is 18 characters long, so the rest of the line is the client's
                // address.
                string address = Wait(sender, "Client Connected: ").Substring(18);
                Wait(reciever, "Connection: True");
                Wait(sender, "CanSend: " + address);
                // Two input lines are expected to arrive as two Data lines, numbered 1 and 2.
                sender.StandardInput.WriteLine("a\nb");
                // The keep-alive before them printed no Data line.
                Assert.StartsWith("Data: 1 : ", Wait(reciever, "Data: "));
                Assert.StartsWith("Data: 2 : ", Wait(reciever, "Data: "));
                reciever.StandardInput.WriteLine("hello");
                Assert.EndsWith(" : hello", Wait(sender, "Client: " + address + " : "));
                sender.StandardInput.WriteLine("exit");
                Assert.True(sender.WaitForExit(12000));
                Wait(reciever, "Connection: False");
                // A fresh sender; the receiver's retry loop should connect to it again.
                sender = Run("TestSocketSendRecv");
                Wait(reciever, "Connection: True");
                Wait(sender, "Client Connected: ");
                reciever.StandardInput.WriteLine("exit");
                Assert.True(reciever.WaitForExit(12000));
                Wait(sender, "Client Removed: ");
                // Closing standard input is the other way the sender is expected to exit.
                sender.StandardInput.Close();
                Assert.True(sender.WaitForExit(12000));
            }
            finally
            {
                sender.Kill();
                reciever.Kill();
            }
        }

        private static Process Run(string name)
        {
            return Process.Start(new ProcessStartInfo("dotnet", AppContext.BaseDirectory + name + ".dll") { RedirectStandardInput = true, RedirectStandardOutput = true });
        }

        private static string Wait(Process process, string text)
        {
            // Each wait gets 12 seconds to find a line containing the text; any earlier lines are
            // discarded.
            CancellationTokenSource limit = new CancellationTokenSource(12000);
            string line;
            do
                line = process.StandardOutput.ReadLineAsync(limit.Token).AsTask().Result;
            while (!line.Contains(text));
            return line;
        }
    }
}
