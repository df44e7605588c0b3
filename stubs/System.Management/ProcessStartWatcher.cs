// Stand-in for System.Management's WMI process start events, which Mono does not implement.
// It knows one query, Win32_ProcessStartTrace: after Start, a background thread reads the
// process list a few times a second and raises EventArrived once for each new process.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace System.Management
{
    public class WqlEventQuery
    {
        public WqlEventQuery(string query)
        {
        }
    }

    public class PropertyData
    {
        public object Value;
    }

    public class ManagementBaseObject
    {
        public readonly Dictionary<string, PropertyData> Properties = new Dictionary<string, PropertyData>();
    }

    public class EventArrivedEventArgs : EventArgs
    {
        public ManagementBaseObject NewEvent { get; } = new ManagementBaseObject();
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher : IDisposable
    {
        private Thread poller;
        private volatile bool running;

        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(WqlEventQuery query)
        {
        }

        public void Start()
        {
            HashSet<int> known = ProcessIds();
            running = true;
            poller = new Thread(() =>
            {
                while (running)
                {
                    Thread.Sleep(200);
                    HashSet<int> now = ProcessIds();
                    foreach (int id in now)
                    {
                        if (running && !known.Contains(id))
                            Raise(id);
                    }
                    known = now;
                }
            }) { IsBackground = true };
            poller.Start();
        }

        private void Raise(int id)
        {
            var e = new EventArrivedEventArgs();
            e.NewEvent.Properties["ProcessID"] = new PropertyData { Value = (uint)id };
            try
            {
                EventArrived?.Invoke(this, e);
            }
            catch (Exception)
            {
                // As with WMI's callbacks, a handler's exception does not end the watcher.
            }
        }

        private static HashSet<int> ProcessIds()
        {
            return new HashSet<int>(Process.GetProcesses().Select(p => p.Id));
        }

        public void Stop()
        {
            running = false;
            if (poller != null && poller != Thread.CurrentThread)
                poller.Join();
            poller = null;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
