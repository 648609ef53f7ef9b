using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Texthelp.Components.InterprocessCommunication;

// Notes....
// This native messaging host uses Inter Process Communication (IPC) pipes to communicate with the extension and with
// Read&Write. See:
// https://developer.chrome.com/docs/extensions/develop/concepts/native-messaging
// Each extension that connects is assigned a unique native messaging host. The messages are sent over stdin/stdout,
// to/from the extension. The messages are also sent to Read&Write over the IPC pipes.

namespace NativeMessagingHost
{
    /// <summary>
    /// Relays length-prefixed JSON between the browser on stdin/stdout and the desktop application
    /// over named pipes. Each host process claims its own inbound pipe number so several browser
    /// connections can run side by side.
    /// </summary>
    class Program
    {
        private const int timeoutMs = 1000;

        // Pipe used to send messages to Read&Write.
        private const string pipeToRnW = "Host.To.RnW";

        // Pipe used to receive messages from Read&Write, unique to this native messaging host.
        private static string pipeFromRnW => $"RnW.To.Host.{_nativeMessagingHostId}";

        // An identifier for the native messaging host. This is in case we need multiple native messaging hosts. The
        // first one connecting sets the value, using IPC to determine an unused value.
        private static int _nativeMessagingHostId = 0;

        // This host's own log file, named by _nativeMessagingHostId.
        private static string hostLogPath => Path.Combine(Path.GetTempPath(), $"NativeMessagingHost_{_nativeMessagingHostId}.log");

        // An identifier for the extension. This is set when the extension connects.
        private static string _extensionId = String.Empty;

        // For receiving messages from Read&Write.
        private static IPCServer ipcServer = null;

        // The main loop and the IPC server's thread both write to stdout. One frame is written at a time.
        private static readonly object stdoutLock = new object();

        static void Main(string[] args)
        {
            LogStartupBanner();
            try
            {
                StartIPCServer();

                ProcessMessagesFromChrome();
            }
            catch (Exception ex)
            {
                LogError($"Fatal error: {ex}");
            }
            finally
            {
                Log("Host shutting down.");
                ipcServer?.Disconnect();
            }
        }

        private static void LogStartupBanner()
        {
            Log("===================================================");
            Log("Native messaging host started.");
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                var versionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
                Log($"Host version: {versionInfo.FileVersion}");
                Log($"Host path: {assembly.Location}");
                Log($"IPC package version: {typeof(IPCClient).Assembly.GetName().Version}");
                Log($"Command line: {Environment.CommandLine}");
            }
            catch (Exception ex)
            {
                LogError($"Could not read host version information: {ex.Message}");
            }
        }

        /// <summary>
        /// Start an interprocess communication (IPC) server. This is used to talk to Read&Write.
        /// </summary>
        private static void StartIPCServer()
        {
            int uniqueId = 0;
            var pipeToTest = string.Empty;

            // Keep testing client connection until we get a timeout,
            // which means we've hit an unassigned pipe.
            while (true)
            {
                try
                {
                    uniqueId += 1;
                    pipeToTest = $"RnW.To.Host.{uniqueId}";
                    var ipcTestClient = new IPCClient(pipeToTest, true);
                    Log($"Connect with: {pipeToTest}");
                    // Probes each candidate pipe for 200 ms. A timeout means nobody is serving
                    // that number, so the loop stops there. A successful connect means the number
                    // is taken and the next one is tried.
                    ipcTestClient.ConnectAsync(200).Wait();
                    ipcTestClient.Disconnect();
                }
                catch (AggregateException ae) when (ae.InnerException is TimeoutException) // Ideal scenario. Can't talk to this instance because it doesn't exist.
                {
                    Log($"Pipe {pipeToTest} is available. Proceeding to create server.");
                    break;
                }
                catch (Exception ex) // Unlikely event. Something went wrong. Log it, but keep trying so the host can still function.
                {
                    LogError($"Error checking pipe availability: {ex.Message}");
                }
            }

            // The id is assigned only after probing. Until now every log line went to the shared
            // log file, because Write picks the per-host file only when the id is non-zero.
            _nativeMessagingHostId = uniqueId;

            // Ensure the log file is reset before the pipe is referenced and in use
            if (File.Exists(hostLogPath))
            {
                File.Delete(hostLogPath);
            }

            // The pipe name is read from _nativeMessagingHostId, so this must come after the id is
            // assigned.
            ipcServer = new IPCServer(pipeFromRnW, false);

            // Listen for responses from Read&Write. Pass them over to the extension.
            ipcServer.MessageReceived += (sender, e) =>
            {
                if (!string.IsNullOrEmpty(e.Message))
                {
                    Log($"Sent to {_extensionId}: {e.Message}");
                    SendByNativeMessaging(e.Message);
                }

                // If the message is a PortTogether request, reply with the extension ID and native messaging host ID
                // so that Read&Write and the extension can communicate with each other.
                try
                {
                    // An empty or non-JSON message makes Parse throw. That lands in the catch
                    // below, so the forward above still happens first.
                    if (JToken.Parse(e.Message) is JObject jsonObject)
                    {
                        if (jsonObject["id"]?.ToString() == "PT")
                        {
                            // Answers a "PT" request over the outbound pipe with this host's
                            // extension id and host number, so the application can pair the two.
                            SendByIPC(JsonConvert.SerializeObject(new { extensionId = _extensionId, nmhId =  _nativeMessagingHostId }));
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogError($"Error logging message: {ex.Message}");
                }
                
            };

            // Start runs on a pool thread so this method returns and the stdin loop can begin.
            // MessageReceived may therefore fire while the main loop is running.
            Task.Run(() => ipcServer.Start());
            Log($"IPC Server started on pipe: {pipeFromRnW}");
        }

        /// <summary>
        /// Start the main loop of reading messages from the extension via Chrome's native messaging host implementation.
        /// </summary>
        private static void ProcessMessagesFromChrome()
        {
            Stream stdin = Console.OpenStandardInput();

            // Read from STDIN until the browser closes the connection.
            while (true)
            {
                string message = ReadMessage(stdin);
                if (message == null)
                {
                    Log("Browser connection closed.");

                    // let RnW know we're closing
                    SendByIPC(JsonConvert.SerializeObject(new { extensionId = _extensionId, nmhId =  _nativeMessagingHostId, command = "Close" })).Wait();

                    break;
                }

                // Extract the extension ID and the command from the message.
                string command;
                string id = ExtractIdFromMessage(message, out command);
                if (string.IsNullOrEmpty(id))
                {
                    Log("Missing extension id");

                    // id is null or empty here, so the response carries no usable id.
                    var errorResponse = JsonConvert.SerializeObject(new { id, status = "error" });

                    // Send an error response back to the extension so it knows to expect a response or surface an error to the user.
                    SendByNativeMessaging(errorResponse);
                    continue;
                }

                // The first valid message, and any message with a different id, re-registers. It
                // gets a bare { id } reply instead of the "ok" status.
                if (_extensionId != id)
                {
                    _extensionId = id;

                    Log($"Registered new extension: {id}");
                    // send extension, new id registered event
                    SendByNativeMessaging(JsonConvert.SerializeObject(new { id }));
                }
                else
                {
                    // Send status message back to confirm message is receieved and the native host is alive.
                    SendByNativeMessaging(JsonConvert.SerializeObject(new { id, status = "ok" }));
                }

                // Send the message on to Read&Write using IPC
                // Chrome native hosts have design flaw of sharing STDIO between multiple profiles/windows/browsers.
                // We get around this by having each connection have its own instance/pipe.
                SendByIPC(JsonConvert.SerializeObject(new { extensionId =  _extensionId, nmhId =  _nativeMessagingHostId, command = command })); 
            }
        }

        /// <summary>
        /// Send a message to Read&Write using interprocess communication (IPC). Log a failure if we're unable to reach them.
        /// </summary>
        /// <param name="messageToSend">Message to send to Read&Write</param>
        private static Task SendByIPC(string messageToSend)
        {
            // Send a message to Read&Write. Log a failure if we're unable to reach them.
            return Task.Run(async () =>
            {
                try
                {
                    // A fresh client is used per message and disconnected afterwards, so no pipe
                    // connection is held between sends.
                    var ipcClient = new IPCClient(pipeToRnW, false);

                    await ipcClient.ConnectAsync(timeoutMs);
                    Log($"Send to Read&Writr by IPC: {messageToSend}");
                    await ipcClient.SendMessageAsync(messageToSend);

                    ipcClient.Disconnect();
                }
                catch (Exception ex)
                {
                    // Failures are only logged, because this runs fire-and-forget and most callers
                    // never observe the task.
                    LogError($"IPC Send failed by extension {_extensionId}: {ex}");
                }
            });
        }

        /// <summary>
        /// Send a message to the extension using native messaging.
        /// </summary>
        private static void SendByNativeMessaging(string message)
        {
            byte[] encodedMessage = Encoding.UTF8.GetBytes(message);
            // BitConverter uses machine byte order, which is little-endian on the platforms .NET
            // Framework runs on. That matches native messaging's native-order prefix. An 11-byte
            // body gives 0B 00 00 00.
            byte[] lengthBytes = BitConverter.GetBytes(encodedMessage.Length);

            Stream stdout = Console.OpenStandardOutput();
            // The 4-byte length must precede the body. Flush pushes both to the browser right away
            // rather than leaving them buffered.
            lock (stdoutLock)
            {
                stdout.Write(lengthBytes, 0, 4);
                stdout.Write(encodedMessage, 0, encodedMessage.Length);
                stdout.Flush();
            }
        }

        /// <summary>
        /// Read a message from the extension using native messaging.
        /// </summary>
        private static string ReadMessage(Stream stdin)
        {
            try
            {
                byte[] lengthBytes = new byte[4];

                // If no more data should be read, return null
                int bytesRead = stdin.Read(lengthBytes, 0, 4);
                // A zero-byte read means the browser closed stdin, which the caller treats as the
                // end of the session.
                if (bytesRead == 0)
                    return null;

                // Decoded in the same byte order that SendByNativeMessaging writes.
                int messageLength = BitConverter.ToInt32(lengthBytes, 0);
                byte[] messageBytes = new byte[messageLength];

                // Read exactly messageLength bytes
                int totalBytesRead = 0;
                // Stream.Read may return fewer bytes than asked, so this keeps reading until the
                // full body arrives or the stream ends.
                while (totalBytesRead < messageLength)
                {
                    int read = stdin.Read(messageBytes, totalBytesRead, messageLength - totalBytesRead);
                    if (read == 0)
                        break; // EOF before full message
                    totalBytesRead += read;
                }

                // A truncated body returns null, the same as a closed connection, so the caller
                // shuts down.
                if (totalBytesRead < messageLength)
                    return null; // Could not read full message

                return Encoding.UTF8.GetString(messageBytes);
            }
            catch (Exception ex)
            {
                LogError("ReadMessage failed: " + ex.Message);
                // Any read exception is also reported as end of input.
                return null;
            }
        }

        /// <summary>
        /// Extract the message ID from the message. This is the ID used to track requests and responses.
        /// </summary>
        private static string ExtractIdFromMessage(string json, out string command)
        {
            // command stays null when the message has no "command" field. It is then forwarded as
            // null.
            command = null;
            try
            {
                // Non-object JSON, such as an array or plain value, throws here and yields an
                // empty id.
                var jsonObject = JObject.Parse(json);
                if (jsonObject.TryGetValue("id", out var id))
                {
                    if (jsonObject.TryGetValue("command", out var requestCommand))
                    {
                        command = requestCommand.ToString();
                    }
                    // The id is returned as text whatever its JSON type, so a numeric id 5 becomes
                    // "5".
                    return id.ToString();
                }
            }
            catch (Exception ex)
            {
                LogError($"Failed to extract ID: {ex.Message}");
            }
            return string.Empty;
        }

        /// <summary>
        /// Log an informational message to the log file.
        /// </summary>
        private static string Log(string message)
        {
            return Write("INFO ", message);
        }

        private static string LogError(string message)
        {
            return Write("ERROR", message);
        }

        private static string Write(string level, string message)
        {
            var tempDir = Path.GetTempPath();
            // Host id 0 means no pipe number has been claimed yet. Those lines go to a shared
            // file; afterwards each host writes its own.
            string logPath = _nativeMessagingHostId == 0 ?
                                Path.Combine(tempDir, "NativeMessagingHost.log") :
                                hostLogPath;

            // The size check and possible rollover run on every write, before appending.
            TryRollover(logPath);

            // The process id is included because the shared file can receive lines from several
            // host processes.
            var text = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [pid:{Process.GetCurrentProcess().Id}] {message}{Environment.NewLine}";
            TryAppend(logPath, text);
            
            return message;
        }

        private static void TryRollover(string logFilePath)
        {
            try
            {
                // Use filesystem metadata (Length + Creation/LastWrite time) rather than opening a handle, add a check to
                // see if the length is small enough to not need to rollover.
                var info = new FileInfo(logFilePath);
                // The limit is 5 * 1024 * 1024 = 5,242,880 bytes. Smaller or missing files are
                // left alone.
                if (!info.Exists || info.Length < 5 * 1024 * 1024)
                {
                    return;
                }

                // Define backup name
                string backupPath = logFilePath + ".previous";

                // File.Move throws if the target exists, so any older backup is deleted first.
                // Only one previous generation is kept.
                File.Delete(backupPath);
                File.Move(logFilePath, backupPath);
            }
            catch
            {
                // Swallow all exceptions, rollover is best-effort only
            }
        }

        private static void TryAppend(string logFilePath, string text)
        {
            try
            {
                // We need to set Read/Write to allow multiple processes to write to the same file.
                using (var fs = new FileStream(logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (var sw = new StreamWriter(fs))
                {
                    sw.Write(text);
                }
            }
            catch
            {
                // Swallow all exceptions, logging is best-effort only
            }
        }
    }
}
