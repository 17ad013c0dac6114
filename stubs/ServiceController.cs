// Stand-in for the Windows service control manager's ServiceController, which Mono does not
// have. mono-service is this machine's service host: started with -l:/tmp/NAME.lock it keeps its
// pid in that file and runs OnStop on SIGTERM. So a service is Running while
// /tmp/<ServiceName>.lock names a live process, and Stop sends that process SIGTERM.
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    class ServiceController
    {
        public ServiceController()
        {
        }

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; set; }

        public ServiceControllerStatus Status
        {
            get { return ProcessId() > 0 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped; }
        }

        public void Stop()
        {
            int pid = ProcessId();
            if (pid > 0)
            {
                Process.Start(new ProcessStartInfo("kill", "-TERM " + pid) { UseShellExecute = false }).WaitForExit();
            }
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            while (Status != desiredStatus)
            {
                Thread.Sleep(100);
            }
        }

        public void Refresh()
        {
        }

        // The pid in the service's lock file, or 0 when there is none or it has ended (a zombie
        // that is not yet reaped has ended too).
        int ProcessId()
        {
            try
            {
                int pid = int.Parse(File.ReadAllText("/tmp/" + ServiceName + ".lock").Trim());
                string stat = File.ReadAllText("/proc/" + pid + "/stat");
                return stat[stat.LastIndexOf(')') + 2] == 'Z' ? 0 : pid;
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }
}
