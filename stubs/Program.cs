// Starts the stand-ins that a run needs: one NAS device per device file named, and with "--proxy ADDRESS:PORT" the
// connectivity check; they serve until the process is ended.
using System;
using System.Net;
using System.Threading;

namespace QuickViewStubs
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--proxy")
                {
                    string[] endPoint = args[++i].Split(':');
                    new ConnectivityCheck(new IPEndPoint(IPAddress.Parse(endPoint[0]), int.Parse(endPoint[1])));
                    Console.WriteLine("[stubs] connectivity check at " + args[i]);
                    continue;
                }
                NasDevice device = NasDevice.Load(args[i]);
                device.Start();
                Console.WriteLine("[stubs] NAS {0} at {1}", device.State.Name, device.State.Address);
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
