// Stand-in for the maker's IPC package, which no package registry serves. It has only the members that
// the host calls, and does their work on System.IO.Pipes: each client connection carries one message.

using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Texthelp.Components.InterprocessCommunication
{
    /// <summary>
    /// The text of one message that an <see cref="IPCServer"/> received.
    /// </summary>
    public class MessageReceivedEventArgs : EventArgs
    {
        public MessageReceivedEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    /// <summary>
    /// Connects to a named pipe and sends messages to whoever serves it.
    /// </summary>
    public class IPCClient
    {
        private readonly NamedPipeClientStream pipe;

        /// <param name="isTest">True where the caller only tests whether the pipe is served.</param>
        public IPCClient(string pipeName, bool isTest)
        {
            pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out, PipeOptions.Asynchronous);
        }

        /// <summary>
        /// Connect to the pipe. The task faults with a TimeoutException when nobody serves it in time.
        /// </summary>
        public Task ConnectAsync(int timeoutMs)
        {
            return pipe.ConnectAsync(timeoutMs);
        }

        public async Task SendMessageAsync(string message)
        {
            byte[] encodedMessage = Encoding.UTF8.GetBytes(message);
            await pipe.WriteAsync(encodedMessage, 0, encodedMessage.Length);
            await pipe.FlushAsync();
        }

        public void Disconnect()
        {
            pipe.Dispose();
        }
    }

    /// <summary>
    /// Serves a named pipe and raises <see cref="MessageReceived"/> for each client that connects.
    /// </summary>
    public class IPCServer
    {
        private readonly string pipeName;
        private readonly CancellationTokenSource stopping = new CancellationTokenSource();

        public event EventHandler<MessageReceivedEventArgs> MessageReceived;

        /// <param name="isTest">True where the caller only tests whether the pipe is served.</param>
        public IPCServer(string pipeName, bool isTest)
        {
            this.pipeName = pipeName;
        }

        /// <summary>
        /// Serve the pipe until Disconnect, one client after another. What a client sends before it
        /// disconnects is one message; a client that sends nothing gives an empty one.
        /// </summary>
        public void Start()
        {
            var pipe = Listen();
            while (true)
            {
                try
                {
                    pipe.WaitForConnectionAsync(stopping.Token).Wait();
                }
                catch (AggregateException)
                {
                    pipe.Dispose();
                    return;
                }

                // The next instance listens before this client is read, so the pipe stays served.
                var connected = pipe;
                pipe = Listen();
                using (var reader = new StreamReader(connected, Encoding.UTF8))
                {
                    MessageReceived?.Invoke(this, new MessageReceivedEventArgs(reader.ReadToEnd()));
                }
            }
        }

        public void Disconnect()
        {
            stopping.Cancel();
        }

        private NamedPipeServerStream Listen()
        {
            return new NamedPipeServerStream(pipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances,
                                             PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }
    }
}
