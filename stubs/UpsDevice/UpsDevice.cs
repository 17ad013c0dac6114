// Stand-in for the UPS hardware on its USB serial adapter; no firmware is rebuilt. It answers,
// from its own state, each command that the service and the engineering menu send.
// Start: mono UpsDevice.exe COM3 "Silicon Labs CP210x USB to UART Bridge (COM3)"
// A caption beginning "Silicon" or "7000Dy" makes a newer UPS, any other an older one, which
// answers nothing and sends its mains state by itself a few times a second.
// On its console: "5" mains present, "6" mains lost, "q" quits (as does Ctrl+C).
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace UpsDevice
{
    /// <summary>
    /// The device's end of a pty pair made with socat. The programs' end is linked as the port
    /// name in the working folder, where Mono opens it, and registered for the WMI stand-in.
    /// </summary>
    public class SerialLink : IDisposable
    {
        public const string PortFolder = "/tmp/Win32_SerialPort";
        public event Action<string> Received;
        Process socat;
        string registration;
        bool open = true;

        public SerialLink(string portName, string caption)
        {
            File.Delete(portName);
            socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + portName + " STDIO")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            while (!File.Exists(portName))
            {
                Thread.Sleep(20);
            }
            Directory.CreateDirectory(PortFolder);
            registration = Path.Combine(PortFolder, portName);
            File.WriteAllText(registration, caption);
            new Thread(ReadLoop) { IsBackground = true }.Start();
        }

        void ReadLoop()
        {
            byte[] buffer = new byte[4096];
            int read;
            while ((read = socat.StandardOutput.BaseStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                Received?.Invoke(Encoding.ASCII.GetString(buffer, 0, read));
            }
        }

        public void Write(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            lock (socat)
            {
                if (open)
                {
                    socat.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
                    socat.StandardInput.BaseStream.Flush();
                }
            }
        }

        public void Dispose()
        {
            File.Delete(registration);
            // socat ends on the end of its input and removes the link.
            lock (socat)
            {
                open = false;
                socat.StandardInput.Close();
            }
            socat.WaitForExit();
        }
    }

    /// <summary>
    /// The UPS itself: its mains state, charger, output and test results.
    /// </summary>
    public class Ups
    {
        public string Mains = "5";
        public const string Version = "V2.1";
        SerialLink link;
        bool newUps;
        StringBuilder pending = new StringBuilder();
        bool charging = true;
        bool output = true;
        string selfTestResult;
        DateTime selfTestStarted = DateTime.MinValue;

        // A caption beginning "Silicon" or "7000Dy" is a newer UPS, any other an older one.
        public Ups(SerialLink link, string caption)
        {
            this.link = link;
            newUps = caption.StartsWith("Silicon") || caption.StartsWith("7000Dy");
            link.Received += Receive;
            if (!newUps)
            {
                new Thread(SendMains) { IsBackground = true }.Start();
            }
        }

        public bool Newer
        {
            get { return newUps; }
        }

        // The older UPS sends its mains state, ended by a NUL, every 300 ms.
        void SendMains()
        {
            while (true)
            {
                link.Write(Mains + "\0");
                Thread.Sleep(300);
            }
        }

        // Splits what arrived into commands: the single bytes 0x20 and 0x76, "pritador1p" with
        // two digits and no line end, and lines ended by CR LF.
        void Receive(string text)
        {
            lock (pending)
            {
                pending.Append(text);
                while (pending.Length > 0)
                {
                    string buffered = pending.ToString();
                    int length;
                    int lineEnd = buffered.IndexOf("\r\n");
                    if (buffered[0] == ' ' || buffered[0] == 'v')
                        length = 1;
                    else if (Regex.IsMatch(buffered, @"^pritador1p\d\d"))
                        length = 12;
                    else if (lineEnd >= 0)
                        length = lineEnd + 2;
                    else
                        break;
                    pending.Remove(0, length);
                    Handle(buffered.Substring(0, length));
                }
            }
        }

        void Handle(string command)
        {
            Console.WriteLine("got " + (command == " " ? "0x20" : command == "v" ? "0x76" : command.Replace("\r", "\\r").Replace("\n", "\\n")));
            if (command.StartsWith("pritador1p") && command.Length == 12)
            {
                Console.WriteLine("output cut-off in " + command.Substring(10) + " s");
                return;
            }
            if (!newUps)
                return;
            switch (command)
            {
                case "pritador1v\r\n":
                    link.Write(Mains + Version + "\r\n");
                    break;
                case "pritador1c\r\n":
                    link.Write(Mains + Readings() + "\r\n");
                    break;
                case " ":
                    link.Write(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "\r\n");
                    break;
                case "v":
                    link.Write(Version + "\r\n");
                    break;
                case "pritador1\r\n":
                    link.Write("Invalid Cmd\r\nMenu:\r\n1s self test\r\n1b balancing test\r\n1i caps data\r\n11 charging on/off\r\n");
                    break;
                case "pritador1s\r\n":
                    link.Write(SelfTest() + "\r\n");
                    break;
                case "pritador1b\r\n":
                    new Thread(Balance) { IsBackground = true }.Start();
                    break;
                case "pritador1i\r\n":
                    link.Write(CapsData());
                    break;
                case "pritador11\r\n":
                    charging = !charging;
                    link.Write("Charging " + (charging ? "ON" : "OFF") + "\r\n");
                    break;
                case "pritador1p1\r\n":
                    output = !output;
                    link.Write("Output " + (output ? "ON" : "OFF") + "\r\n");
                    break;
                case "pritador1e\r\n":
                    selfTestResult = null;
                    selfTestStarted = DateTime.MinValue;
                    link.Write("Self-test result erased\r\n");
                    break;
            }
        }

        string StackVoltage()
        {
            return Mains == "5" && charging ? "13.50" : "12.10";
        }

        string Readings()
        {
            return " Stack " + StackVoltage() + "V Charging " + (charging ? "ON" : "OFF") + " Output " + (output ? "ON" : "OFF");
        }

        string CapsData()
        {
            StringBuilder data = new StringBuilder();
            for (int cap = 1; cap <= 6; cap++)
            {
                data.Append("Cap" + cap + " " + (decimal.Parse(StackVoltage()) / 6).ToString("0.00") + "V\r\n");
            }
            return data.ToString();
        }

        // A self-test needs mains and takes 3 s; its result stays until it is erased.
        string SelfTest()
        {
            if (selfTestResult != null)
                return selfTestResult;
            if (Mains != "5")
                return "N/A";
            if (selfTestStarted == DateTime.MinValue)
            {
                selfTestStarted = DateTime.Now;
                return "Self test started";
            }
            if (DateTime.Now - selfTestStarted < TimeSpan.FromSeconds(3))
                return "Self test running";
            selfTestResult = "PASSED Stack " + StackVoltage() + "V";
            return selfTestResult;
        }

        // A balancing test sends a dot a second, then its result: it fails without mains.
        void Balance()
        {
            link.Write("Balancing test started\r\n");
            for (int dot = 0; dot < 4; dot++)
            {
                Thread.Sleep(1000);
                link.Write(".");
            }
            Thread.Sleep(1000);
            link.Write("\r\n" + (Mains == "5" ? "PASSED" : "FAILED") + " balancing\r\n");
        }
    }

    class Program
    {
        static void Main(string[] args)
        {
            SerialLink link = new SerialLink(args[0], args[1]);
            Ups ups = new Ups(link, args[1]);
            Console.CancelKeyPress += (sender, e) => link.Dispose();
            Console.WriteLine((ups.Newer ? "Newer" : "Older") + " UPS on " + args[0] + ", mains present. Type 5 (mains present), 6 (mains lost) or q (quit).");
            string line;
            while ((line = Console.ReadLine()) != "q")
            {
                if (line == null)
                {
                    Thread.Sleep(Timeout.Infinite);
                }
                if (line == "5" || line == "6")
                {
                    ups.Mains = line;
                    Console.WriteLine(line == "5" ? "mains present" : "mains lost");
                }
            }
            link.Dispose();
        }
    }
}
