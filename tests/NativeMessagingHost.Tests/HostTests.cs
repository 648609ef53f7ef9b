/*
 * Runs the built NativeMessagingHost as a child process and checks how it answers the browser and
 * what it forwards to the desktop application. Each test instance makes its own temp folder,
 * points each host's TMPDIR at it, and serves Host.To.RnW there, with every received message
 * queued for Forwarded to take in arrival order. Send and Receive play the browser: a 4-byte
 * length in machine byte order, then UTF-8 text, on the host's stdin and stdout.
 * SendFromDesktopApp writes one message to a host's RnW.To.Host.N pipe. Dispose kills the started
 * hosts before it stops the server and deletes the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Texthelp.Components.InterprocessCommunication;
using Xunit;

namespace NativeMessagingHost.Tests
{
    /// <summary>
    /// Starts the built host as the browser does and plays the desktop application on its pipes.
    /// The tests share one class so they run one at a time: the pipe names are fixed.
    /// </summary>
    public class HostTests : IDisposable
    {
        /// <summary>
        /// Bounds every wait (reply, forwarded message, pipe connect, exit), so a silent host fails
        /// the test instead of hanging it.
        /// </summary>
        private const int timeoutMs = 5000;

        // Each test's own temp folder, which holds the hosts' logs and pipes.
        private readonly string folder = Directory.CreateTempSubdirectory("nmh").FullName;

        // What the hosts send on Host.To.RnW.
        private readonly BlockingCollection<string> toDesktopApp = new BlockingCollection<string>();
        private readonly IPCServer desktopApp;
        private readonly List<Process> hosts = new List<Process>();

        public HostTests()
        {
            // Served in the constructor, before any host starts; Start blocks until Disconnect, so
            // it runs on its own task.
            desktopApp = new IPCServer(PipePath("Host.To.RnW"), false);
            desktopApp.MessageReceived += (sender, e) => toDesktopApp.Add(e.Message);
            Task.Run(() => desktopApp.Start());
        }

        public void Dispose()
        {
            // Hosts go first so that the folder holding their logs and pipes is deleted only after
            // they have exited.
            foreach (var host in hosts)
            {
                host.Kill();
                host.WaitForExit();
            }
            desktopApp.Disconnect();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void RegistersTheExtensionAndForwardsEachCommand()
        {
            var host = StartHost();
            // The first message from an id is answered with the id alone; later ones from the same
            // id get status ok.
            Send(host, "{\"id\":\"ext1\",\"command\":\"Hello\"}");
            Assert.Equal("{\"id\":\"ext1\"}", Receive(host));
            // nmhId is 1 because this host is the only one started in this test.
            Assert.Equal("{\"extensionId\":\"ext1\",\"nmhId\":1,\"command\":\"Hello\"}", Forwarded());

            Send(host, "{\"id\":\"ext1\",\"command\":\"Again\"}");
            Assert.Equal("{\"id\":\"ext1\",\"status\":\"ok\"}", Receive(host));
            Assert.Equal("{\"extensionId\":\"ext1\",\"nmhId\":1,\"command\":\"Again\"}", Forwarded());

            Send(host, "{\"id\":\"ext2\",\"command\":\"Other\"}");
            Assert.Equal("{\"id\":\"ext2\"}", Receive(host));
            Assert.Equal("{\"extensionId\":\"ext2\",\"nmhId\":1,\"command\":\"Other\"}", Forwarded());
        }

        [Fact]
        public void AnswersAMessageWithNoUsableIdWithAnErrorAndForwardsNothing()
        {
            var host = StartHost();
            Send(host, "{\"command\":\"Hello\"}");
            // Both a missing id and text that is not JSON get an error reply with an empty id.
            Assert.Equal("{\"id\":\"\",\"status\":\"error\"}", Receive(host));
            Send(host, "not json");
            Assert.Equal("{\"id\":\"\",\"status\":\"error\"}", Receive(host));

            Send(host, "{\"id\":\"ext1\",\"command\":\"Hello\"}");
            Receive(host);
            // The queue is first in, first out, so this proves that neither bad message was
            // forwarded.
            Assert.Equal("{\"extensionId\":\"ext1\",\"nmhId\":1,\"command\":\"Hello\"}", Forwarded());
        }

        [Fact]
        public void RelaysTheDesktopAppToTheBrowserAndAnswersPT()
        {
            var host = StartHost();
            Register(host);

            SendFromDesktopApp(1, "plain text");
            // Text that is not JSON reaches the browser unchanged.
            Assert.Equal("plain text", Receive(host));

            SendFromDesktopApp(1, "{\"id\":\"PT\"}");
            Assert.Equal("{\"id\":\"PT\"}", Receive(host));
            // A PT message is relayed, and the host also forwards its extension and number with no
            // command.
            Assert.Equal("{\"extensionId\":\"ext1\",\"nmhId\":1}", Forwarded());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SendsCloseAndExitsWhenTheBrowserCloses(bool truncated)
        {
            var host = StartHost();
            Register(host);

            // Both a clean close and a close in the middle of a message must end with Close being
            // forwarded.
            if (truncated)
            {
                // A length of 10 followed by only 3 bytes of body.
                host.StandardInput.BaseStream.Write(new byte[] { 10, 0, 0, 0, (byte)'{', (byte)'"', (byte)'i' });
            }
            host.StandardInput.Close();
            Assert.Equal("{\"extensionId\":\"ext1\",\"nmhId\":1,\"command\":\"Close\"}", Forwarded());
            Assert.True(host.WaitForExit(timeoutMs));
        }

        [Fact]
        public void ASecondHostClaimsTheNextNumber()
        {
            var first = StartHost();
            Register(first);

            var second = StartHost();
            // The first host is still running and holds number 1, so this one must take 2.
            Send(second, "{\"id\":\"ext2\",\"command\":\"Hello\"}");
            Receive(second);
            Assert.Equal("{\"extensionId\":\"ext2\",\"nmhId\":2,\"command\":\"Hello\"}", Forwarded());
        }

        [Fact]
        public void LogsToTheSharedFileUntilTheNumberIsClaimedAndRollsItOverAt5MB()
        {
            string sharedLog = Path.Combine(folder, "NativeMessagingHost.log");
            // Exactly 5 MB, the size at which the shared log is expected to be rolled over.
            File.WriteAllText(sharedLog, new string('x', 5 * 1024 * 1024));

            var host = StartHost();
            Register(host);

            // The old shared log moves intact to .previous, and a fresh shared log takes the
            // startup line.
            Assert.Equal(5 * 1024 * 1024, new FileInfo(sharedLog + ".previous").Length);
            Assert.Contains("Native messaging host started.", File.ReadAllText(sharedLog));
            string hostLog = File.ReadAllText(Path.Combine(folder, "NativeMessagingHost_1.log"));
            Assert.Contains("Registered new extension: ext1", hostLog);
            Assert.DoesNotContain("Native messaging host started.", hostLog);
        }

        [Fact]
        public void AHostStartsItsOwnLogAfresh()
        {
            string hostLog = Path.Combine(folder, "NativeMessagingHost_1.log");
            File.WriteAllText(hostLog, "left by an earlier host" + Environment.NewLine);

            var host = StartHost();
            Register(host);

            Assert.DoesNotContain("left by an earlier host", File.ReadAllText(hostLog));
        }

        // .NET on Linux keeps pipe NAME as the socket TMPDIR/CoreFxPipe_NAME, but reads TMPDIR once a
        // process, so the test side names each pipe by its full path in this test's folder.
        private string PipePath(string name)
        {
            // For example, the name Host.To.RnW gives FOLDER/CoreFxPipe_Host.To.RnW, the socket
            // that a host whose TMPDIR is FOLDER opens for that name.
            return Path.Combine(folder, "CoreFxPipe_" + name);
        }

        private Process StartHost()
        {
            var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "NativeMessagingHost"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // Puts each host's pipes and logs in this test's folder, where PipePath and the log
            // checks look.
            startInfo.Environment["TMPDIR"] = folder + "/";
            hosts.Add(Process.Start(startInfo));
            // Recorded before returning so Dispose kills the host even when an assertion fails.
            return hosts[^1];
        }

        // Registers ext1 with the host and takes its forwarded command.
        private void Register(Process host)
        {
            Send(host, "{\"id\":\"ext1\",\"command\":\"Hello\"}");
            Receive(host);
            Forwarded();
        }

        private static void Send(Process host, string message)
        {
            byte[] body = Encoding.UTF8.GetBytes(message);
            Stream stdin = host.StandardInput.BaseStream;
            // Four bytes in machine order; a 27-byte body gives 27, 0, 0, 0 on a little-endian
            // machine.
            stdin.Write(BitConverter.GetBytes(body.Length));
            stdin.Write(body);
            stdin.Flush();
        }

        private static string Receive(Process host)
        {
            Stream stdout = host.StandardOutput.BaseStream;
            // Reads the 4-byte length first, then exactly that many bytes of body.
            byte[] body = ReadExactly(stdout, BitConverter.ToInt32(ReadExactly(stdout, 4)));
            return Encoding.UTF8.GetString(body);
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            // The blocking read runs on a task so that the wait can time out with a message; a
            // read that never completes is left running.
            Assert.True(Task.Run(() => stream.ReadExactly(buffer)).Wait(timeoutMs), "no reply from the host");
            return buffer;
        }

        private string Forwarded()
        {
            Assert.True(toDesktopApp.TryTake(out string message, timeoutMs), "nothing forwarded on Host.To.RnW");
            return message;
        }

        private void SendFromDesktopApp(int hostNumber, string message)
        {
            // One connection per message: the server reads until this client disconnects, so
            // Disconnect is what ends the message.
            var ipcClient = new IPCClient(PipePath($"RnW.To.Host.{hostNumber}"), false);
            ipcClient.ConnectAsync(timeoutMs).Wait();
            ipcClient.SendMessageAsync(message).Wait();
            ipcClient.Disconnect();
        }
    }
}
