/*
 * Measures how quickly each ingest server accepts a TCP connection and picks the fastest one.
 * GetBestLocation builds a table with one row per ingest (name at index 0, ping text at 2, URL at
 * 4) and queues three thread-pool items: one starts a PingThread per row, one waits out
 * AutoIngestTime and then publishes the result, and one reports progress every ElapseTime ms. Each
 * PingThread's BackgroundWorker connects over and over and records the elapsed time or a timeout
 * in a DisplayStore. After each answered ping it reruns FindBestLocation over the table. The table
 * and the best name and URL are static, so all instances and all searches share them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.ComponentModel;
using QuameLix.ControlLibrary;

namespace BriviRa.Quamelix.AddinFramework {
    public class PingThread {
        /// <summary>
        /// Per-instance sample store, set by the constructor to the given store or a new one, and
        /// read by GetPings and the worker loop.
        /// </summary>
        internal DisplayStore displayStore = null;

        /// <summary>
        /// Shared store passed on by the eight-argument constructor; when it is null, every
        /// instance creates its own.
        /// </summary>
        public static DisplayStore DisplayStore;

        BackgroundWorker bgwThread = null;
        /// <summary>
        /// Static, so each new instance replaces it with its own table reference, and PingTable
        /// returns whichever was assigned last.
        /// </summary>
        static string[][] dataTable = null;
        /// <summary>
        /// The row this instance pings: index 0 is the name used in debug output, index 4 the URL.
        /// </summary>
        string[] mdr;
        static string _bestLocationName;
        static string _bestLocationUrl;
        /// <summary>
        /// Row index, in both the table and the DisplayStore, that this instance's samples go to.
        /// </summary>
        int rowToDisplay = -1;

        /// <summary>
        /// Defaults of a location search: how long it pings (ms), the timeout of one ping (ms) and the pause
        /// between two pings of a row (ms).
        /// </summary>
        public const int AutoIngestWaitTime = 5000;
        public const ushort PingTimeoutDef = 1000;
        public const ushort PingIntervalDef = 250;

        public PingThread() { }

        /// <summary>
        /// Forwards the static DisplayStore, which may be null, so the main constructor decides
        /// whether a shared store exists.
        /// </summary>
        public PingThread(string[] dr, ref string[][] dTable, int rowtoDispla,
            ushort pingTimeout, ushort pingInterval, ushort maxSamples, bool devDebug, bool pvDebug) : this(dr, ref dTable, rowtoDispla, pingTimeout, pingInterval, maxSamples, devDebug, pvDebug, DisplayStore) {
        }

        /// <summary>
        /// Starts pinging before it returns, so every field the worker reads must be set before
        /// RunWorkerAsync; that is why that call comes last.
        /// </summary>
        public PingThread(string[] dr, ref string[][] dTable, int rowtoDispla,
                ushort pingTimeout, ushort pingInterval, ushort maxSamples, bool devDebug, bool pvDebug, DisplayStore displayStore) {

            this._devDebug = devDebug;
            this._pvDebug = pvDebug;

            if(_pvDebug) Utils.WriteToDebugView(string.Format("{2}: PingThread.ctor: {0}{1}", Thread.CurrentThread.ManagedThreadId, Thread.CurrentThread.IsBackground ? ":bg" : "", dr[0]), "pvdebug");

            this.mdr = dr;
            this.rowToDisplay = rowtoDispla;

            this._pingTimeout = pingTimeout;
            this._pingInterval = pingInterval;

            this.bgwThread = new BackgroundWorker();
            this.bgwThread.WorkerSupportsCancellation = true;
            this.bgwThread.DoWork += new DoWorkEventHandler(bgwThread_DoWork);

            // A new store is sized by the row count of dTable, not one row, because rowToDisplay
            // indexes into it.
            this.displayStore = displayStore ?? new DisplayStore(dTable.Length, maxSamples, pingTimeout);

            // Overwrites the static table shared by all instances; the ref parameter is only read
            // here.
            dataTable = dTable;

            bgwThread.RunWorkerAsync();
        }

        /// <summary>
        /// Returns an empty array rather than null when no store exists.
        /// </summary>
        internal int[] GetPings(int row) {
            int[] pings = new int[0];
            if(displayStore != null)
                pings = displayStore.GetSamples(row);
            return pings;
        }

        public string[][] PingTable {
            get { return dataTable; }
        }

        public static string BestLocationName {
            get {
                return _bestLocationName;
            }
        }

        public static string BestLocationUrl {
            get {
                return _bestLocationUrl;
            }
        }

        /// <summary>
        /// Requests cancellation and drops the worker. The loop in bgwThread_DoWork sees the null
        /// field or CancellationPending at its next check, so a ping already waiting can still run
        /// up to the ping timeout.
        /// </summary>
        public void killBGWorker() {
            if (bgwThread != null) {
                bgwThread.CancelAsync();
                bgwThread.DoWork -= new DoWorkEventHandler(bgwThread_DoWork);
                bgwThread.ProgressChanged -= new ProgressChangedEventHandler(bgwThread_ProgressChanged);
                bgwThread.Dispose();
                bgwThread = null;
            }
        }

        /// <summary>
        /// Called directly from the worker thread after every answered ping, with null sender and
        /// args. The table update and best-location search therefore run on that thread, not
        /// through a BackgroundWorker progress event.
        /// </summary>
        void bgwThread_ProgressChanged(object sender, ProgressChangedEventArgs e) {
            displayStore.UpdateStatus(ref dataTable);
            FindBestLocation(dataTable);
        }

        /// <summary>
        /// Makes two passes over the rows. The first accepts only whole-millisecond readings under
        /// 200; the second runs only if the first found nothing and accepts any readable value
        /// below 1000. A reading is the text before the first '$' with "ms" removed, so "85ms" plus
        /// a suffix gives 85. A strictly smaller value replaces the best, so the earlier of two
        /// equal rows wins. With readings 120, 85 and 250 the first pass picks 85; with 250 and 300
        /// it finds nothing and the fallback picks 250.
        /// </summary>
        public static void FindBestLocation(string[][] rows) {
            // stupid easy linear search
            string bestLocName = null;
            // Start value and ceiling: in either pass a reading must be below 1000 to be chosen.
            double bestLocVal = 1000;
            bool bestLocFound = false;
            string bestLocationUrl = null;
            foreach (var row in rows) {
                var currVal = 0D;
                string pingTime = null;

                // Rows with fewer than three entries throw here and are skipped.
                try {
                    pingTime = row[2].ToString();
                } catch(Exception) {
                    continue;
                }

                // Placeholder cells such as the "-- -- --" text written by GetBestLocation are
                // skipped here.
                if (string.IsNullOrEmpty(pingTime) || pingTime.Contains("--"))
                    continue;

                var parts = pingTime.Split('$');
                int pt;
                // Integer parsing also rejects fractional readings such as "85.5ms", so those can
                // only be picked by the fallback pass.
                if (int.TryParse(parts[0].Replace("ms", ""), out pt)) {
                    if (pt >= 200) {
                        continue;
                    }

                    try {
                        parts = row[2].Split(new char[] { '$' });
                    }catch(Exception) {
                        continue;
                    }

                    // Parses the same text again as a double; the integer test above already
                    // proved it readable.
                    double.TryParse(parts[0].Replace("ms", ""), out currVal);
                    if (bestLocVal > currVal) {
                        bestLocVal = currVal;
                        bestLocFound = true;

                        try {
                            bestLocName = row[0];
                        }catch {
                            continue;
                        }

                        try {
                            bestLocationUrl = row[4];
                        }catch {

                        }
                    }
                }
            }

            // Fallback pass, taken only when no row was under 200 ms. Any readable value below the
            // start value qualifies.
            if (!bestLocFound) {
                foreach (var row in rows) {
                    var currVal = 0D;
                    string pingTime = null;

                    try {
                        pingTime = row[2];
                    } catch {
                        continue;
                    }

                    if (string.IsNullOrEmpty(pingTime) || pingTime.Contains("--"))
                        continue;

                    var parts = pingTime.Split('$');
                    // A failed parse leaves the result false, so unreadable text never touches the
                    // best value.
                    var result = double.TryParse(parts[0].Replace("ms", ""), out currVal);
                    if (result && bestLocVal > currVal) {
                        bestLocVal = currVal;
                        bestLocFound = true;
                        try {
                            bestLocName = row[0];
                        } catch {
                            continue;
                        }
                        try {
                            bestLocationUrl = row[4];
                        } catch {

                        }
                    }
                }
            }

            // Written even when nothing qualified, so a search with no readings clears an earlier
            // result to null.
            _bestLocationName = bestLocName;
            _bestLocationUrl = bestLocationUrl;
        }

        bool _devDebug = false;
        bool _pvDebug = false;

        ushort _pingTimeout;
        ushort _pingInterval;

        /// <summary>
        /// Pings one host until cancelled. It resolves the URL's host once, then each round opens a
        /// new TcpClient, starts an asynchronous connect and waits up to _pingTimeout ms on the
        /// handle passed to the connect callback. A signalled handle counts as a reply, and its
        /// stopwatch time becomes a sample; otherwise a timeout is recorded. Each round ends with a
        /// pause of _pingInterval ms.
        /// </summary>
        void bgwThread_DoWork(object sender, DoWorkEventArgs e) {
            if(_pvDebug) Utils.WriteToDebugView(string.Format("{2}: DoWork: {0}{1}", Thread.CurrentThread.ManagedThreadId, Thread.CurrentThread.IsBackground ? ":bg" : "", mdr[0]), "pvdebug");
            var urlPath = mdr[4];
            // A missing or relative URL ends the worker at once, so that row never gets samples.
            if (!Uri.IsWellFormedUriString(urlPath, UriKind.Absolute))
                return;

            var ub = new UriBuilder(urlPath);
            var host = ub.Host;
            if (string.IsNullOrEmpty(host))
                return;

            IPAddress ipAddress;
            try {
                // Only the first resolved address is pinged; a failed lookup ends the worker
                // without recording anything.
                ipAddress = Dns.GetHostAddresses(host)[0];
            }
            catch {
                return;
            }


            // Uri reports port -1 when the URI gives no port and its scheme has no known default;
            // 1935 is used then.
            int port = ub.Port < 0 ? 1935 : ub.Port;


            Stopwatch watch = new Stopwatch();

            // A fresh event is created for each round so a late signal cannot reach a later wait.
            ManualResetEvent handle = new ManualResetEvent(false);
            bool waithandleResult;

            while (true) {
                try {

                    // Checked before each connect, so a cancel during the pause stops the loop
                    // without another attempt.
                    if (bgwThread == null || bgwThread.CancellationPending) {
                        break;
                    }
                    TcpClient connect = new TcpClient(ipAddress.AddressFamily);


                    if(_pvDebug) Utils.WriteToDebugView(string.Format("{3}: ping {0} - {2} : {1}", host, port, ipAddress, mdr[0]), "pvdebug");

                    watch.Reset();
                    handle = new ManualResetEvent(false);
                    var result = connect.BeginConnect(ipAddress, (int)port, new AsyncCallback(QuameLix.ControlLibrary.PingThread.ConnectCallback),
                                    new QuameLix.ControlLibrary.PingThread.ConnectionCallbackInfo {
                                        addr = host,
                                        host = mdr[0],
                                        ip = ipAddress,
                                        mre=handle,
                                        port=port,
                                        pvDebug=_pvDebug
                                    });

                    // Timing runs from after BeginConnect returns until WaitOne returns; after a
                    // timeout it is about _pingTimeout and is not stored.
                    watch.Start();
                    waithandleResult = handle.WaitOne((int)_pingTimeout);
                                        
                    watch.Stop();
                    // The client is closed whether or not the connect finished, so each round uses
                    // a new connection.
                    connect.Close();
                    // A cancel that arrives during the wait discards this round's result.
                    if ((bgwThread == null || bgwThread.CancellationPending)) {
                        break;
                    }
                    if (waithandleResult) {
                        if(_pvDebug) Utils.WriteToDebugView(string.Format("{3}: ping {0} - {2} : {1}: {4}ms", host, port, ipAddress, mdr[0], watch.ElapsedMilliseconds), "pvdebug");

                        // For example, a signal after 42 ms stores 42 for row rowToDisplay, then
                        // the table text and the best location are refreshed.
                        displayStore.AddSample(rowToDisplay, (int)watch.ElapsedMilliseconds);
                        
                        bgwThread_ProgressChanged(null, null);
                    } else {
                        displayStore.AddTimeout(rowToDisplay);
                        if(_pvDebug) Utils.WriteToDebugView(string.Format("{3}: ping {0} - {2} : {1}: timed out", host, port, ipAddress, mdr[0]), "pvdebug");
                    }
                    
                    if ((bgwThread == null || bgwThread.CancellationPending)) {
                        break;
                    }
                }
                catch (System.Net.Sockets.SocketException) {
                    // A socket error is logged like a timeout, but nothing is added to the store;
                    // the loop still pauses and tries again.
                    if (_pvDebug) Utils.WriteToDebugView(string.Format("{3}: ping {0} - {2} : {1}: timed out", host, port, ipAddress, mdr[0]), "pvdebug");
                }
                Thread.Sleep(_pingInterval);
            }

            // Only the last round's event is closed here.
            handle.Close();
        }

        /// <summary>
        /// Entry point of a search. With no ingest map the callback fires at once; with one ingest
        /// that ingest is taken without pinging; with an empty map the callback fires with nothing
        /// chosen. With two or more ingests it builds a fresh table, queues three thread-pool items
        /// and returns before any ping. The result arrives through Callback and progress through
        /// ElapsedCallback.
        /// </summary>
        public static void GetBestLocation(GetBestLocationArgs gbla) {
            StartStreamArgs args = gbla.StreamArgs;
            if(args.devDebug) Utils.WriteToDebugView(string.Format("PingThread.GetBestLocation: {0}{1}", Thread.CurrentThread.ManagedThreadId, Thread.CurrentThread.IsBackground ? ":bg" : ""), "devdebug");
            if (args.Ingests == null) {
                if (gbla.Callback != null)
                    gbla.Callback(gbla);
                return;
            }
            if(args.Ingests.Count > 1) {
                var PingTable = new List<string[]>();
                foreach(var kvp in args.Ingests)
                    PingTable.Add(new string[] { kvp.Key, "-- -- --$gray", "-- -- --$gray", "-- -- --$gray", kvp.Value });
                var PingThreadList = new List<PingThread>();
                // The same array goes to the caller's args and, once the PingThreads start,
                // becomes the static table they update.
                gbla.DataTable = args.PingTable = PingTable.ToArray();
                gbla.PingThreadList = PingThreadList;
                // A best location left from an earlier search must not be taken for this one (the new
                // table has no readings yet, so none is best).
                _bestLocationName = null;
                _bestLocationUrl = null;

                // The Stop and Elapsed items share this stopwatch: both loop while it runs, and
                // Stop stops it.
                var watch = new Stopwatch();
                watch.Start();
                if (args.devDebug) Utils.WriteToDebugView(string.Format("PingThread.GetBestLocation: {0}{1} watch start {2}ms", Thread.CurrentThread.ManagedThreadId, Thread.CurrentThread.IsBackground ? ":bg" : "", watch.ElapsedMilliseconds), "devdebug");
                gbla.Stopwatch = watch;

                // The three items run concurrently with no order between them; Stop's wait is
                // measured from this watch, not from when pinging begins.
                var t = ThreadPool.QueueUserWorkItem(OnGetBestLocation, gbla);
                ThreadPool.QueueUserWorkItem(OnGetBestLocationStop, gbla);
                var t3 = ThreadPool.QueueUserWorkItem(OnGetBestLocationElapsed, gbla);

                if (args.devDebug) Utils.WriteToDebugView(string.Format("PingThread.GetBestLocation: {0}{1} waiting", Thread.CurrentThread.ManagedThreadId, Thread.CurrentThread.IsBackground ? ":bg" : ""), "devdebug");

            }else {
                if(args.Ingests.Count == 1) {
                    var kvp = args.Ingests.FirstOrDefault();
                    args.AutoIngestName = kvp.Key;
                    args.AutoIngestUrl = kvp.Value;
                }
                if (gbla.Callback != null)
                    gbla.Callback(gbla);
            }
        }

        /// <summary>
        /// Creates one PingThread per row that has a URL, passing the row index so samples land in
        /// the matching row; rows with an empty URL get no pinger.
        /// </summary>
        static void OnGetBestLocation(object state) {
            if (state == null) return;

            GetBestLocationArgs gbla = state as GetBestLocationArgs;
            if (gbla == null)
                return;

            StartStreamArgs args = gbla.StreamArgs;
            if (args.devDebug) Utils.WriteToDebugView(string.Format("PingThread.OnGetBestLocation: {0}{1}", Thread.CurrentThread.ManagedThreadId, Thread.CurrentThread.IsBackground ? ":bg" : ""), "devdebug");

            var dt = gbla.DataTable;
            if (dt == null) return;

            var table = dt as string[][];
            var ptl = gbla.PingThreadList;
            for (var i = 0; i < table.Length; i++) {
                var ingestUrl = table[i][4];
                if (string.IsNullOrEmpty(ingestUrl))
                    continue;
                ptl.Add(new PingThread(table[i], ref gbla.DataTable,
                    i, args.PingTimeout,
                    (ushort)args.PingInterval, (ushort)args.PingMaxSamples,
                    args.devDebug, args.pvDebug));
            }

            // All instances share the static table, so the first instance's PingTable stands for
            // every row.
            if(ptl.Count > 0)
                args.PingTable = ptl[0].PingTable;
        }

        /// <summary>
        /// Waits until AutoIngestTime ms have passed on the shared stopwatch, then copies the
        /// current best name and URL into args. If no URL was found and DefaultIngestIndex is in
        /// range, the entry at that position in Ingests enumeration order is used instead. It then
        /// cancels every pinger, stops the watch, publishes the table and calls Callback. Last, it
        /// sets ElapseTime to -1 so the Elapsed loop ends.
        /// </summary>
        static void OnGetBestLocationStop(object state) {
            if (state == null)
                return;

            GetBestLocationArgs gbla = state as GetBestLocationArgs;
            if (gbla == null)
                return;

            StartStreamArgs args = gbla.StreamArgs;
            var watch = gbla.Stopwatch;

            if (args.devDebug) Utils.WriteToDebugView(string.Format("PingThread.OnGetBestLocationStop: {0}{1} watcher start {2}", Thread.CurrentThread.ManagedThreadId, Thread.CurrentThread.IsBackground ? ":bg" : "", watch.ElapsedMilliseconds), "devdebug");

            // A zero or negative interval becomes 250 ms; the Elapsed loop only runs while the
            // interval is positive.
            gbla.ElapseTime = gbla.ElapseTime <= 0 ? 250 : gbla.ElapseTime;

            // Loops without sleeping, keeping AutoIngestElapsedTime current for readers of args;
            // with AutoIngestTime 5000 it ends once the watch passes 5000 ms.
            while (watch.IsRunning && watch.ElapsedMilliseconds < args.AutoIngestTime) {
                args.AutoIngestElapsedTime = watch.ElapsedMilliseconds;
            }

            if (args.devDebug) Utils.WriteToDebugView(string.Format("PingThread.OnGetBestLocationStop: {0}{1} watcher end {2}", Thread.CurrentThread.ManagedThreadId, Thread.CurrentThread.IsBackground ? ":bg" : "", watch.ElapsedMilliseconds), "devdebug");
            args.AutoIngestName = BestLocationName;
            args.AutoIngestUrl = BestLocationUrl;

            // For example, with DefaultIngestIndex 0 and no reading under 1000 ms, the first
            // ingest is chosen.
            if(string.IsNullOrEmpty(args.AutoIngestUrl) && gbla.DefaultIngestIndex >= 0 && gbla.DefaultIngestIndex < args.Ingests.Count) {
                var count = -1;
                foreach(var kvp in args.Ingests) {
                    count++;
                    if (count != gbla.DefaultIngestIndex) continue;
                    args.AutoIngestName = kvp.Key;
                    args.AutoIngestUrl = kvp.Value;
                    break;
                }
            }

            // Pingers are cancelled before the callback runs.
            gbla.KillPingThreads();
            watch.Stop();

            if (gbla.PingThreadList.Count > 0)
                args.PingTable = gbla.PingThreadList[0].PingTable;
            if (gbla.Callback != null)
                gbla.Callback(gbla);

            gbla.ElapseTime = -1;
        }

        /// <summary>
        /// Every ElapseTime ms, publishes the current best name and URL. If an ElapsedCallback is
        /// set, it also publishes the table and elapsed time and then calls it. It ends when the
        /// watch stops or ElapseTime drops to zero or below. The check after the sleep skips the
        /// callback once Stop has set -1.
        /// </summary>
        static void OnGetBestLocationElapsed(object state) {
            if (state == null)
                return;

            GetBestLocationArgs gbla = state as GetBestLocationArgs;
            if (gbla == null)
                return;

            var args = gbla.StreamArgs;
            var watch = gbla.Stopwatch;

            while (watch.IsRunning && gbla.ElapseTime > 0) {

                Thread.Sleep(gbla.ElapseTime);
                args.AutoIngestName = BestLocationName;
                args.AutoIngestUrl = BestLocationUrl;

                if (args.devDebug) Utils.WriteToDebugView(string.Format("PingThread.OnGetBestLocationElapsed: {0}{1} watch tick {2} {3}", Thread.CurrentThread.ManagedThreadId, Thread.CurrentThread.IsBackground ? ":bg" : "", watch.ElapsedMilliseconds, BestLocationName), "devdebug");

                if (gbla.ElapsedCallback != null && gbla.ElapseTime > 0) {
                    if(gbla.PingThreadList.Count > 0) args.PingTable = gbla.PingThreadList[0].PingTable;
                    args.AutoIngestElapsedTime = watch.ElapsedMilliseconds;
                    gbla.ElapsedCallback(gbla);
                }
            }
            watch.Stop();
        }

        /// <summary>
        /// State shared by the three thread-pool items of one search and by the callbacks;
        /// GetBestLocation sets DataTable, PingThreadList and Stopwatch.
        /// </summary>
        public class GetBestLocationArgs : IDisposable {
            public string[][] DataTable;

            public Action<GetBestLocationArgs> Callback;
            public Action<GetBestLocationArgs> ElapsedCallback;
            public List<PingThread> PingThreadList = new List<PingThread>();
            public StartStreamArgs StreamArgs;

            public Stopwatch Stopwatch;
            public List<IDisposable> Disposables = new List<IDisposable>();
            public Timer Timer;

            /// <summary>
            /// Interval in ms between progress ticks; Stop sets it to -1 to end the Elapsed loop.
            /// </summary>
            public int ElapseTime = 250;

            public bool IsPingTesting { get; set; }
                        
            /// <summary>
            /// Position in Ingests enumeration order used when no best URL is found; a value out of
            /// range turns this choice off.
            /// </summary>
            public int DefaultIngestIndex = 0;

            /// <summary>
            /// Releases only Timer and the Disposables entries; ping workers are stopped through
            /// KillPingThreads.
            /// </summary>
            public void Dispose() {
                if (Timer != null){
                    Timer.Dispose();
                }
                if (Disposables != null){
                    foreach(var w in Disposables) {
                        w.Dispose();
                    }
                }
            }

            /// <summary>
            /// Cancels each worker but leaves the PingThread objects in the list, so the shared
            /// table stays reachable through them.
            /// </summary>
            public void KillPingThreads() {
                if (PingThreadList == null)
                    return;
                for(var i = 0; i < PingThreadList.Count; i++) {
                    PingThreadList[i].killBGWorker();
                }
            }
        }
    }

    /// <summary>
    /// Named string keys and a store page address kept as constants.
    /// </summary>
    class PurchasePoint {
        public const string DelayServerKey = "DelayServer";
        public const string InternalServerKey = "InternalServer";
        public const string ProjectorKey = "Projector";
        public const string MaxResKey = "MaxRes";
        public const string MaxFpsKey = "MaxFps";
        public const string SimulcastKey = "Simulcast";
        public const string StartStreamKey = "StartStream";
        public const string MaxPresetKey = "MaxPreset";
        public const string LocalStreamingKey = "LocalStreaming";
        public const string MultiStreamKey = "MultiStream";
        public const string GameSourceKey = "GameSource";
        public const string SkypeVideoSourceKey = "SkypeVideoSource";
        public const string AacKey = "AAC";
        public const string ElgatoKey = "ElgatoGameCapture";
        public const string RoxioKey = "RoxioGameCapture";
        public const string HauppaugeKey = "HauppaugeHdPvr";
        public const string Hauppauge2Key = "HauppaugeHdPvr2";

        public const string UpgradeOrExtendKey = "XBC_USERDROPDETAIL";
        public const string EnableHWEncodersKey = "EnableHWEncoders";
        public const string ScenePreviewKey = "ScenePreview";
        public const string SceneEditKey = "SceneEdit";
        public const string AddSoundDeviceKey = "AddSoundDevice";
        public const string AudioPreviewKey = "AudioPreview";
        public const string SourceTransitionsKey = "SourceTransitions";
        public const string XVCDevicesKey = "xbc_vcam_devices";
        public const string XVCPropertiesKey = "xbc_vcam_properties";
        public const string TopMenuUpgrade = "XBC_TOPMENU_UPGRADE";

        public const string BuyPageUrl = "https://store.example/bc/buy#form";
    }
}
