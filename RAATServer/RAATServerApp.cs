/*
 * Hosts a native manager library inside a macOS app process and keeps the process alive only while
 * local clients hold a loopback TCP connection open. The P/Invoke classes `RC` and `RAAT` bind the
 * library's status, logging and manager calls. `Go` spins the main run loop and starts background
 * threads: `ev_go` creates and runs the manager, `ev_autoexit` ends an idle process, and a
 * listener counts connections in `_conns` under `_lock`. The native handle in `_manager` is shared
 * with the network and wake handlers, which check it for zero before each call. The process ends
 * through `Exit` on every path shown.
 */
using System;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using AppKit;

using Mono.Unix;
using Mono.Unix.Native;

namespace Eldelin {
    /// <summary>
    /// The implicit values 0 through 6 are what crosses the native boundary as an int, so
    /// reordering or inserting members changes which status a returned code maps to.
    /// </summary>
    public enum RC__Status {
        RC__STATUS_SUCCESS,
        RC__STATUS_UNEXPECTED_ERROR,
        RC__STATUS_OUT_OF_MEMORY,
        RC__STATUS_NOT_IMPLEMENTED,
        RC__STATUS_NOT_SUPPORTED,
        RC__STATUS_INVALID_ARGUMENT,
        RC__STATUS_CANCELED,
    }

    internal static class RC {
        /// <summary>
        /// These values are matched against `RC__LogEntry.level` in `LogEntryCallback`; a level
        /// outside 0 to 5 is silently dropped there.
        /// </summary>
        public const int RC__LOG_LEVEL_CRITICAL = 0;
        public const int RC__LOG_LEVEL_ERROR = 1;
        public const int RC__LOG_LEVEL_WARNING = 2;
        public const int RC__LOG_LEVEL_INFO = 3;
        public const int RC__LOG_LEVEL_TRACE = 4;
        public const int RC__LOG_LEVEL_DEBUG = 5;

        /// <summary>
        /// Sequential layout lets `Marshal.PtrToStructure` read the native entry field by field, so
        /// the order and types of these fields must stay as declared.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RC__LogEntry {
            public int seq;
            public int level;
            public long time;
            /// <summary>
            /// Points at a NUL-terminated UTF-8 string; `message` decodes it again on every access
            /// rather than caching it.
            /// </summary>
            public IntPtr message_ptr;
            public string message { get {
                return GetUTF8CString(message_ptr);
                } }
        }

        /// <summary>
        /// Cdecl matches the native declaration; the delegate instance passed to the library is
        /// kept in the static `callback` field so it stays reachable while native code may call it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void RC__LogEntryCallback(IntPtr entry, IntPtr userdata);

        [DllImport(
                        "raatmanager",
                        EntryPoint = "RC__status_to_string",
                        CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr RC__status_to_string_(RC__Status status);

        [DllImport(
                        "raatmanager",
                        EntryPoint = "RC__suppress_crash_dialogs",
                        CallingConvention = CallingConvention.Cdecl)]
        public extern static void RC__suppress_crash_dialogs();

        /// <summary>
        /// Scans forward to the NUL terminator, copies that many bytes and decodes them as UTF-8;
        /// for example, the three bytes 'h', 'i', 0 give a length of 2 and the string "hi". A zero
        /// pointer returns null, and an immediate terminator returns an empty string.
        /// </summary>
        internal static unsafe string GetUTF8CString(IntPtr ptr) {
            if(ptr == IntPtr.Zero) return null;

            byte* pByte = (byte*)ptr.ToPointer();
            byte* q = pByte;

            while (*q != 0) q++;

            int len = (int)(q - pByte);
            byte[] bytes = new byte[len];
            Marshal.Copy(ptr, bytes, 0, len);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Turns a status code into text; in the code shown it only feeds the critical log lines
        /// written just before `Exit(1)`.
        /// </summary>
        public static string RC__status_to_string(RC__Status status) {
            return GetUTF8CString(RC__status_to_string_(status));
        }
    }

    internal static class RAAT {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void RAAT__DiscoveryDataCallback(string key, string value);

        /// <summary>
        /// `alloc` is passed as `IntPtr.Zero` by the only caller, strings are marshalled as ANSI C
        /// strings, `is_dev` as one byte, and the new handle comes back through `self`.
        /// </summary>
        [DllImport(
                        "raatmanager",
                        EntryPoint = "RAAT__manager_new",
                        CallingConvention = CallingConvention.Cdecl)]
        public extern static RC__Status RAAT__manager_new(IntPtr alloc,
                                                          [MarshalAs(UnmanagedType.LPStr)] string appdata_dir,
                                                          [MarshalAs(UnmanagedType.LPStr)] string unique_id,
                                                          [MarshalAs(UnmanagedType.LPStr)] string machine_id,
                                                          [MarshalAs(UnmanagedType.LPStr)] string machine_name,
                                                          [MarshalAs(UnmanagedType.LPStr)] string os_version,
                                                          [MarshalAs(UnmanagedType.LPStr)] string vendor,
                                                          [MarshalAs(UnmanagedType.LPStr)] string model,
                                                          [MarshalAs(UnmanagedType.LPStr)] string service_id,
                                                          [MarshalAs(UnmanagedType.U1)] bool is_dev,
                                                          RC.RC__LogEntryCallback cb_log, IntPtr cb_log_userdata, out IntPtr self);

        /// <summary>
        /// `ev_go` treats the return of this call as the end of the server and exits right after
        /// it.
        /// </summary>
        [DllImport(
                        "raatmanager",
                        EntryPoint = "RAAT__manager_run",
                        CallingConvention = CallingConvention.Cdecl)]
        public extern static RC__Status RAAT__manager_run(IntPtr self);

        [DllImport(
                        "raatmanager",
                        EntryPoint = "RAAT__manager_stop",
                        CallingConvention = CallingConvention.Cdecl)]
        public extern static RC__Status RAAT__manager_stop(IntPtr self);

        /// <summary>
        /// `network_change` is true from the reachability and wake handlers and false from the
        /// delayed refresh scheduled in `ev_go`.
        /// </summary>
        [DllImport(
                        "raatmanager",
                        EntryPoint = "RAAT__manager_refresh_discovery",
                        CallingConvention = CallingConvention.Cdecl)]
        public extern static void RAAT__manager_refresh_discovery(IntPtr self, [MarshalAs(UnmanagedType.U1)] bool network_change);

        [DllImport(
                        "raatmanager",
                        EntryPoint = "RAAT__manager_get_discovery_data",
                        CallingConvention = CallingConvention.Cdecl)]
        public extern static void RAAT__manager_get_discovery_data(IntPtr self, RAAT__DiscoveryDataCallback cb);

        [DllImport(
                        "raatmanager",
                        EntryPoint = "RAAT__manager_refresh_devices",
                        CallingConvention = CallingConvention.Cdecl)]
        public extern static void RAAT__manager_refresh_devices(IntPtr self);

        [DllImport(
                        "raatmanager",
                        EntryPoint = "RAAT__manager_delete",
                        CallingConvention = CallingConvention.Cdecl)]
        public extern static void RAAT__manager_delete(IntPtr self);

        /// <summary>
        /// Invoked by `Exit` before `_exit` on every exit path.
        /// </summary>
        [DllImport(
                        "raatmanager",
                        EntryPoint = "RAAT__coreaudio_nadac_restore",
                        CallingConvention = CallingConvention.Cdecl)]
        public extern static void RAAT__coreaudio_nadac_restore();
    }

    public class RAATServerApp {
        /// <summary>
        /// `_exit` ends the process at once without running managed finalizers or C atexit
        /// handlers.
        /// </summary>
        [DllImport("libc", EntryPoint="_exit")]
        static extern void
        _exit(int code);

        /// <summary>
        /// Native code calls this with a pointer to a log entry; the struct is copied, its message
        /// is decoded inside the callback and routed to the matching `Debug` writer.
        /// </summary>
        static void
        LogEntryCallback(IntPtr entryptr, IntPtr userdata)
        {
            var entry = (RC.RC__LogEntry) Marshal.PtrToStructure(entryptr, typeof (RC.RC__LogEntry));

            switch(entry.level) {
            case RC.RC__LOG_LEVEL_CRITICAL:
                Debug.WriteCritical(entry.message);
                break;
            case RC.RC__LOG_LEVEL_ERROR:
                Debug.WriteError(entry.message);
                break;
            case RC.RC__LOG_LEVEL_WARNING:
                Debug.WriteWarning(entry.message);
                break;
            case RC.RC__LOG_LEVEL_INFO:
                Debug.WriteInfo(entry.message);
                break;
            case RC.RC__LOG_LEVEL_TRACE:
                Debug.WriteTrace(entry.message);
                break;
            case RC.RC__LOG_LEVEL_DEBUG:
                Debug.WriteDebug(entry.message);
                break;
            }
        }

        static public void
        Go(string[] argv)
        {
            Debug.Init("RAATServer");

            NSApplication.Init();

            OSXUtils.RunLoopHelper.ApplicationWillSpinMainRunLoop = true;

            var ctx = SynchronizationContext.Current;

            // Each callback handed to the poster is wrapped and posted to the synchronization
            // context captured on the main thread after `NSApplication.Init`.
            OSXUtils.ApplicationHelper.InstallMainThreadPoster(cb => {
                ctx.Post(r => cb(), null);
            });

            // Background threads do not hold the process open; its lifetime is decided by the
            // explicit `Exit` calls.
            new Thread(ev_go) { IsBackground = true }.Start();
            new Thread(ev_autoexit) { IsBackground = true }.Start();

            // Reference-count listener bound to loopback only: each accepted socket counts as one
            // client until it closes. If `Start` fails, for example because the port is already in
            // use, or the accept loop throws, the catch swallows the error and `finally` exits
            // with code 0.
            new Thread(delegate() {
                try {
                    var l = new TcpListener(System.Net.IPAddress.Loopback, RAATServer.RefCountPort);
                    l.Start();

                    while(true) {
                        var s = l.AcceptSocket();

                        // The count is raised before `ev_read` arms the first receive, so the
                        // matching `unref` can never run first and drop the count to zero early.
                        lock(_lock) {
                            _conns++;
                        }
                        ev_read(s);
                    }
                }
                catch {
                }
                finally {
                    Exit(0);
                }
            }) { IsBackground = true }.Start();

            // Blocks the main thread in the Core Foundation run loop so AppKit and posted
            // callbacks are serviced; the worker threads end the process through `Exit`.
            OSXUtils.CoreFoundation.CFRunLoopRun();
        }

        /// <summary>
        /// Restores native state first because `_exit` skips any managed cleanup that could
        /// otherwise do it.
        /// </summary>
        static public void
        Exit(int code)
        {
            RAAT.RAAT__coreaudio_nadac_restore();
            _exit(code);
        }

        static void
        ev_autoexit()
        {
            // Without the `noexit` switch, the process gets 10 seconds to receive its first
            // client. An earlier disconnect back to zero would already have exited in `unref`, so
            // a zero count here means nobody connected.
            if(EldelinCommandLine.Get("noexit") == null) {
                Thread.Sleep(10000);

                lock(_lock) {
                    if(_conns == 0) {
                        Exit(0);
                    }
                }
            }
        }

        /// <summary>
        /// One-byte receive buffer whose contents are never read; only whether a receive returned 0
        /// bytes matters.
        /// </summary>
        static byte[] _buf = new byte[1];
        static object _lock = new object();
        /// <summary>
        /// Number of open loopback connections, read and written only under `_lock`.
        /// </summary>
        static int _conns = 0;
        /// <summary>
        /// Example: with two clients connected, the first close leaves 1, and the second brings it
        /// to 0, which calls `Exit(0)`.
        /// </summary>
        static void
        unref()
        {
            lock(_lock) {
                if(--_conns == 0) {
                    Exit(0);
                }
            }
        }

        /// <summary>
        /// Re-arms a one-byte receive after each byte arrives, so a client keeps its reference
        /// simply by keeping the socket open. A 0-byte result (peer closed) or an exception from
        /// `EndReceive` or from re-arming releases the reference through exactly one `unref`, and
        /// close or dispose errors are ignored.
        /// </summary>
        static void
        ev_read(Socket child)
        {
            child.BeginReceive(_buf, 0, 1, 0, delegate(IAsyncResult ar) {
                try {
                    if(child.EndReceive(ar) == 0) {
                        try {
                            unref();
                            child.Close();
                            child.Dispose();
                        }
                        catch {
                        }
                    }
                    else {
                        ev_read(child);
                    }
                }
                catch {
                    try {
                        unref();
                        child.Close();
                        child.Dispose();
                    }
                    catch {
                    }
                }
            }, null);
        }


        /// <summary>
        /// Native manager handle: zero until `RAAT__manager_new` succeeds and again after
        /// `RAAT__manager_run` returns; handlers skip their calls while it is zero.
        /// </summary>
        static IntPtr _manager = IntPtr.Zero;


        static NetworkReachability _netreachability;
        /// <summary>
        /// Static field keeps the log delegate given to native code from being collected while the
        /// manager may still call it.
        /// </summary>
        static RC.RC__LogEntryCallback callback;

        /// <summary>
        /// Runs a discovery refresh flagged as a network change, then a device refresh, checking
        /// the handle before each call.
        /// </summary>
        static void
        ev_reachability_changed(NetworkReachability r)
        {
            Debug.WriteTrace("[RAATServer] network reachability changed, refreshing discovery");

            if(_manager != IntPtr.Zero)
                RAAT.RAAT__manager_refresh_discovery(_manager, true);

            if(_manager != IntPtr.Zero)
                RAAT.RAAT__manager_refresh_devices(_manager);
        }

        /// <summary>
        /// Same refresh sequence as `ev_reachability_changed`, triggered by the system wake
        /// notification.
        /// </summary>
        static void
        ev_didwake()
        {
            Debug.WriteTrace("[RAATServer] woke from sleep, refreshing discovery");

            if(_manager != IntPtr.Zero)
                RAAT.RAAT__manager_refresh_discovery(_manager, true);

            if(_manager != IntPtr.Zero)
                RAAT.RAAT__manager_refresh_devices(_manager);
        }

        /// <summary>
        /// Runs on a background thread and performs the whole server lifecycle in order: load or
        /// create the persistent id, create the manager, hook network and wake events, schedule
        /// registration, install signal handling, then block in `RAAT__manager_run`.
        /// </summary>
        static void
        ev_go()
        {
            Guid unique_id;
            RC.RC__suppress_crash_dialogs();

            var uid_setting = new EldelinSettings("unique_id");

            // A stored value that fails to parse yields a fresh id for this run only, because the
            // setting still exists and the save below is skipped.
            if(uid_setting.Exists) {
                try {
                    unique_id = Guid.Parse(uid_setting.String);
                }
                catch {
                    unique_id = Guid.NewGuid();
                }
            }
            else {
                unique_id = Guid.NewGuid();
            }

            if(!uid_setting.Exists) {
                try {
                    // A failed save is ignored; the generated id is still used for this run but
                    // will differ on the next start.
                    uid_setting.String = unique_id.ToString();
                }
                catch { }
            }

            Bits.AddRequestPrefix("roon.base.");
            Bits.AddRequestPrefix("roon.internet_discovery.");

            try {
                // Waits at most 1000 ms for the update, and any failure is ignored, so startup
                // continues even if it has not finished.
                Bits.Update().Wait(1000);
            }
            catch { }

            Guid machine_id     = MachineId.GetMachineId();
            String machine_name = Base.Utils.MachineName + Base.Utils.AppNameModifier;
            String os_version   = Base.Utils.OSVersion;
            String vendor       = Base.Utils.Vendor;
            String model        = Base.Utils.Model;
            // A `serviceid` command-line value overrides the built-in service id; either one is
            // trimmed of surrounding whitespace.
            String service_id   = (EldelinCommandLine.Get("serviceid") ?? RAATServer.ServiceId.ToString()).Trim();

            Debug.WriteInfo("[RAATServer] creating RAAT__manager");
            Debug.WriteInfo("[RAATServer]     appdata_dir  = {0}", Base.Utils.GetLocalApplicationDataDirectory());
            Debug.WriteInfo("[RAATServer]     unique_id    = {0}", unique_id);
            Debug.WriteInfo("[RAATServer]     machine_id   = {0}", machine_id);
            Debug.WriteInfo("[RAATServer]     machine_name = {0}", machine_name);
            Debug.WriteInfo("[RAATServer]     os_version   = {0}", os_version);
            Debug.WriteInfo("[RAATServer]     vendor       = {0}", vendor);
            Debug.WriteInfo("[RAATServer]     model        = {0}", model);
            Debug.WriteInfo("[RAATServer]     service_id   = {0}", service_id);
            Debug.WriteInfo("[RAATServer]     is_dev       = {0}", Base.Utils.IsDevEnvironment);

            // The log delegate is stored in `callback` inside the argument list so the same
            // instance native code receives is the one kept alive.
            var status = RAAT.RAAT__manager_new(IntPtr.Zero,
                                                Base.Utils.GetLocalApplicationDataDirectory(),
                                                unique_id.ToString(),
                                                machine_id.ToString(),
                                                machine_name,
                                                os_version,
                                                vendor,
                                                model,
                                                service_id,
                                                Base.Utils.IsDevEnvironment,
                                                callback = new RC.RC__LogEntryCallback(LogEntryCallback), IntPtr.Zero, out _manager);

            // On failure the process ends here, because `Exit` never returns, so the code below
            // only runs with a valid handle.
            if(status != RC__Status.RC__STATUS_SUCCESS) {
                Debug.WriteCritical("[RAATServer] failed to create manager: " + RC.RC__status_to_string(status));
                Exit(1);
            }

            _netreachability = NetworkReachability.Instance;
            _netreachability.ReachabilityChanged += ev_reachability_changed;

            SystemNotification.Instance.DidWake += ev_didwake;

            CallingThread.Current.AddOneShotTimer(500, () => {
                var protocolprops = new Base.JDictionary();
                int tcp_port = 0;

                RAAT.RAAT__manager_get_discovery_data(_manager, (key, val) => {
                    switch(key) {
                    case "raat_version":
                        protocolprops["raatVersion"] = val;
                        break;
                    case "protocol_version":
                        protocolprops["protocolVersion"] = int.Parse(val);
                        break;
                    case "config_version":
                        protocolprops["configVersion"] = int.Parse(val);
                        break;
                    case "tcp_port":
                        tcp_port = int.Parse(val);
                        break;
                    }
                });

                if(tcp_port != 0) {
                    InternetDiscovery.Registration.AddOrUpdateDevice(
                                    "raatserver/" + unique_id,
                                    new string[] { "addr:__ADDR__" },
                                    new Base.JDictionary {
                                        { "machineId", machine_id },
                                        { "machineName", machine_name },
                                        { "osVersion", os_version },
                                        { "vendor", vendor },
                                        { "model", model },
                                        { "isDev", Base.Utils.IsDevEnvironment },
                                        { "product", Debug.Product }
                                    }
                    );

                    InternetDiscovery.Registration.AddOrUpdateService(
                                    "raatserver/" + unique_id,
                                    "com.torvolix.raatserver.tcp",

                                    new string[] {
                                            string.Format("tcp://{0}:{1}", "__LOCALADDR__", tcp_port)
                                    },

                                    null,
                                    protocolprops
                    );

                }

                //refresh device manager an extra time in 10 seconds;
                new Thread(() => {
                    // Background thread, sleeps 10 seconds, then refreshes devices before
                    // discovery with `network_change` false; any exception is swallowed.
                    try {
                        Thread.Sleep(10000);
                        Debug.WriteTrace("[RAATServer] refreshing @ 10s");

                        if(_manager != IntPtr.Zero)
                            RAAT.RAAT__manager_refresh_devices(_manager);

                        if(_manager != IntPtr.Zero)
                            RAAT.RAAT__manager_refresh_discovery(_manager, false);
                    }
                    catch {}
                }) { IsBackground = true }.Start();
            });

            //signal handler
            new Thread(() => {
                // Blocks until any of the four listed signals arrives and then exits with code 1.
                // It is installed only after the manager exists, so these signals are not handled
                // this way during creation.
                try {
                    UnixSignal.WaitAny(new [] {
                        new UnixSignal (Signum.SIGINT),
                        new UnixSignal (Signum.SIGTERM),
                        new UnixSignal (Signum.SIGSEGV),
                        new UnixSignal (Signum.SIGBUS),
                    });

                    Exit(1);
                }
                catch {}
            }) { IsBackground = true }.Start();

            Debug.WriteInfo("[RAATServer] running RAAT__manager");

            // A failed run exits with code 1; a successful return clears `_manager` so late
            // handlers stop calling into the manager, then exits with code 0.
            status = RAAT.RAAT__manager_run(_manager);

            if(status != RC__Status.RC__STATUS_SUCCESS) {
                Debug.WriteCritical("[RAATServer] failed to run manager: " + RC.RC__status_to_string(status));
                Exit(1);
            }

            _manager = IntPtr.Zero;

            Debug.WriteInfo("[RAATServer] RAAT__manager_run returned cleanly. Exiting");
            Exit(0);
        }
    }
}
