/*
 * Sends one UTF-8 string to a named pipe on the local machine. Send connects within a timeout and
 * starts an asynchronous write, and AsyncSend completes it, waits until the reader has taken the
 * bytes, then closes the stream. A failed connect or write goes to debug output and does not reach
 * the caller.
 */
using System;
using System.Text;
using System.IO.Pipes;
using System.Diagnostics;

namespace ServiceThreads
{
    class PipeClient
    {
        public void Send(string SendStr, string PipeName, int TimeOut = 500)
        {
            try
            {
                NamedPipeClientStream ns = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                // Connect throws if no server accepts within TimeOut milliseconds, 500 by default,
                // and the catch below then drops the message.
                ns.Connect(TimeOut);
                Debug.WriteLine("[Client] Pipe connection established");
                byte[] _buffer = Encoding.UTF8.GetBytes(SendStr);
                // Send returns before the write ends, and the stream reaches AsyncSend as the
                // async state.
                ns.BeginWrite(_buffer, 0, _buffer.Length, new AsyncCallback(AsyncSend), ns);
            }
            catch (Exception x)
            {
                Debug.WriteLine(x.Message);
            }
        }

        private void AsyncSend(IAsyncResult iar)
        {
            NamedPipeClientStream pipeStream = (NamedPipeClientStream)iar.AsyncState;
            try
            {
                pipeStream.EndWrite(iar);
                pipeStream.Flush();
                pipeStream.WaitForPipeDrain();
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.Message);
            }
            finally
            {
                // Closes the pipe also when the reader has gone before or during the write.
                pipeStream.Close();
                pipeStream.Dispose();
            }
        }
    }
}
