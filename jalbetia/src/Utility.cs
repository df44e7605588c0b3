/*
 * Watches the machine for three kinds of change and reports each one through a callback that the
 * caller registers: banned processes starting, wireless adapters being up, and the machine's IPv4
 * address. The network listeners all hook NetworkChange.NetworkAddressChanged and rescan every
 * interface on each change. The process listener combines a WMI start-trace watcher with one
 * initial scan of the running processes, and both paths use the same banned-name test. Callbacks
 * and settings live in static fields, so a start call stores the callback that its handler later
 * reads, and the matching stop call clears it. A handler whose callback is null does nothing.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace jalbetia
{
    /// <summary>
    /// Static helpers only, so each listener exists at most once per process, and a second start
    /// call overwrites the first callback.
    /// </summary>
    public class Utility
    {
        /// <summary>
        /// Snapshot of a matched process, taken when the match is reported and not refreshed
        /// afterwards.
        /// </summary>
        public struct ProcessProfile
        {
            public String Name;
            public String Title;
            public IntPtr Handle;
            public int PID;
        }

        /// <summary>
        /// Holds the single WMI watcher for process starts; startProcessListener replaces it and
        /// stopProcessListener disposes it.
        /// </summary>
        private static ManagementEventWatcher processWatcher;

        ///Callback function
        private static processEvent processInstance;
        /// <summary>
        /// A null callback field means that listener is stopped; the isWifiMonAlive and
        /// isProcessMonAlive methods report this field.
        /// </summary>
        private static wifiEvent wifiInstance;
        private static networkGwEvent gwInstance;
        private static networkIPEvent ipInstance;

        /// <summary>
        /// IPv4 address text that doIPAddrChange skips when it picks the address to report.
        /// </summary>
        private static String IPExcluded;
        /// <summary>
        /// The Cdecl attribute sets the calling convention used if one of these delegates is
        /// marshaled to native code as a function pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void processEvent(ProcessProfile process);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void wifiEvent(String networkList);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void networkGwEvent();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void networkIPEvent(String IP);

        /// <summary>
        /// One lowercase string that is searched with Contains, so it can hold several names in any
        /// layout.
        /// </summary>
        private static String bannedProcess;

        /// <summary>
        /// Reads the window class name of a window handle into the supplied buffer.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        /// <summary>
        /// Each start adds another subscription, so two starts without a stop deliver every change
        /// twice.
        /// </summary>
        public static void startGWListener(networkGwEvent instance)
        {
            gwInstance = instance;
            NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(NetworkChange_GWAddressChange);
        }

        public static void stopGWListener()
        {
            // Removal works with a new delegate instance because delegates compare equal when
            // their target and method match.
            NetworkChange.NetworkAddressChanged -= new NetworkAddressChangedEventHandler(NetworkChange_GWAddressChange);
            gwInstance = null;
        }

        private static void NetworkChange_GWAddressChange(Object sender, EventArgs e)
        {
            if (gwInstance != null)
            {
                gwInstance();
            }
        }

        /// <summary>
        /// Runs one scan at once, so the caller gets the current address without waiting for a
        /// network change.
        /// </summary>
        public static void startIPAddrChangeListener(networkIPEvent instance, String excludedIP)
        {
            IPExcluded = excludedIP;
            ipInstance = instance;
            NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(NetworkChange_IPAddrChanged);
            doIPAddrChange();
        }

        public static void stopIPAddrChangeListener()
        {
            NetworkChange.NetworkAddressChanged -= new NetworkAddressChangedEventHandler(NetworkChange_IPAddrChanged);
            ipInstance = null;
        }

        private static void NetworkChange_IPAddrChanged(Object sender, EventArgs e)
        {
            doIPAddrChange();
        }

        /// <summary>
        /// Reports the last IPv4 address that is not excluded, taken from interfaces that have a
        /// gateway. For example, with two such addresses and the first one excluded, the second is
        /// reported. If none qualifies, an empty string is still passed to the callback.
        /// </summary>
        private static void doIPAddrChange()
        {

            if (ipInstance != null)
            {
                NetworkInterface[] interfaceArray = NetworkInterface.GetAllNetworkInterfaces();
                String val = "";

                foreach (NetworkInterface ni in interfaceArray)
                {
                    // Interfaces without a gateway, such as loopback, are skipped entirely.
                    if (ni.GetIPProperties().GatewayAddresses.Count > 0)
                    {
                        foreach (UnicastIPAddressInformation targetAddress in ni.GetIPProperties().UnicastAddresses)
                        {
                            if (targetAddress.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                                && !targetAddress.Address.ToString().Equals(IPExcluded))
                            {
                                val = targetAddress.Address.ToString();
                            }
                        }

                    }
                }
                ipInstance(val);
            }
        }

        public static void startWifiListener(wifiEvent newInstance)
        {
            wifiInstance = newInstance;
            NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(NetworkChange_WifiChanged);
            doWifiProfile();
        }

        public static void stopWifiListener()
        {
            NetworkChange.NetworkAddressChanged -= new NetworkAddressChangedEventHandler(NetworkChange_WifiChanged);
            wifiInstance = null;
        }

        private static void NetworkChange_WifiChanged(Object sender, EventArgs e)
        {
            doWifiProfile();
        }

        /// <summary>
        /// Builds one "description,type;" entry per wireless interface that is up, for example
        /// "Adapter A,Wireless80211;Adapter B,Wireless80211;". The callback is not invoked when
        /// there is no such interface.
        /// </summary>
        private static void doWifiProfile()
        {

            if (wifiInstance != null)
            {
                NetworkInterface[] interfaceArray = NetworkInterface.GetAllNetworkInterfaces();
                StringBuilder val = new StringBuilder();
                foreach (NetworkInterface ni in interfaceArray)
                {
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211
                        && ni.OperationalStatus == OperationalStatus.Up)
                    {
                        val.Append(ni.Description).Append(",").Append(ni.NetworkInterfaceType.ToString()).Append(";");
                    }
                }
                if (val.Length > 0) wifiInstance(val.ToString());
            }
        }

        /// <summary>
        /// Lets a caller rescan on demand without waiting for an address change; the callback runs
        /// only if the wifi listener is started.
        /// </summary>
        public static void checkWifiInterface()
        {
            doWifiProfile();
        }

        /// <summary>
        /// Names must be given in lowercase, because the process and class names are lowered before
        /// they are searched for in this string.
        /// </summary>
        public static void setBannedProcesses(String banned)
        {
            bannedProcess = banned;
        }

        /// <summary>
        /// The new callback is stored before the watcher starts, so events that arrive during Start
        /// are not dropped by the null check.
        /// </summary>
        public static void startProcessListener(processEvent newInstance)
        {
            try
            {
                // The previous watcher is stopped and disposed before it is replaced, so two WMI
                // watchers do not both raise events.
                if ((processInstance != null) && (processWatcher != null))
                {
                    processWatcher.Stop();
                    processWatcher.Dispose();

                }
            }
            catch (Exception e)
            {
                showException(e);
            }

            try
            {
                processInstance = newInstance;
                // Win32_ProcessStartTrace raises one event per new process, and its ProcessID
                // property identifies the process.
                processWatcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_ProcessStartTrace"));
                processWatcher.EventArrived += new EventArrivedEventHandler(startWatcher_EventArrived);
                processWatcher.Start();
                // The watcher only sees processes that start from now on, so processes already
                // running are checked once here.
                getProcess();
            }
            catch (Exception e)
            {
                showException(e);
            }
        }

        /// <summary>
        /// The buffer holds at most 255 characters. A handle with no window, such as the zero
        /// main-window handle of a process without a window, leaves the buffer empty.
        /// </summary>
        private static String generateClassName(IntPtr hWnd)
        {
            StringBuilder ClassName = new StringBuilder(255);
            GetClassName(hWnd, ClassName, ClassName.Capacity);
            return ClassName.ToString();
        }

        /// <summary>
        /// Stops at the first match, so at most one already-running process is reported per start.
        /// </summary>
        private static void getProcess()
        {

            foreach (Process p in Process.GetProcesses())
            {
                if (processInstance == null)
                {
                    break;
                }
                String ProcessData;
                try
                {
                    ProcessData = p.ProcessName;
                }
                catch (InvalidOperationException)
                {
                    // The process has exited since the list was read.
                    continue;
                }
                String ClassData = generateClassName(p.MainWindowHandle);
                // A match is a substring match against the whole banned string. With the banned
                // string "notepad;calc", a process named "Note" becomes "note" and matches,
                // because "notepad" contains it.
                if ((!ProcessData.Equals("") && bannedProcess.Contains(ProcessData.ToLowerInvariant()))
                    ||
                       (!ClassData.Equals("") && bannedProcess.Contains(ClassData.ToLowerInvariant())))
                {
                    processInstance(generateProfile(p));
                    break;
                }
            }

        }

        public static void stopProcessListener()
        {
            try
            {
                processWatcher.Stop();
                processWatcher.Dispose();
                processInstance = null;
            }
            catch (Exception e)
            {
                showException(e);
            }
        }

        /// <summary>
        /// ProcessName and MainWindowTitle are read at this moment and can differ from later
        /// values.
        /// </summary>
        private static ProcessProfile generateProfile(Process p)
        {
            return new ProcessProfile
            {
                Name = p.ProcessName,
                PID = p.Id,
                Title = p.MainWindowTitle,
                Handle = p.MainWindowHandle
            };
        }

        /// <summary>
        /// Raised on a WMI thread, so the callback may run outside the UI thread.
        /// </summary>
        private static void startWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            if (processInstance != null)
            {
                try
                {
                    // The WMI ProcessID arrives as UInt32. A process that has already exited is not
                    // reported: GetProcessById throws ArgumentException for it, and reading its name
                    // InvalidOperationException.
                    Process p = Process.GetProcessById(Convert.ToInt32((UInt32)e.NewEvent.Properties["ProcessID"].Value));
                    String ProcessData = p.ProcessName;
                    String ClassData = generateClassName(p.MainWindowHandle);

                    if ((!ProcessData.Equals("") && bannedProcess.Contains(ProcessData.ToLowerInvariant()))
                        ||
                           (!ClassData.Equals("") && bannedProcess.Contains(ClassData.ToLowerInvariant())))
                    {
                        processInstance(generateProfile(p));

                    }
                }
                catch (ArgumentException)
                {
                }
                catch (InvalidOperationException)
                {
                }

            }

        }

        /// <summary>
        /// Shows only the stack trace, not the exception message.
        /// </summary>
        public static void showException(Exception e)
        {
            MessageBox.Show(e.StackTrace, "ValroRel", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Reads only the callback field, not the state of the WMI watcher.
        /// </summary>
        public static bool isProcessMonAlive()
        {
            return (processInstance != null);

        }

        //Verified if already started
        public static bool isWifiMonAlive()
        {
            return (wifiInstance != null);
        }
    }
}
