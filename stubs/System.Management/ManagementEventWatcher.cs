// Stands in for System.Management.ManagementEventWatcher for WmiMonitorBrightnessEvent: polls the
// WmiMonitorBrightness class file of the WMI stand-in and raises EventArrived when a panel's brightness changes,
// whether this process or another wrote the file.
using System.Collections.Generic;
using System.Threading;

namespace System.Management
{
    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        public ManagementBaseObject NewEvent { get; }
    }

    public class ManagementEventWatcher : IDisposable
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(100);

        private readonly string scopePath;
        private readonly string query;
        private readonly object stateLock = new object();
        private Thread thread;
        private ManualResetEvent stopped;

        public ManagementEventWatcher(ManagementScope scope, EventQuery query)
        {
            scopePath = scope.Path;
            this.query = query.QueryString;
        }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            WmiRepository.ParseQuery(query, out var eventClass, out _);
            if (!string.Equals(eventClass, "WmiMonitorBrightnessEvent", StringComparison.OrdinalIgnoreCase))
            {
                // This stub serves WmiMonitorBrightnessEvent queries only; the real
                // ManagementEventWatcher accepts any WMI event query and does not throw
                // NotSupportedException.
                throw new NotSupportedException("The WMI stand-in raises WmiMonitorBrightnessEvent only, not " + eventClass);
            }

            lock (stateLock)
            {
                if (thread != null)
                {
                    return;
                }

                var known = new Dictionary<string, object>();
                Poll(known, raise: false);

                stopped = new ManualResetEvent(false);
                var stop = stopped;
                thread = new Thread(() =>
                {
                    while (!stop.WaitOne(PollInterval))
                    {
                        Poll(known, raise: true);
                    }
                })
                {
                    IsBackground = true,
                    Name = "WmiMonitorBrightnessEvent watcher"
                };
                thread.Start();
            }
        }

        public void Stop()
        {
            Thread running;
            lock (stateLock)
            {
                if (thread == null)
                {
                    return;
                }

                running = thread;
                stopped.Set();
                thread = null;
            }

            if (running != Thread.CurrentThread)
            {
                running.Join();
            }
        }

        public void Dispose() => Stop();

        /// <summary>
        /// Reads the panels' brightness and, when raise is set, reports each panel whose brightness differs from
        /// the last good read (or that was not there then). A missing or half-written file is skipped.
        /// </summary>
        private void Poll(Dictionary<string, object> known, bool raise)
        {
            List<Newtonsoft.Json.Linq.JObject> panels;
            try
            {
                var file = WmiRepository.ClassFile(scopePath, "WmiMonitorBrightness");
                if (!IO.File.Exists(file))
                {
                    return;
                }

                panels = WmiRepository.Load(file);
            }
            catch (Exception)
            {
                return;
            }

            foreach (var panel in panels)
            {
                var name = (string)panel["InstanceName"] ?? "";
                var brightness = WmiRepository.ToValue(panel["CurrentBrightness"]);
                if (known.TryGetValue(name, out var previous) && Equals(previous, brightness))
                {
                    continue;
                }

                known[name] = brightness;
                if (raise)
                {
                    Raise(new ManagementBaseObject(new[]
                    {
                        new PropertyData("Brightness", brightness),
                        new PropertyData("InstanceName", name)
                    }));
                }
            }
        }

        private void Raise(ManagementBaseObject newEvent)
        {
            try
            {
                EventArrived?.Invoke(this, new EventArrivedEventArgs(newEvent));
            }
            catch (Exception ex)
            {
                // A failing handler must not end the watch (nor the process, from this background thread).
                Console.Error.WriteLine("WmiMonitorBrightnessEvent handler failed: " + ex);
            }
        }
    }
}
