/*
 * Hands PritadorUPSService to the service host, which runs it until it is stopped.
 */
using System.ServiceProcess;

namespace ServiceThreads
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new PritadorUPSService());
        }
    }
}
