using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using ServiceThreads;
using UpsDevice;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    [CollectionDefinition("UPS")]
    public class UpsCollection : ICollectionFixture<Rig>
    {
    }

    /// <summary>
    /// What the tests share: the working folder where the ports are linked, the desktop app's
    /// side of the pipes, and the service's saved timers, which are put back at the end.
    /// </summary>
    public class Rig : IDisposable
    {
        public static readonly string ValuesFile = PritadorUPSService.AppDataFolder + "\\Values.xml";
        static readonly List<string> received = new List<string>();
        readonly byte[] savedValues;

        public Rig()
        {
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ups-tests")).FullName;
            Directory.CreateDirectory(PritadorUPSService.AppDataFolder);
            savedValues = File.Exists(ValuesFile) ? File.ReadAllBytes(ValuesFile) : null;
            new Thread(ListenTestPipe) { IsBackground = true }.Start();
        }

        // Plays the desktop app on "TestPipe": one message a connection.
        static void ListenTestPipe()
        {
            var server = new NamedPipeServerStream("TestPipe", PipeDirection.InOut);
            while (true)
            {
                server.WaitForConnection();
                byte[] buffer = new byte[4096];
                int read = server.Read(buffer, 0, buffer.Length);
                server.Disconnect();
                lock (received)
                {
                    received.Add(Encoding.UTF8.GetString(buffer, 0, read));
                }
            }
        }

        public static void ClearMessages()
        {
            lock (received)
            {
                received.Clear();
            }
        }

        public static List<string> Messages()
        {
            lock (received)
            {
                return received.ToList();
            }
        }

        /// <summary>Waits until a message that the app got matches.</summary>
        public static string WaitForMessage(Func<string, bool> match, int milliseconds = 5000)
        {
            string found = null;
            WaitUntil(() => (found = Messages().FirstOrDefault(match)) != null, milliseconds);
            return found;
        }

        /// <summary>Sends a command to the service as the app does, on "TestPipe2".</summary>
        public static void SendCommand(string command)
        {
            using (var client = new NamedPipeClientStream(".", "TestPipe2", PipeDirection.InOut))
            {
                client.Connect(2000);
                byte[] bytes = Encoding.UTF8.GetBytes(command);
                client.Write(bytes, 0, bytes.Length);
                client.Flush();
            }
        }

        public static bool WaitUntil(Func<bool> condition, int milliseconds = 5000)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.ElapsedMilliseconds > milliseconds)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>Writes the service's saved timers, or removes them when windowsTimer is null.</summary>
        public static void SaveTimers(string windowsTimer, string fetTimer)
        {
            File.Delete(ValuesFile);
            if (windowsTimer != null)
                File.WriteAllText(ValuesFile, "<users><user WindowsTimer=\"" + windowsTimer + "\" FETTimer=\"" + fetTimer + "\" /></users>");
        }

        public void Dispose()
        {
            File.Delete(ValuesFile);
            if (savedValues != null)
                File.WriteAllBytes(ValuesFile, savedValues);
        }
    }

    /// <summary>
    /// A UPS device stand-in on a port, which records what it gets.
    /// </summary>
    public class Device : IDisposable
    {
        public readonly SerialLink Link;
        public readonly Ups Ups;
        readonly StringBuilder got = new StringBuilder();

        public Device(string portName, string caption, bool answers = true)
        {
            Link = new SerialLink(portName, caption);
            Link.Received += text => { lock (got) got.Append(text); };
            if (answers)
                Ups = new Ups(Link, caption.StartsWith("Silicon") || caption.StartsWith("7000Dy"));
        }

        public string Got
        {
            get { lock (got) return got.ToString(); }
        }

        public bool WaitFor(string text, int milliseconds = 5000)
        {
            return Rig.WaitUntil(() => Got.Contains(text), milliseconds);
        }

        public void Dispose()
        {
            Link.Dispose();
        }
    }

    /// <summary>
    /// The service as mono-service runs it, in the working folder, with the lock file that the
    /// engineering menu's ServiceController reads; stopped with SIGTERM.
    /// </summary>
    public class ServiceRun : IDisposable
    {
        public const string LockFile = "/tmp/PritadorUPSThread.lock";
        public readonly int Pid;

        public ServiceRun()
        {
            File.Delete(LockFile);
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServiceThreads.exe");
            Process.Start(new ProcessStartInfo("mono-service", "-l:" + LockFile + " " + exe) { UseShellExecute = false }).WaitForExit();
            int pid = 0;
            Rig.WaitUntil(() => File.Exists(LockFile) && int.TryParse(File.ReadAllText(LockFile).Trim(), out pid));
            Pid = pid;
        }

        // A zombie that is not yet reaped has ended too.
        public bool Running
        {
            get
            {
                string stat = "/proc/" + Pid + "/stat";
                return File.Exists(stat) && !File.ReadAllText(stat).Contains(") Z ");
            }
        }

        public void Dispose()
        {
            if (Running)
                Process.Start(new ProcessStartInfo("kill", "-TERM " + Pid) { UseShellExecute = false }).WaitForExit();
            Rig.WaitUntil(() => !Running);
        }
    }
}
