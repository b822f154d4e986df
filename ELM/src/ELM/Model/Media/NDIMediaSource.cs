/*
 * Connects to an NDI video sender on the network and turns its video frames into bitmaps for the
 * rest of the program. A nested manager, created on first use and shared by every instance through
 * a static field, initializes the NDI library, keeps one finder and caches the list of senders;
 * refreshes run under a lock and announce results through SendersChanged. An instance is
 * configured from an XML path string, and the first play() call starts a background connect. That
 * connect spawns a receive thread, which creates an NDI receiver and loops capturing frames,
 * copying each video frame into a 32-bit bitmap and then drawing it into a 24-bit Frame. With no
 * Delay the frame is published straight through the BitmapData output; with a Delay, frames pass
 * through a FrameBuffer of concurrent queues and play() picks those old enough to show. stop() and
 * Dispose() end the receive thread from a pool task by setting an exit flag and joining it.
 */
using NewTek;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Threading;
using System.Runtime.InteropServices;
using ELM.View;
using System.Threading.Tasks;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.Collections.Concurrent;
using Media = System.Windows.Media;
using Point = System.Windows.Point;
using System.Xml;
using System.Drawing;

namespace ELM.Model.Media
{
    /// ///////////////////////////////////////////////////////////////////////////
    /// ///////////////////////////////////////////////////////////////////////////
    /// NDI VIDEO SOURCE DATASOURCE IMPLEMENTATION
    /// Grabs NDI video streams from a network server
    /// ///////////////////////////////////////////////////////////////////////////
    /// ///////////////////////////////////////////////////////////////////////////
    public sealed class NDIMediaSource : MediaSource, IDisposable
    {
        public const string NDI_PREFIX = "@ndi";

        /// <summary>
        /// One sender reported by the finder: its NDI name, which is the key used for every lookup,
        /// and its URL, which may be null and is handed to the receiver when connecting.
        /// </summary>
        public class SenderInfo
        {
            public string Name { get; set; }
            public string Url { get; set; }

            public override string ToString()
            {
                // Returning Name lets a list of senders show the sender names directly.
                return Name;
            }
        }

        /// ///////////////////////////////////////////////////////////////////////////////////////////
        //
        /// <summary>
        /// Provides NDIlib functions/procedural interface for instantiating senders and finder instances.
        /// </summary>
        /// <remarks>
        /// Uses singleton design pattern to ensure functionality exists only once per instance of the application.
        /// </remarks>
        private class NDIManager
        {

            // Constructor
            public NDIManager()
            {
                // Library setup and the first background sender search start as soon as the
                // manager exists, so the sender list starts empty and fills in asynchronously.
                initialize();
                // Hooking ProcessExit ties finder and library teardown to process shutdown, since
                // nothing else in this code calls uninitialize.
                AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;
            }

            private void CurrentDomain_ProcessExit(object sender, EventArgs e)
            {
                uninitialize();
            }

            public bool HasInitializationSucceeded
            {
                get
                {
                    return m_hasInitializationSucceeded;
                }
            }

            public string InitializationError
            {
                get
                {
                    return m_initializationError;
                }
            }

            /// <summary>
            /// Runs NDIlib.initialize at most once, guarded by m_isLibInitialized, and on success
            /// starts a 2500 ms background sender search. On failure or exception it stores the
            /// error text for throwInitializationFailed and leaves HasInitializationSucceeded
            /// false.
            /// </summary>
            private void initialize()
            {
                try
                {
                    if (!m_isLibInitialized)
                    {
                        m_hasInitializationSucceeded = NDIlib.initialize();
                        if (!m_hasInitializationSucceeded)
                        {
                            m_initializationError = awe.jlw(181373);
                        }
                    }

                    if (m_hasInitializationSucceeded)
                    {
                        refreshSendersAsync(2500);
                    }
                }
                catch (Exception e)
                {
                    // Note: NDIlib.initialize() should never throw, it only hand back false.
                    // But see comments in the 'catch' section of the 'uninitialise()' method
                    // why we do this.
                    m_initializationError = e.Message;
                    m_hasInitializationSucceeded = false;
                }
                finally
                {
                    // Set in finally, so even a failed or throwing initialize counts as done: no
                    // later call retries, and uninitialize will still call NDIlib.destroy.
                    m_isLibInitialized = true;
                }
            }

            /// <summary>
            /// Destroys the finder before the library itself; each step runs only if that resource
            /// was created.
            /// </summary>
            private void uninitialize()
            {
                try
                {
                    // Not required, but 'nice' to release when we are done.
                    // The OS will do the same when the process is terminated anyway.
                    // (Only do the clean-up if the lib was initialised in the first place.)
                    if (m_findInstancePtr != IntPtr.Zero)
                    {
                        NDIlib.find_destroy(m_findInstancePtr);
                    }

                    if (m_isLibInitialized)
                    {
                        NDIlib.destroy();
                    }
                }
                catch
                {
                    // swallow any exceptions, to guard against a previous access
                    // violation that may have occurred.
                    //
                    // NOTE: Generally not a good idea, as something could be left in a bad state.
                    //       However, as this is only called when we are exiting the app, and
                    //       legacy NDI libs are already known to be problematic (random access
                    //       violations on LIB free), we are safe to ignore this because the OS
                    //       will free any resources that we have left unmanaged.
                }
            }

            /// <summary>
            /// Exposes m_findLock so ReceiveThreadProc can hold it while it creates a receiver;
            /// during that time refreshSenders cannot replace the sender list or use the finder.
            /// </summary>
            public object RefreshLock
            {
                get
                {
                    return m_findLock;
                }
            }

            /// <summary>
            /// Looks a sender up by exact name in the cached list. On a miss it starts a 5000 ms
            /// background refresh, but at most once per 5 s since the last search, and still
            /// returns null, so the caller has to retry later. Example: a miss 6 s after the last
            /// search starts a refresh; another miss 2 s later does not.
            /// </summary>
            public SenderInfo getSenderOrRefresh(string sourceName)
            {
                SenderInfo sender = m_senders.FirstOrDefault(s => s.Name == sourceName);
                if (sender == null)
                {
                    if ((DateTime.Now - m_lastFindTime).TotalMilliseconds > 5000)
                    {
                        m_lastFindTime = DateTime.Now;
                        refreshSendersAsync(5000);
                    }
                }

                return sender;
            }

            /// <summary>
            /// Throws on the caller's thread if the library failed to initialize, and returns at
            /// once if a search is already running. Otherwise it runs refreshSenders on the thread
            /// pool, where any exception is swallowed.
            /// </summary>
            public void refreshSendersAsync(uint timeoutMs)
            {
                if (!m_hasInitializationSucceeded)
                {
                    throwInitializationFailed();
                }

                if (m_isFinding)
                {
                    return;
                }

                Task.Run(() => 
                {
                    try
                    {
                        refreshSenders(timeoutMs);
                    }
                    catch
                    {

                    }
                });
            }

            /// <summary>
            /// Returns the current list object itself. refreshSenders assigns a new list rather
            /// than editing this one, so a list a caller already holds does not change after a
            /// later refresh.
            /// </summary>
            public List<SenderInfo> Senders
            {
                get
                {
                    if (!HasInitializationSucceeded)
                    {
                        throwInitializationFailed();
                    }

                    return m_senders;
                }
            }

            // Event handler
            public event EventHandler<List<SenderInfo>> SendersChanged;

            /// <summary>
            /// Keeps calling findSenders, each call with the full timeout, and collects senders
            /// whose names are new. It loops while a pass found something new and the total time is
            /// under the timeout. With a nonzero timeout, a final findSenders(0) then reads the
            /// finder's current list and replaces what was collected. Example with 3000 ms: pass
            /// one finds A and B, pass two finds C, pass three finds nothing, so the loop ends and
            /// the final read returns the finder's current set.
            /// </summary>
            public void refreshSenders(uint timeoutMs)
            {
                if (m_isFinding)
                {
                    return;
                }

                lock (m_findLock)
                {
                    try
                    {
                        // Set inside the lock; other callers that see it true return at once
                        // instead of waiting for this search.
                        m_isFinding = true;

                        var foundSenders = new List<SenderInfo>();
                        bool foundNew = false;

                        var sw = new Stopwatch();
                        sw.Start();
                        do
                        {
                            var found = findSenders(timeoutMs).FindAll(
                                (newSender) => !foundSenders.Any(
                                        (f) => f.Name == newSender.Name
                                        )
                                );

                            foundNew = found.Count > 0;

                            foundSenders.AddRange(found);
                        } while (timeoutMs != 0 & foundNew && sw.ElapsedMilliseconds < timeoutMs);

                        if (timeoutMs != 0)
                        {
                            // Try to acquire again, the senders will be cached now, so the timeoutMs won't matter
                            foundSenders = findSenders(0);
                        }

                        m_senders = foundSenders;
                    }
                    catch
                    {
                        throw;
                    }
                    finally
                    {
                        // Runs even when the search throws, so the 5 s throttle in
                        // getSenderOrRefresh counts from the end of this attempt, and the busy
                        // flag is always cleared.
                        m_lastFindTime = DateTime.Now;
                        m_isFinding = false;
                    }
                }

                // Raised outside the lock, on the refreshing thread, and only when the search
                // completed without throwing. Handlers receive the newly stored list.
                SendersChanged?.Invoke(this, Senders);
            }

            /// <summary>
            /// Creates the finder the first time (local sources shown, no groups, no extra IPs) and
            /// reuses it afterwards. With a nonzero timeout, each pass waits up to 500 ms for the
            /// source list to change, and passes repeat until at least one source appears or the
            /// timeout elapses. With zero it reads the current list once without waiting.
            /// </summary>
            private List<SenderInfo> findSenders(uint timeoutMs)
            {
                if (!m_hasInitializationSucceeded)
                {
                    throwInitializationFailed();
                }

                var senders = new List<SenderInfo>();

                // Number of sources
                uint noSources = 0;
                var p_groups = IntPtr.Zero;
                var find_create_desc = new NDIlib.find_create_t
                {
                    p_groups = p_groups,
                    show_local_sources = true,
                    p_extra_ips = IntPtr.Zero
                };

                if (m_findInstancePtr == IntPtr.Zero)
                {
                    m_findInstancePtr = NDIlib.find_create_v2(ref find_create_desc);
                }

                // Also reached when creation failed on an earlier call, because creation is
                // retried on each call while the pointer is still zero.
                if (m_findInstancePtr == IntPtr.Zero)
                {
                    throw new System.Exception(awe.jlw(181490));
                }

                IntPtr sourcesPtr = IntPtr.Zero;

                Stopwatch sw = new Stopwatch();
                sw.Start();
                do
                {
                    // Wait up to timeout miliseconds for sources to be added
                    if (timeoutMs > 0)
                    {
                        NDIlib.find_wait_for_sources(m_findInstancePtr, 500);
                    }

                    // The returned array belongs to the finder, so names and URLs are copied into
                    // managed strings right away in the loop below.
                    sourcesPtr = NDIlib.find_get_current_sources(m_findInstancePtr, ref noSources);
                    // Keep looking until at least one source is found
                    // or until timeout elapses 
                } while (noSources == 0 && sw.ElapsedMilliseconds < timeoutMs);

                // first we get the pointer to our source structure data area by dereferencing
                // the pointer that is returned to us...

                if (noSources > 0)
                {
                    // Entry i is read at sourcesPtr plus i times the marshalled size of source_t;
                    // that is how the native array is walked.
                    int sourceSize = Marshal.SizeOf(typeof(NewTek.NDIlib.source_t));
                    for (int i = 0; i < noSources; i++)
                    {
                        // get our source IP address and name, note that this is going to be an Invalid address
                        // unless your video source is on a PRIVATE network with a Public NAT...
                        var source = (NewTek.NDIlib.source_t)Marshal.PtrToStructure(
                            IntPtr.Add(sourcesPtr, i * sourceSize),
                            typeof(NewTek.NDIlib.source_t));
                        var name = NewTek.NDI.UTF.Utf8ToString(source.p_ndi_name);
                        var url = NewTek.NDI.UTF.Utf8ToString(source.p_url_address);
                        // Names are compared ordinally, and the first URL seen for a duplicate
                        // name is kept.
                        if (!senders.Any(s => string.Equals(s.Name, name, StringComparison.Ordinal)))
                        {
                            senders.Add(new SenderInfo() { Name = name, Url = url });
                        }
                    }
                }

                return senders;
            }

            /// <summary>
            /// Volatile because it is read outside the lock from pool tasks and connect threads.
            /// </summary>
            private volatile bool m_isFinding = false;
            private bool m_isLibInitialized = false;
            private bool m_hasInitializationSucceeded = false;
            private string m_initializationError = "";
            private IntPtr m_findInstancePtr = IntPtr.Zero;

            // Mutexes/locks
            private object m_findLock = new object();

            /// <summary>
            /// Starting at creation time means a miss within the first 5 s does not start a second
            /// search on top of the one initialize began.
            /// </summary>
            private DateTime m_lastFindTime = DateTime.Now;
            private List<SenderInfo> m_senders = new List<SenderInfo>();
        }

        /// <summary>
        /// Never throws: any failure, including a malformed path or a failed library init, becomes
        /// m_status.Error, and m_isErrorRecoverable stays false. Construction only parses the
        /// configuration; connecting waits for the first play().
        /// </summary>
        public NDIMediaSource(string path, XmlNode config)
        {
            m_path = path;
            try
            {
                m_bitmapTransformSource = new BitmapTransformSource(config, false);
                parsePathXml(path);
                if (FlipX)
                {
                    // The flip attributes are applied as the transform's toggles here, while
                    // parsePathXml removes them from the stored document.
                    m_bitmapTransformSource.Configuration.Toggle1.Value = true;
                }
                if (FlipY)
                {
                    m_bitmapTransformSource.Configuration.Toggle2.Value = true;
                }
                // A 1x1 placeholder keeps Output non-null before the first frame arrives. The
                // first frame then points it at a real Frame bitmap.
                m_bitmapData = new BitmapData(new Bitmap(1, 1, PixelFormat.Format24bppRgb));

                // Reading Manager here creates the shared manager if this is the first instance,
                // which starts library initialization.
                if (!Manager.HasInitializationSucceeded)
                {
                    throwInitializationFailed();
                }
                
                m_isErrorRecoverable = true;
            }
            catch (Exception exc)
            {
                m_status.Error = new SubsystemStatus.Event(
                    SubsystemStatus.EventClass.MediaSourceLoad,
                    awe.jlw(192936),
                    exc);
            }
        }

        public XmlNode ConfigurationData
        {
            get
            {
                // This pass-through and the two below it return null when the transform source
                // could not be created in the constructor.
                return m_bitmapTransformSource?.ConfigurationData;
            }
        }

        public BitmapTransform Transform
        {
            get
            {
                return m_bitmapTransformSource?.Transform;
            }
        }

        public RemotelyControllable RemotelyControllable
        {
            get
            {
                return m_bitmapTransformSource?.RemotelyControllable;
            }
        }

        /// <summary>
        /// Copies length raw bytes between unmanaged addresses. The callers in onVideoFrame keep
        /// length within both the frame buffer and the locked bitmap.
        /// </summary>
        [DllImport("Kernel32.dll", EntryPoint = "RtlCopyMemory")]
        private static extern void CopyMemory(IntPtr Destination, IntPtr source, int length);

        /// <summary>
        /// Runs a search synchronously on the caller's thread with a 3000 ms timeout, then raises
        /// SendersChanged, which can also trigger pending reconnects.
        /// </summary>
        public static void refreshSenders()
        {
            Manager.refreshSenders(3000);
        }

        /// <summary>
        /// Appends the manager's error text only if the manager already exists, so calling this
        /// never creates the manager.
        /// </summary>
        private static void throwInitializationFailed()
        {
            throw new Exception(
                    awe.jlw(192597) +
                    (m_manager != null ? Manager.InitializationError : "")
                );
        }

        /// <summary>
        /// Builds a path string from a prefix text and a one-element XML document that carries the
        /// sender name as an attribute.
        /// </summary>
        public static string PathForSender(string sender)
        {
            var configNode = XmlHelpers.createChild(new XmlDocument(), awe.jlw(192763));
            XmlHelpers.setAttribute(configNode, awe.jlw(196458), sender);
            return awe.jlw(196471) + configNode.OuterXml;
        }

        /// <summary>
        /// Created on first access and kept for the rest of the process; every instance and static
        /// member goes through this one object.
        /// </summary>
        private static NDIManager Manager
        {
            get
            {
                if (m_manager == null)
                {
                    m_manager = new NDIManager();
                }
                return m_manager;
            }
        }

        public static List<SenderInfo> Senders
        {
            get
            {
                return Manager.Senders;
            }
        }

        public static bool HasInitializationSucceeded
        {
            get
            {
                return Manager.HasInitializationSucceeded;
            }
        }

        private XmlNode getMainConfigNode(XmlDocument doc)
        {
            return XmlHelpers.getMandatoryChild(doc, awe.jlw(196558));
        }

        /// <summary>
        /// Removes every ordinal occurrence of a prefix text from the path and parses the rest as
        /// XML. Missing mandatory parts throw, and the constructor catches that. Delay is read as
        /// whole milliseconds, so an attribute of 200 gives 200 ms, and the default 0 means no
        /// delay buffer.
        /// </summary>
        private XmlNode parsePathXml(string path)
        {
            var doc = new XmlDocument();
            doc.InnerXml = path.Replace(awe.jlw(190323), "", StringComparison.Ordinal);
            var node = XmlHelpers.getMandatoryChild(doc, awe.jlw(189244));
            m_name = XmlHelpers.getMandatoryAttributeAsString(node, awe.jlw(189436));
            FlipX = XmlHelpers.getOptionalAttributeAsBool(node, awe.jlw(189433), false);
            FlipY = XmlHelpers.getOptionalAttributeAsBool(node, awe.jlw(189383), false);
            BlackThreshold = XmlHelpers.getOptionalAttributeAsBool(node, awe.jlw(189389), false);
            Delay = TimeSpan.FromMilliseconds(XmlHelpers.getOptionalAttributeAsInt(node, awe.jlw(189404), 0));
            // The flip attributes are removed after being read, so FilePath does not write them
            // back into the rebuilt path.
            XmlHelpers.deleteAttribute(node, awe.jlw(189433));
            XmlHelpers.deleteAttribute(node, awe.jlw(189383));
            // Kept so FilePath can rebuild the path with the current BlackThreshold and Delay.
            m_configDoc = doc;

            return node;
        }

        private bool FlipX { get; set; }

        private bool FlipY { get; set; }

        /// <summary>
        /// When true, onVideoFrame draws through the color-keyed ImageAttributes instead of a plain
        /// copy.
        /// </summary>
        public bool BlackThreshold { get; set; }
        public TimeSpan Delay { get; set; } = TimeSpan.Zero;
        /// <summary>
        /// Written from the receive thread whenever the sender reports a status change.
        /// </summary>
        public string WebControlUrl { get; set; } = string.Empty;

        /// <summary>
        /// Try to connect again when some new sources are found
        /// </summary>
        private void Manager_SendersChanged(object sender, List<SenderInfo> senders)
        {
            // Unsubscribes first, so each failed connect gets at most one retry per completed
            // search. If the sender is still missing, connect subscribes again. This fires after
            // any completed search, not only one that found new senders.
            Manager.SendersChanged -= Manager_SendersChanged;
            connectLater(m_name);
        }

        /// <summary>
        /// Runs connect on the thread pool; any failure, including a sender that is not found yet,
        /// is recorded as a status error with the source name appended.
        /// </summary>
        private void connectLater(string sourceName)
        {
            Task.Run(() =>
            {
                try
                {
                    connect(sourceName);
                }
                catch (Exception e)
                {
                    m_status.Error = new SubsystemStatus.Event(
                        SubsystemStatus.EventClass.MediaSourceLoad,
                        awe.jlw(181013) +
                        m_name,
                        e);
                }
            });
        }

        /// <summary>
        /// Disconnects first so at most one receive thread per instance exists. If the sender is
        /// unknown, it subscribes to SendersChanged, removing any earlier subscription first so the
        /// handler is never attached twice, and throws. The search that getSenderOrRefresh may have
        /// started will then trigger a retry.
        /// </summary>
        private void connect(string sourceName)
        {
            disconnect();

            if (Manager.getSenderOrRefresh(sourceName) == null)
            {
                Manager.SendersChanged -= Manager_SendersChanged;
                Manager.SendersChanged += Manager_SendersChanged;

                //NDI sources refresh in the background if not found.
                throwSourceNotFound();
            }

            lock (m_connectLock)
            {
                // Restarting here makes play()'s 10 s no-frame check count from the connect
                // attempt.
                m_frameReceivedStopWatch.Restart();
                m_receiveThread = new Thread(() => ReceiveThreadProc(sourceName)) { IsBackground = true, Name = awe.jlw(189369) };
                m_receiveThread.Start();
            }
        }

        /// <summary>
        /// True until play() starts a connection; stop() sets it back so the next play()
        /// reconnects.
        /// </summary>
        private bool m_isConnectionNeeded = true;

        private void throwSourceNotFound()
        {
            throw new Exception(Localizer.T(awe.jlw(189041), awe.jlw(191325)));
        }

        /// <summary>
        /// Runs disconnect on the thread pool so callers don't wait up to 10 s for the join;
        /// exceptions are swallowed.
        /// </summary>
        private void disconnectLater()
        {
            Task.Run(() =>
            {
                try
                {
                    disconnect();
                }
                catch
                {

                }
            });
        }

        /// <summary>
        /// Turns the tally off while the receiver still exists, then sets the exit flag and joins
        /// for up to 10000 ms. The capture call waits at most 1000 ms, so the loop normally sees
        /// the flag within about a second. The flag is reset afterwards so a later thread can run.
        /// </summary>
        private void disconnect()
        {
            if (m_receiveThread == null)
            {
                return;
            }

            lock (m_connectLock)
            {
                try
                {
                    SetTallyIndicators(false, false);

                    if (m_receiveThread != null)
                    {
                        m_exitThread = true;
                        m_receiveThread.Join(10000);
                    }
                }
                catch
                {
                    // swallow exception and go ahead and exit app anyway
                }
                m_receiveThread = null;
                m_exitThread = false;
            }
        }

        /// <summary>
        /// Sends program and preview tally state to the sender, but only while a receiver exists;
        /// failures are ignored.
        /// </summary>
        private void SetTallyIndicators(bool onProgram, bool onPreview)
        {
            NDIlib.tally_t tally_state = new NDIlib.tally_t();
            
            try
            {
                if (m_recvInstancePtr != IntPtr.Zero)
                {
                    tally_state = new NDIlib.tally_t();
                    tally_state.on_program = onProgram;
                    tally_state.on_preview = onPreview;
                
                    NDIlib.recv_set_tally(m_recvInstancePtr, ref tally_state);
                }
            }
            catch
            {
                // Ignore exceptions, dont mind if tally indicators fail to set
            }
        }

        /// <summary>
        /// Runs on the dedicated receive thread. It first resolves the sender and creates a
        /// receiver under the finder lock, and any failure there ends the thread with a status
        /// error. It then captures frames until told to exit, and finally disposes the bitmaps,
        /// frames and receiver on this same thread.
        /// </summary>
        private void ReceiveThreadProc(string sourceName)
        {
            try
            {
                // A search that getSenderOrRefresh starts inside this block runs on a pool task
                // and waits for this lock, so it cannot deadlock this thread.
                lock (Manager.RefreshLock)
                {
                    // We dereference the IP address that we are passed
                    // for our source, and extract the name and URL.
                    var sender = Manager.getSenderOrRefresh(sourceName);
                    if (sender == null)
                    {
                        throwSourceNotFound();
                    }

                    // The name and URL are copied into unmanaged UTF-8 buffers for the native call
                    // and freed right after recv_create_v3 returns.
                    NewTek.NDIlib.source_t source_to_connect_to = new NewTek.NDIlib.source_t()
                    {
                        p_ndi_name = NewTek.NDI.UTF.StringToUtf8(sender.Name),
                        p_url_address = (sender.Url != null) ? NewTek.NDI.UTF.StringToUtf8(sender.Url) : IntPtr.Zero
                    };

                    NewTek.NDIlib.recv_create_v3_t recv_create_desc =
                        new NewTek.NDIlib.recv_create_v3_t()
                        {
                            source_to_connect_to = source_to_connect_to,
                            color_format = NewTek.NDIlib.recv_color_format_e.recv_color_format_BGRX_BGRA,
                            bandwidth = NewTek.NDIlib.recv_bandwidth_e.recv_bandwidth_highest,
                            allow_video_fields = false,
                            p_ndi_recv_name = NewTek.NDI.UTF.StringToUtf8(awe.jlw(190761))
                        };

                    // We now have the NDI state, so create a receiver
                    m_recvInstancePtr = NDIlib.recv_create_v3(ref recv_create_desc);

                    // Free the memory we allocated with StringToUtf8 messaging the SDK.
                    Marshal.FreeHGlobal(source_to_connect_to.p_ndi_name);
                    // The URL pointer stays zero when Url is null, so it is freed only when it was
                    // allocated.
                    if (source_to_connect_to.p_url_address != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(source_to_connect_to.p_url_address);
                    }
                    Marshal.FreeHGlobal(recv_create_desc.p_ndi_recv_name);

                    if (m_recvInstancePtr == IntPtr.Zero)
                    {
                        throw new Exception(awe.jlw(190773));
                    }
                }

                // Marks this receiver as on program once it is connected.
                SetTallyIndicators(true, false);

                // Clears an earlier error, such as a sender-not-found error from a previous
                // connect attempt.
                Status.clearError();
            }
            catch (Exception e)
            {
                Status.Error = new SubsystemStatus.Event(
                    SubsystemStatus.EventClass.MediaSourceLoad,
                    awe.jlw(184560),
                    e);
                return;
            }


            // Reset first frame flag
            m_isFirstFrame = true;


            // We are now playing video
            while (!m_exitThread && m_recvInstancePtr != IntPtr.Zero)
            {
                try
                {
                    NewTek.NDIlib.video_frame_v2_t video_frame = new NewTek.NDIlib.video_frame_v2_t();
                    NewTek.NDIlib.audio_frame_v2_t audio_frame = new NewTek.NDIlib.audio_frame_v2_t();
                    NewTek.NDIlib.metadata_frame_t metadata_frame = new NewTek.NDIlib.metadata_frame_t();

                    // Waits up to 1000 ms for any frame type. On timeout frame_type_none comes
                    // back, so the exit flag is rechecked at least once a second.
                    switch (NDIlib.recv_capture_v2(m_recvInstancePtr, ref video_frame, ref audio_frame, ref metadata_frame, 1000))
                    {
                        // Video data
                        case NDIlib.frame_type_e.frame_type_video:
                            if (video_frame.p_data != IntPtr.Zero)
                            {
                                onVideoFrame(video_frame);
                            }
                            // Every captured video frame goes back to the receiver, even one
                            // without data; onVideoFrame has already copied what it needs.
                            NDIlib.recv_free_video_v2(m_recvInstancePtr, ref video_frame);
                            // A delivered video frame clears errors left by earlier failed capture
                            // passes.
                            m_status.clearError();
                            break;

                        // Audio data
                        case NDIlib.frame_type_e.frame_type_audio:
                            // Free the audio frame (Ignore)
                            NDIlib.recv_free_audio_v2(m_recvInstancePtr, ref audio_frame);
                            break;

                        // Metadata
                        case NDIlib.frame_type_e.frame_type_metadata:
                            // Free the meta data (Ignore)
                            NDIlib.recv_free_metadata(m_recvInstancePtr, ref metadata_frame);
                            break;

                        // other status options default to none
                        case NDIlib.frame_type_e.frame_type_status_change:
                            // On a status change the web control URL is read again; the
                            // library-owned string is freed once copied.
                            IntPtr retrieved_string = NewTek.NDIlib.recv_get_web_control(m_recvInstancePtr);
                            if(retrieved_string == IntPtr.Zero)
                            {
                                WebControlUrl = string.Empty;
                            }
                            else
                            {
                                WebControlUrl = NewTek.NDI.UTF.Utf8ToString(retrieved_string);
                                NewTek.NDIlib.recv_free_string(m_recvInstancePtr, retrieved_string);
                            }
                            break;
                        case NDIlib.frame_type_e.frame_type_none:
                            break;
                    }
                }
                catch (Exception e)
                {
                    // A failing pass is recorded and the loop keeps running.
                    Status.Error = new SubsystemStatus.Event(
                        SubsystemStatus.EventClass.MediaSourceLoad,
                        awe.jlw(184509),
                        e);
                }
            }

            // Kleanup
            if (m_bgraBitmap != null)
            {
                // Dropping these makes the next connection's first frame allocate fresh buffers at
                // its own size. m_displayedFrame and the delay buffer are released here too.
                m_bgraBitmap.Dispose();
                m_bgraBitmap = null;
            }

            m_frame?.Dispose();
            m_frame = null;

            m_frameBuffer?.Dispose();
            m_frameBuffer = null;
            m_displayedFrame?.Dispose();
            m_displayedFrame = null;

            if (m_recvInstancePtr != IntPtr.Zero)
            {
                // Destroy the receiver
                NDIlib.recv_destroy(m_recvInstancePtr);
                // Cleared after destroy so SetTallyIndicators and later loops never use a
                // destroyed receiver.
                m_recvInstancePtr = IntPtr.Zero;
            }
        }

        /// <summary>
        /// The first frame of a connection fixes the size and allocates buffers. Later frames of
        /// another size are rejected with an error. Accepted frames are rate limited, copied into
        /// m_bgraBitmap, drawn into a target Frame, and then either published or queued for the
        /// delay buffer.
        /// </summary>
        private void onVideoFrame(NDIlib.video_frame_v2_t frame)
        {
            // Computed against the previous size, which starts at 0x0 and survives reconnects, so
            // DimensionsChange fires only when a new connection brings a different size.
            bool dimensionsChanged = frame.xres != m_width || frame.yres != m_height;

            // Initialize Bitmap
            if (m_isFirstFrame)
            {
                m_width = frame.xres;
                m_height = frame.yres;
                m_isFirstFrame = false;

                // 32bppArgb stores bytes in B, G, R, A order, the same layout the receiver
                // delivers in BGRX/BGRA mode, so raw rows can be copied straight in.
                m_bgraBitmap = new Bitmap(m_width, m_height, PixelFormat.Format32bppArgb);

                // Publishing m_frame's bitmap right away means Output reflects the new size even
                // before any frame is drawn into it.
                m_frame = new Frame(m_width, m_height);
                // Reset bitmapsource and timing stopwatch
                m_bitmapData.Bitmap = m_frame.Bitmap;

                // Color key the black background. By default this NDI Receiver sets the background as black.
                // This leaves some dark artifacts on the sides of the video. In the ELM interface - black equals
                // chroma key. So we set all black pixels as to have an alpha of 0, thus making them transparent.
                // 
                // We allow for some 'blackish' to also be used in the color-keying - as we can't guarantee every
                // NDI source is perfectly black. A value of 1,1,1 has proved to work. It will be grayscale, not noticeably
                // different to black.
                m_drawAttributes.SetColorKey(Color.Black, Color.FromArgb(1, 1, 1),
                    ColorAdjustType.Bitmap); // Only color-map the bitmap (not brushes or pens, etc)

                if (dimensionsChanged && DimensionsChange != null)
                {
                    DimensionsChange(this);   // Notify of size change
                }
            }
            else if (dimensionsChanged)
            {
                // Not supported to change dimensions after initialization
                m_status.Error = new SubsystemStatus.Event(
                    SubsystemStatus.EventClass.MediaSourceLoad,
                    awe.jlw(187914),
                    awe.jlw(188077));

                // The frame is dropped; every later frame with the new size is dropped as well
                // until the next connection.
                return;
            }
            else
            {
                // Use fps limiter to make sure we are not receiving to fast.
                int minDelay = m_frameRateLimiter != null
                    ? 1000 / (m_frameRateLimiter.MaxFrameRate + 10) // Make sure we receive faster so any minor variations goes through
                    : 0;

                if (m_frameReceivedStopWatch.ElapsedMilliseconds < minDelay)
                {
                    return;
                }
            }

            // Restarted for every accepted frame, whether or not it is copied, and play()'s 10 s
            // stall check reads this same stopwatch.
            m_frameReceivedStopWatch.Restart();

            // Note that by the time we get here the 'm_bitmapData' should be instantiated.
            if (m_isPlaying)
            {
                // Copy data over to m_bgraBitmap backing store
                System.Drawing.Imaging.BitmapData data = m_bgraBitmap.LockBits(
                    new Rectangle(0, 0, m_width, m_height),
                    ImageLockMode.WriteOnly,
                    m_bgraBitmap.PixelFormat);

                // Copy data over to bitmap, row by row when the strides differ
                if (frame.line_stride_in_bytes == data.Stride)
                {
                    // Equal strides allow one block copy of stride times height bytes; for
                    // example, a 1920-wide frame has 7680 bytes per row, times 1080 rows.
                    CopyMemory(data.Scan0, frame.p_data, data.Stride * m_height);
                }
                else
                {
                    // Otherwise each row is copied separately with the smaller of the two strides,
                    // each side stepping by its own stride. For example, a padded 7744-byte source
                    // row and a 7680-byte bitmap row copy 7680 bytes per row.
                    int rowBytes = Math.Min(data.Stride, frame.line_stride_in_bytes);
                    if (rowBytes > 0)
                    {
                        for (int y = 0; y < m_height; y++)
                        {
                            CopyMemory(
                                IntPtr.Add(data.Scan0, y * data.Stride),
                                IntPtr.Add(frame.p_data, y * frame.line_stride_in_bytes),
                                rowBytes);
                        }
                    }
                }

                // Unlock the bits.
                m_bgraBitmap.UnlockBits(data);

                // Note: For optimization of Black key we draw straight onto frame as an
                // optimization but the target buffer can be used by the renderer threads
                // when using delay buffer...

                var targetFrame = m_frame;
                // Without a delay, drawing goes into m_frame, which is also the published bitmap.
                // With a delay, it goes into a pooled frame so a frame being shown is not
                // overwritten.
                bool usesDelayBuffer = Delay != TimeSpan.Zero;
                if (usesDelayBuffer)
                {
                    if (m_frameBuffer == null)
                    {
                        // Created lazily at the current size, and only once a delay is in use.
                        m_frameBuffer = new FrameBuffer(m_width, m_height);
                    }
                    // Reuses a recycled frame, or allocates one when the pool is empty.
                    targetFrame = m_frameBuffer.getUnusedFrame();
                }

                // The age starts when drawing begins; play() compares this age with Delay.
                targetFrame.TimeSinceReceived.Restart();

                if (BlackThreshold)
                {
                    // HACK: Using drawattributes color keying gets around a bug where partial
                    // alpha blacks, passed inadvertently from the inside of NDI source, would be
                    // visible. AFAIK, the color-adjustment takes place after the bitmap
                    // has been scaled and anti-aliased, whereas a pixel threshold check would
                    // be done on the original source pixels only.
                    targetFrame.Graphics.DrawImage(m_bgraBitmap,
                        new Rectangle(0, 0, m_width, m_height),
                        0, 0, m_width, m_height,
                        GraphicsUnit.Pixel,
                        m_drawAttributes);
                }
                else
                {
                    // Draws the bitmap at its own pixel size at the origin, with no scaling.
                    targetFrame.Graphics.DrawImageUnscaled(m_bgraBitmap, 0, 0);
                }

                if (usesDelayBuffer)
                {
                    // Queued in arrival order; play() picks it once it is at least Delay old.
                    m_frameBuffer.pushFilledFrame(targetFrame);
                }
                else
                {
                    // Both the assignment and the change notification happen on the receive
                    // thread.
                    m_bitmapData.Bitmap = targetFrame.Bitmap;
                    m_bitmapData.fireDataChange();
                }
            }
        }

        public string Name
        {
            get
            {
                return m_name;
            }
        }

        /// <summary>
        /// Writes the current BlackThreshold and Delay into the stored document, so it changes on
        /// each read, and prepends a prefix text. If the path could not be parsed, it returns the
        /// original path string as given.
        /// </summary>
        public string FilePath
        {
            get
            {
                if(m_configDoc != null)
                {
                    var path = awe.jlw(181898);
                    var configNode = XmlHelpers.getMandatoryChild(m_configDoc, awe.jlw(181911));
                    XmlHelpers.setAttribute(configNode, awe.jlw(181538), BlackThreshold);
                    XmlHelpers.setAttribute(configNode, awe.jlw(181505), this.Delay.TotalMilliseconds);
                    return path + m_configDoc.OuterXml;
                }
                else
                {
                    return m_path;
                }
            }
        }

        public MediaSourceType Type
        {
            get
            {
                return MediaSourceType.ndi;
            }
        }

        public MediaSourceSubType SubType
        {
            get
            {
                return MediaSourceSubType.capture;
            }
        }

        public bool CanConfigure
        {
            // configure() below does nothing either.
            get
            {
                // Load doesn't work for NDI sources, do not let user configure.
                return false;
            }
        }

        public void configure()
        {
        }

        public Size Dimensions
        {
            get
            {
                // Reads 0x0 until the first frame of the first connection has arrived.
                return new Size(m_width, m_height);
            }
        }

        public int DurationMs
        {
            get
            {
                return 0;
            }
        }

        public SubsystemStatus Status
        {
            get
            {
                return m_status;
            }
        }

        public bool IsErrorRecoverable
        {
            get
            {
                // True only when the constructor completed without error.
                return m_isErrorRecoverable;
            }
        }

        public event MediaSourceThumbnailChangeHandler ThumbnailChange;
        public event MediaSourceDimensionsChangeHandler DimensionsChange;
        public event MediaSourceRestartedHandler Restarted;
        public event EventHandler ConfigurationChanged;

        public BitmapSource Thumbnail
        {
            get
            {
                // This source has no thumbnail; ThumbnailChange and Restarted are never raised in
                // this class.
                return null;
            }
        }

        public double PlayActivation { get; set; }

        public bool HasAudio
        {
            get
            {
                return false;
            }
        }

        public bool AudioMuted { get; set; }

        public double RequestedPlayRate
        {
            get
            {
                // A live stream is always played at rate 1; other values only trip a debug
                // assertion.
                return 1;
            }
            set
            {
                // Audio + Video not supported for this media source - play bar is not lockable, thus,
                // cannot be changed programmatically.
                Debug.Assert(value == 1);
            }
        }

        public double EffectivePlayRate
        {
            get
            {
                return RequestedPlayRate;
            }
        }

        public int PositionMs
        {
            get
            {
                // A live stream has no position; writes are ignored.
                return 0;
            }
            set
            {
            }
        }

        public void syncTimeWith(MediaSource other)
        {
        }

        /// <summary>
        /// Expected to be called repeatedly. Each call enables frame copying, evaluates the
        /// transform, shows the oldest frame of the delay buffer that has reached the delay, checks
        /// for a 10 s stall, and on the first call after construction or stop() starts a background
        /// connect.
        /// </summary>
        public void play()
        {
            m_isPlaying = true;

            m_bitmapTransformSource?.evaluate();

            if (Delay != TimeSpan.Zero)
            {
                var frameBuffer = m_frameBuffer;
                if (frameBuffer != null)
                {
                    // Returns the newest queued frame that is at least Delay old and recycles
                    // older ones. Example with a 200 ms delay and queued ages of 350, 260 and 180
                    // ms: 350 is taken, then replaced by 260 and recycled; 180 stays queued, so
                    // 260 is shown.
                    var newFrame = frameBuffer.tryPopNextFrameToPlayWithTimeGreaterThan(Delay);
                    if (newFrame != null)
                    {
                        m_bitmapData.Bitmap = newFrame.Bitmap;
                        m_bitmapData.fireDataChange();
                        // The frame shown until now goes back to the pool. The new one stays out
                        // of it while it is published.
                        var previousFrame = m_displayedFrame;
                        m_displayedFrame = newFrame;
                        if (previousFrame != null)
                        {
                            frameBuffer.pushInUnusedFrames(previousFrame);
                        }
                    }
                }
            }

            // With no accepted frame for more than 10 s since the connect or the last frame,
            // copying is switched off until the next play() call and a warning is raised once. A
            // newly arriving frame restarts the stopwatch, so later calls clear the warning.
            if (m_frameReceivedStopWatch.ElapsedMilliseconds > 10000)
            {
                m_isPlaying = false;
                if (!m_status.HasWarnings)
                {
                    m_status.Warning = new SubsystemStatus.Event(SubsystemStatus.EventClass.MediaSourceLoad,
                        awe.jlw(181733) +
                        m_name,
                        awe.jlw(181669));
                }
            }
            else
            {
                m_status.clearWarning();
            }

            if (m_isConnectionNeeded)
            {
                m_isConnectionNeeded = false; //prevent this branch to run at every frame
                connectLater(m_name);
            }
        }

        public void restart()
        {
            // Only pauses frame copying until the next play(); the connection stays open.
            m_isPlaying = false;

            m_bitmapTransformSource?.evaluate();
        }

        public void stop()
        {
            m_isPlaying = false;
            // A disconnect is started only if play() had started a connection; the flag is reset
            // either way so the next play() reconnects.
            if (!m_isConnectionNeeded)
            {
                m_status.clearWarning(); //To be cleared if it was STARTED.
                disconnectLater();
            }
            m_isConnectionNeeded = true;
        }

        public bool IsPlaying
        {
            get
            {
                // Stays false until the first frame of the current connection has been handled.
                return m_isPlaying && !m_isFirstFrame;
            }
        }

        public void setFrameRateLimiter(FrameRateLimiter limiter)
        {
            // Read on every non-first frame in onVideoFrame; null turns rate limiting off.
            m_frameRateLimiter = limiter;
        }

        public BitmapData Output
        {
            get
            {
                // m_bitmapData is null only if the constructor failed before creating it.
                if (m_bitmapData == null)
                {
                    return null;
                }

                return m_bitmapData;
            }
        }

        // method from IRenderable
        public BitmapData acquireOutput(int width, int height)
        {
            // The requested size is ignored; there is one output at the stream's own size.
            return this.Output;
        }

        // method from IRenderable
        public void releaseNotNeededOutputs(List<Size> remainingOutputSizes)
        {
        }

        /// <summary>
        /// Unsubscribes from the shared manager so it no longer holds this instance. It then starts
        /// an asynchronous disconnect, disposes the currently published bitmap and clears the
        /// status. Errors from the disconnect or the dispose are swallowed.
        /// </summary>
        public void Dispose()
        {
            Manager.SendersChanged -= Manager_SendersChanged;

            try
            {
                disconnectLater();

                m_bitmapData.Bitmap?.Dispose();
            }
            catch
            {
                // Swallow exception - Most likely instruction error. Object already done.
            }
            m_status.clear();
                
        }

        /// <summary>
        /// Its color key is set when the first frame arrives and used only when BlackThreshold is
        /// on.
        /// </summary>
        private ImageAttributes m_drawAttributes = new ImageAttributes();
        private object m_connectLock = new object();
        private Thread m_receiveThread;
        /// <summary>
        /// Volatile because disconnect sets it on another thread while the receive loop polls it.
        /// </summary>
        private volatile bool m_exitThread;
        private string m_path;
        private BitmapTransformSource m_bitmapTransformSource;
        private bool m_isPlaying;
        private BitmapData m_bitmapData;
        private Bitmap m_bgraBitmap;
        private Frame m_frame;
        private FrameBuffer m_frameBuffer;
        private Frame m_displayedFrame;
        private bool m_isFirstFrame = true;
        private Stopwatch m_frameReceivedStopWatch = new Stopwatch();
        /// <summary>
        /// Created and destroyed on the receive thread; SetTallyIndicators reads it from other
        /// threads.
        /// </summary>
        private IntPtr m_recvInstancePtr = IntPtr.Zero;          // The receiver instance
        private SubsystemStatus m_status = new SubsystemStatus();
        private int m_width;
        private int m_height;
        private string m_name;
        private bool m_isErrorRecoverable;
        /// <summary>
        /// Shared by every instance; created through the Manager property.
        /// </summary>
        private static NDIManager m_manager;
        private FrameRateLimiter m_frameRateLimiter = null;
        private XmlDocument m_configDoc;

        /// <summary>
        /// A 24-bit bitmap with a Graphics in SourceCopy mode, so drawing replaces pixels instead
        /// of blending them with the previous contents. TimeSinceReceived holds the frame's age for
        /// the delay buffer.
        /// </summary>
        private class Frame : IDisposable
        {
            public Frame(int width, int height)
            {
                Bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
                Graphics = Graphics.FromImage(Bitmap);
                Graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            }

            public Graphics Graphics{ get; private set; }
            public Bitmap Bitmap { get; private set; }
            public Stopwatch TimeSinceReceived { get; } = new Stopwatch();

            public void Dispose()
            {
                Graphics?.Dispose();
                Bitmap?.Dispose();
            }
        }

        /// <summary>
        /// A frame pool for delayed playback. The receive thread takes unused frames, fills them
        /// and queues them as ready; play() takes ready frames and returns them to the unused queue
        /// once they are no longer shown. Concurrent queues let the two threads work without a
        /// lock.
        /// </summary>
        private class FrameBuffer : IDisposable
        {
            public FrameBuffer(int width, int height)
            {
                m_width = width;
                m_height = height;
            }

            /// <summary>
            /// Peeks at the head of the ready queue and dequeues it while it is at least minAge
            /// old, recycling any previous candidate, so only the newest qualifying frame is
            /// returned. Returns null when no queued frame is old enough.
            /// </summary>
            public Frame tryPopNextFrameToPlayWithTimeGreaterThan(TimeSpan minAge)
            {
                Frame frameToReturn = null;

                bool foundOlder = false;
                
                do
                {
                    foundOlder = false;
                    
                    Frame nextAvailableFrame;
                    if (m_readyFrames.TryPeek(out nextAvailableFrame)) 
                    {
                        foundOlder = nextAvailableFrame.TimeSinceReceived.Elapsed >= minAge;
                        if (foundOlder)
                        {
                            Frame tryNextFrame;
                            if (m_readyFrames.TryDequeue(out tryNextFrame))
                            {
                                if (frameToReturn != null)
                                {
                                    pushInUnusedFrames(frameToReturn);
                                }

                                frameToReturn = tryNextFrame;
                            }
                        }
                    }
                }
                while (foundOlder);

                return frameToReturn;
            }

            public void pushInUnusedFrames(Frame frame)
            {
                m_unusedFrames.Enqueue(frame);
            }

            /// <summary>
            /// Never blocks: an empty pool means a new frame, so the pool grows to as many frames
            /// as are in flight at once.
            /// </summary>
            public Frame getUnusedFrame()
            {
                Frame returnValue;
                if (m_unusedFrames.TryDequeue(out returnValue))
                {
                    return returnValue;
                }

                return new Frame(m_width, m_height);
            }

            public void pushFilledFrame(Frame frame)
            {
                m_readyFrames.Enqueue(frame);
            }

            /// <summary>
            /// Disposes snapshots of both queues; a frame that is published at that moment is in
            /// neither queue and is not disposed here.
            /// </summary>
            public void Dispose()
            {
                foreach (var f in m_readyFrames.ToList())
                {
                    f.Dispose();
                }

                foreach (var f in m_unusedFrames.ToList())
                {
                    f.Dispose();
                }
            }

            private ConcurrentQueue<Frame> m_readyFrames = new ConcurrentQueue<Frame>();
            private ConcurrentQueue<Frame> m_unusedFrames = new ConcurrentQueue<Frame>();
            readonly int m_width;
            readonly int m_height;
        }
    }
}
