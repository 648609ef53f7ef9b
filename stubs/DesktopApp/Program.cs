// Plain stand-in for the desktop application on the other side of the host's pipes. It serves
// Host.To.RnW and prints each message that arrives; a line typed as "N <message>" goes to RnW.To.Host.N.

using System;
using System.Threading.Tasks;
using Texthelp.Components.InterprocessCommunication;

namespace DesktopApp
{
    /// <summary>
    /// Prints what the hosts send and sends them what is typed.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            var ipcServer = new IPCServer("Host.To.RnW", false);
            ipcServer.MessageReceived += (sender, e) => Console.WriteLine($"Received: {e.Message}");
            Task.Run(() => ipcServer.Start());
            Console.WriteLine("Serving Host.To.RnW. Type N <message> to send a message to host N.");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var parts = line.Split(' ', 2);
                if (parts.Length < 2)
                {
                    Console.WriteLine("Expected: N <message>");
                    continue;
                }

                try
                {
                    var ipcClient = new IPCClient($"RnW.To.Host.{parts[0]}", false);
                    ipcClient.ConnectAsync(1000).Wait();
                    ipcClient.SendMessageAsync(parts[1]).Wait();
                    ipcClient.Disconnect();
                    Console.WriteLine($"Sent to RnW.To.Host.{parts[0]}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Send failed: {ex.GetBaseException().Message}");
                }
            }

            ipcServer.Disconnect();
        }
    }
}
