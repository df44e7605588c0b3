/*
 * Starts nmtask.exe from the test output folder and judges it only by the process list. With -r it
 * must stay running while NetMod runs, then exit within five seconds of NetMod being killed,
 * leaving a NetMod with a new process ID; with no arguments it must exit and start none.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace tests
{
    public class NmtaskTests
    {
        private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        private static Process StartNmtask(string args)
        {
            return Process.Start(Path.Combine(Folder, "nmtask.exe"), args);
        }

        private static void EndNetMod()
        {
            foreach (Process p in Process.GetProcessesByName("NetMod"))
            {
                p.Kill();
                p.WaitForExit();
            }
        }

        [Fact]
        public void RestartsNetModOnceItEnds()
        {
            EndNetMod();
            Process netMod = Process.Start(Path.Combine(Folder, "NetMod.exe"));
            Process nmtask = StartNmtask("-r");
            try
            {
                // Three seconds without exiting shows nmtask waits on NetMod instead of returning
                // at once.
                Assert.False(nmtask.WaitForExit(3000));
                netMod.Kill();
                Assert.True(nmtask.WaitForExit(5000));
                Assert.Contains(Process.GetProcessesByName("NetMod"), p => p.Id != netMod.Id);
            }
            finally
            {
                if (!nmtask.HasExited) nmtask.Kill();
                EndNetMod();
            }
        }

        [Fact]
        public void WithoutRestartFlagStartsNothing()
        {
            EndNetMod();
            Assert.True(StartNmtask("").WaitForExit(5000));
            Assert.Empty(Process.GetProcessesByName("NetMod"));
        }
    }
}
