/*
 * Registers console-printing callbacks with the Utility listeners, waits for Enter, then stops
 * each listener.
 */
using System;
using jalbetia;

namespace example
{
    class Program
    {
        // example.exe banned-list [excluded-ip]: prints what jalbetia's listeners report until Enter.
        static void Main(string[] args)
        {
            // args[0] is required, and running with no arguments throws IndexOutOfRangeException
            // here.
            Utility.setBannedProcesses(args[0]);
            // The second argument is optional, and without it an empty string is passed.
            Utility.startIPAddrChangeListener(ip => Console.WriteLine("IP address: " + ip), args.Length > 1 ? args[1] : "");
            Utility.startGWListener(() => Console.WriteLine("gateway changed"));
            Utility.startWifiListener(list => Console.WriteLine("Wi-Fi adapters: " + list));
            Utility.startProcessListener(p => Console.WriteLine("banned process: " + p.Name + " " + p.PID));
            Console.ReadLine();
            // The listeners are stopped in the reverse of the order they were started.
            Utility.stopProcessListener();
            Utility.stopWifiListener();
            Utility.stopGWListener();
            Utility.stopIPAddrChangeListener();
        }
    }
}
