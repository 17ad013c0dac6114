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

        // Plays the desktop app on "TestPipe": one message a connection. Each connection is read
        // on its own thread, as a client may connect and send nothing (a null reading).
        static void ListenTestPipe()
        {
            while (true)
            {
                var server = new NamedPipeServerStream("TestPipe", PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
                server.WaitForConnection();
                new Thread(() => Receive(server)) { IsBackground = true }.Start();
            }
        }

        static void Receive(NamedPipeServerStream server)
        {
            byte[] buffer = new byte[4096];
            int read = server.Read(buffer, 0, buffer.Length);
            server.Dispose();
            lock (received)
            {
                received.Add(Encoding.UTF8.GetString(buffer, 0, read));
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

        /// <summary>The messages of the event log's entries written since the given time.</summary>
        public static List<string> EventLogSince(DateTime start)
        {
            using (var log = new EventLog("Application"))
            {
                return log.Entries.Cast<EventLogEntry>().Where(entry => entry.TimeGenerated >= start).Select(entry => entry.Message).ToList();
            }
        }

        /// <summary>The calls that the shutdown stand-in has recorded.</summary>
        public static int ShutdownCalls()
        {
            return File.Exists("/tmp/shutdown.log") ? File.ReadAllLines("/tmp/shutdown.log").Length : 0;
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
                Ups = new Ups(Link, caption);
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
            Rig.ClearMessages();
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
            // Lets the app's side take what the service sent last.
            Thread.Sleep(300);
        }
    }

    /// <summary>
    /// The service made in this process, for its public members, in an AppDomain of its own:
    /// unloading the domain ends its timers and threads, as ending mono-service's process does.
    /// </summary>
    public class InProcessService : IDisposable
    {
        readonly AppDomain domain = AppDomain.CreateDomain("service", null, AppDomain.CurrentDomain.SetupInformation);
        public readonly PritadorUPSService Service;

        public InProcessService()
        {
            Rig.ClearMessages();
            Service = (PritadorUPSService)domain.CreateInstanceAndUnwrap(typeof(PritadorUPSService).Assembly.FullName, typeof(PritadorUPSService).FullName);
        }

        public void Dispose()
        {
            AppDomain.Unload(domain);
        }
    }
}
