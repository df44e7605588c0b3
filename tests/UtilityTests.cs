/*
 * Runs the static Utility monitors against real processes and network state on a Linux host: the
 * banned-process listener, the IPv4 address and gateway listeners, the Wi-Fi listener and the
 * exception dialog. Dialog checks use a background thread that polls Application.OpenForms,
 * records the first form's caption and closes it through BeginInvoke, so the close runs on the
 * form's own thread.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using jalbetia;
using Xunit;

namespace tests
{
    // Utility's state is static: all of its tests stay in this one class, so they never run in parallel.
    public class UtilityTests
    {
        /// <summary>
        /// Checks the condition before each 100 ms sleep, returning true as soon as it holds and
        /// false once more than the given milliseconds pass with it still false.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int milliseconds)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        private static void Ip(string args)
        {
            // Adds or deletes, by the verb passed, a /32 address on the loopback device and waits
            // for the ip command to finish.
            Process.Start("ip", "addr " + args + " 198.18.0.1/32 dev lo").WaitForExit();
        }

        [Fact]
        public void ReportsBannedProcessesRunningAndStartedUntilStopped()
        {
            var reported = new ConcurrentQueue<Utility.ProcessProfile>();
            Process running = Process.Start("sleep", "60"), started = null, afterStop = null;
            try
            {
                Utility.setBannedProcesses("sleep");
                Utility.startProcessListener(reported.Enqueue);
                // Asserted with no wait, so the already running sleep must be reported by the time
                // startProcessListener returns.
                Assert.Contains(reported, p => p.Name == "sleep");
                Assert.True(Utility.isProcessMonAlive());

                started = Process.Start("sleep", "60");
                Assert.True(WaitFor(() => reported.Any(p => p.PID == started.Id), 5000));

                Utility.stopProcessListener();
                Assert.False(Utility.isProcessMonAlive());
                afterStop = Process.Start("sleep", "60");
                // False is expected: 1.5 s with no report for a process started after stopping
                // shows the listener stays off.
                Assert.False(WaitFor(() => reported.Any(p => p.PID == afterStop.Id), 1500));
            }
            finally
            {
                foreach (Process p in new[] { running, started, afterStop })
                    if (p != null) p.Kill();
            }
        }

        [Fact]
        public void ProcessesThatExitDuringTheScanShowNoDialog()
        {
            string caption = null;
            bool ended = false;
            new Thread(() =>
            {
                // Returns after 30 s, or once the test sets ended, so this thread cannot record or
                // close a dialog opened by a later test.
                if (!WaitFor(() => ended || Application.OpenForms.Count > 0, 30000) || ended) return;
                Form dialog = Application.OpenForms[0];
                caption = dialog.Text;
                dialog.BeginInvoke(new Action(dialog.Close));
            }) { IsBackground = true }.Start();
            // Short processes start and exit all through the scans: one that has exited since the
            // list was read is skipped, and no error dialog opens.
            Process churn = Process.Start("sh", "-c \"for i in $(seq 20000); do /bin/true; done\"");
            try
            {
                Utility.setBannedProcesses("banned");
                // Up to five scans, ending early once a caption is seen, give the churn more
                // chances to end a process mid-scan.
                for (int i = 0; i < 5 && caption == null; i++)
                    Utility.startProcessListener(p => { });
                Utility.stopProcessListener();
            }
            finally
            {
                ended = true;
                if (!churn.HasExited) churn.Kill();
            }
            Assert.Null(caption);
        }

        [Fact]
        public void ReportsCurrentIPv4AddressButNotTheExcludedOne()
        {
            string first = null, second = null;
            // An empty exclusion must give a valid IPv4 address; passing that address back as the
            // exclusion must give a different, non-null value.
            Utility.startIPAddrChangeListener(ip => first = ip, "");
            Utility.stopIPAddrChangeListener();
            Assert.False(string.IsNullOrEmpty(first));
            Assert.True(System.Net.IPAddress.Parse(first).AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);

            Utility.startIPAddrChangeListener(ip => second = ip, first);
            Utility.stopIPAddrChangeListener();
            Assert.NotNull(second);
            Assert.NotEqual(first, second);
        }

        [Fact]
        public void AddressChangesCallBothListenersUntilStopped()
        {
            int ipCalls = 0, gwCalls = 0;
            Utility.startIPAddrChangeListener(ip => Interlocked.Increment(ref ipCalls), "");
            Utility.startGWListener(() => Interlocked.Increment(ref gwCalls));
            try
            {
                Ip("add");
                // More than one IP call is needed because starting the listener already reports
                // the current address once, as the test above relies on.
                Assert.True(WaitFor(() => ipCalls > 1 && gwCalls > 0, 5000));
            }
            finally
            {
                Utility.stopIPAddrChangeListener();
                Utility.stopGWListener();
                Ip("del");
            }
            int ipBefore = ipCalls, gwBefore = gwCalls;
            Ip("add");
            Ip("del");
            // After stopping, another add and delete plus 1.5 s of settling must leave both
            // counters unchanged.
            Thread.Sleep(1500);
            Assert.Equal(ipBefore, ipCalls);
            Assert.Equal(gwBefore, gwCalls);
        }

        [Fact]
        public void WifiListenerReportsNoAdapterWhereNoneIsWireless()
        {
            bool called = false;
            Utility.startWifiListener(list => called = true);
            Assert.True(Utility.isWifiMonAlive());
            Utility.checkWifiInterface();
            Utility.stopWifiListener();
            Assert.False(called);
            Assert.False(Utility.isWifiMonAlive());
        }

        [Fact]
        public void ShowExceptionOpensDialogThatReturnsOnceClosed()
        {
            string caption = null;
            new Thread(() =>
            {
                WaitFor(() => Application.OpenForms.Count > 0, 10000);
                Form dialog = Application.OpenForms[0];
                caption = dialog.Text;
                dialog.BeginInvoke(new Action(dialog.Close));
            }) { IsBackground = true }.Start();
            Utility.showException(new Exception("shown"));
            Assert.Equal("ValroRel", caption);
        }
    }
}
