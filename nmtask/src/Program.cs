/*
 * Waits, when given "-r", until no process named NetMod is running, then starts NetMod.exe from
 * this program's own directory.
 */
using System;
using System.Diagnostics;

namespace nmtask
{
    class Program
    {
        public static bool mainProcessExists()
        {
            return Process.GetProcessesByName("NetMod").Length > 0;
        }

        public static void startMainProcess()
        {
            Process.Start(AppDomain.CurrentDomain.BaseDirectory + "NetMod.exe");
        }

        static void Main(string[] args)
        {
            foreach (string s in args)
            {
                // Each "-r" repeats the wait and start, so a second "-r" first waits for the
                // instance just started to exit.
                if (s.Equals("-r"))
                {
                    // Checks once a second and blocks for as long as any NetMod process stays
                    // alive.
                    while (mainProcessExists())
                    {
                        System.Threading.Thread.Sleep(1000);
                    }

                    startMainProcess();
                }
            }
        }
    }
}
