using System;
using System.Text;
using System.IO.Pipes;
using System.Diagnostics;

namespace ServiceThreads
{
    /// <summary>
    /// Receives one string per connection on a named pipe on the local machine.
    /// </summary>
    class PipeServer
    {
        public event PritadorUPSService.DelegateMessage PipeMessage;

        public void Listen(string PipeName)
        {
            NamedPipeServerStream ns = new NamedPipeServerStream(PipeName, PipeDirection.InOut);
            // Serves one client after another. Each client writes one message, as PipeClient.Send
            // does, and the message is read in one read.
            while (true)
            {
                ns.WaitForConnection();
                string message = "";
                try
                {
                    byte[] _buffer = new byte[1024];
                    int read = ns.Read(_buffer, 0, _buffer.Length);
                    message = Encoding.UTF8.GetString(_buffer, 0, read);
                }
                catch (Exception x)
                {
                    Debug.WriteLine(x.Message);
                }
                ns.Disconnect();
                PipeMessage?.Invoke(message);
            }
        }
    }
}
