/*
 * Runs a TCP server that takes OS2L messages as JSON objects and turns them into .NET events.
 * start launches a background thread running listen, which accepts clients and hands each to
 * handleClientAsync without waiting for it. Each handler cuts the incoming text into objects at
 * '}' and passes them to handleMessage. handleMessage raises message events for buttons and
 * commands, and BPM and beat events for BPM messages. The m_end flag and the cancellation token
 * are shared by all of these and end every loop; stop sets them, closes the listener and joins the
 * thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ELM.Model.OS2L
{
    public class OS2LManager
    {
        public event EventHandler OnBeat;
        public event EventHandler OnBeatStartSequence;
        public event EventHandler<MessageInfo> OnMessageReceived;
        public event EventHandler<double> OnBPMChanged;

        public enum MessageType
        {
            none,
            btn,
            cmd
        }

        public class MessageInfo
        {
            public int id;
            public double param = 0.0;
            public string page;
            public string name;
            public bool state;
            public MessageType type = MessageType.btn;
        }

        public SubsystemStatus Status { get; } = new SubsystemStatus();

        /// <summary>
        /// Starts true so IsStarted is false until start. It is volatile because the listen thread
        /// and every client handler read it while stop writes it.
        /// </summary>
        private volatile bool m_end = true;
        private int m_port = 9666;

        public event EventHandler<string> MessageLog;
        public void log(string msg)
        {
            if (MessageLog == null)
                return;

            MessageLog?.Invoke(this, DateTime.Now.ToString("HH:mm:ss.ffff", System.Globalization.CultureInfo.InvariantCulture) + ":    " + msg);
        }


        /// <summary>
        /// Changed only through Interlocked in handleClientAsync, so IsActive is true while at
        /// least one client is connected.
        /// </summary>
        private int m_nbClients = 0;
        private double m_bpm = 120.0;
        public double BPM { get { return m_bpm; } }
        public bool IsActive { get { return m_nbClients > 0; } }

        public event EventHandler IsStartedChanged;
        public bool IsStarted {  get { return !m_end;  } }

        // Port change restarts server
        public int Port
        {
            get { return m_port; }
            // Setting the same port returns early. A new port restarts the server only if it is
            // running; otherwise it takes effect at the next start.
            set { if (m_port == value) return;  m_port = value; if (IsStarted) { stop(); start(); } }
        }

        Thread? m_listenThread = null;
        CancellationTokenSource? m_cts = null;
        TcpListener? m_listener = null;
        public void start()
        {
            // Stopping first means a second start never leaves an older listen thread running.
            // stop also raises IsStartedChanged, so listeners see two notifications.
            stop();
            try
            {
                m_end = false;
                m_cts = new CancellationTokenSource();
                var token = m_cts.Token;
                // The thread captures this token, not m_cts, so it still sees its own cancellation
                // after stop disposes and clears the source.
                m_listenThread = new Thread(() => listen(token));
                // A background thread does not keep the process alive at exit.
                m_listenThread.IsBackground = true;
                m_listenThread.Start();
                IsStartedChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception e)
            {
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.eFault, "Could not start OS2L receiver", e);
            }
        }

        public void stop()
        {
            m_end = true;
            m_cts?.Cancel();
            // Stopping the listener makes a blocked AcceptTcpClient throw, which is what lets the
            // listen loop notice m_end.
            try { m_listener?.Stop(); } catch (Exception) { }
            if (m_listenThread != null) 
            {
                // Waits at most five seconds and then carries on whether or not the thread has
                // ended.
                try { m_listenThread.Join(5000); } catch (Exception) { }
            }
            m_listenThread = null;
            m_cts?.Dispose();
            m_cts = null;
            Status.clear();
            IsStartedChanged?.Invoke(this, EventArgs.Empty);
        }


        private void listen(CancellationToken token)
        {
            try
            {
                // m_port is read here, on the listen thread, so a port change needs a restart to
                // take effect.
                m_listener = new TcpListener(IPAddress.Any, m_port);
                m_listener.ExclusiveAddressUse = false;
                m_listener.Start();
                Status.clear();
            }
            catch (Exception e)
            {
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.eFault, "Could not open OS2L listen port", e);
                // The thread ends here while m_end stays false, so IsStarted still reports true
                // and the error stays in Status.
                return;
            }

            while (!m_end && !token.IsCancellationRequested)
            {
                try
                {
                    var client = m_listener.AcceptTcpClient();
                    // handleClientAsync is async void: it returns at its first await, and this
                    // loop goes straight back to accepting the next client.
                    handleClientAsync(client);
                    Status.clearWarning();
                }
                catch (Exception e)
                {
                    // Exceptions caused by stop closing the listener are expected and are not
                    // logged.
                    if (!m_end && !token.IsCancellationRequested)
                        log("Client handle error: " + e.Message);
                }
            }

            // close listener on exit
            try
            {
                m_listener.Stop();
            }
            catch
            {
                // ignore
            }
        }


        private async void handleClientAsync(TcpClient client)
        {
            Interlocked.Increment(ref m_nbClients);
            var st = Stopwatch.StartNew();

            try
            {
                log($"Client connected : {client.Client.RemoteEndPoint}");

                client.NoDelay = true;
                using var tcpStream = client.GetStream();
                using var reader = new StreamReader(tcpStream);
                var buffer = new char[16384];
                string accumulated = "";

                // Instead of blocking on a read, the loop polls DataAvailable every 50 ms, so it
                // can check m_end and the idle time.
                while (!m_end)
                {
                    if (!tcpStream.DataAvailable)
                    {
                        await Task.Delay(50);

                        // If idle for >30 seconds close the client
                        if (st.Elapsed.TotalSeconds > 30) break;
                    }
                    else
                    {
                        var count = await reader.ReadAsync(buffer, 0, buffer.Length);
                        if (count > 0)
                        {
                            st.Restart();
                            accumulated += new string(buffer.Take(count).ToArray());

                            int closeBraceIndex;
                            // Splits at each first '}'. For example, with accumulated =
                            // {"a":1}{"b" the brace is at index 6, so {"a":1} is handled and {"b"
                            // waits for the next read.
                            while ((closeBraceIndex = accumulated.IndexOf('}', StringComparison.Ordinal)) != -1)
                            {
                                string jsonString = accumulated.Substring(0, closeBraceIndex + 1);
                                accumulated = (closeBraceIndex != accumulated.Length - 1) ? accumulated.Substring(closeBraceIndex + 1) : string.Empty;

                                // A piece is parsed only if its first character is '{'. Any other
                                // text up to that '}' is dropped.
                                if (jsonString.Length > 0 && jsonString[0] == '{')
                                {
                                    handleMessage(jsonString);
                                }
                            }

                            // A message that does not end within the read buffer size is dropped
                            if (accumulated.Length > buffer.Length)
                            {
                                log($"Discarding {accumulated.Length} characters of unterminated data from {client.Client.RemoteEndPoint}");
                                accumulated = string.Empty;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log("Client handler error: " + ex.Message);
            }
            finally
            {
                // Runs on every exit path, including the idle timeout and errors, so the client
                // count stays balanced.
                Interlocked.Decrement(ref m_nbClients);

                try { client.Close(); } catch { }
            }
        }

        private void handleMessage(string msg)
        {
            try
            {

                var jsonObject = JObject.Parse(msg);
                var strType = (string?)jsonObject["type"];

                // Type matching ignores case. A missing type is null, matches no branch and is
                // logged as unknown.
                if (string.Equals("BUTTON", strType, StringComparison.OrdinalIgnoreCase))
                {
                    var name = (string?)jsonObject["name"];
                    var strPage = (string?)jsonObject["page"];
                    var strState = (string?)jsonObject["state"];
                    // Without a name no event is raised, but the message is still logged. Any
                    // state other than exactly "RELEASED", including a missing one, counts as
                    // pressed.
                    if (name != null)
                        onMessageReceived(new MessageInfo
                        {
                            type = MessageType.btn,
                            name = name,
                            page = strPage,
                            state = strState != "RELEASED"
                        });
                    log($"(Button) press={strPage} Button={name} State={strState}");
                }
                else if (string.Equals("COMMAND", strType, StringComparison.OrdinalIgnoreCase))
                {
                    // A missing key converts to null and skips the event. A value that cannot
                    // convert throws and is caught below.
                    var cmdId = (int?)jsonObject["commandid"];
                    var cmdParam = (double?)jsonObject["parameter"];
                    if (cmdId.HasValue && cmdParam.HasValue)
                    {
                        onMessageReceived(new MessageInfo
                        {
                            type = MessageType.cmd,
                            id = cmdId.Value,
                            param = cmdParam.Value
                        });
                    }
                    log($"(Commmand) id={cmdId} param={cmdParam}");
                }
                else if (string.Equals("BPM", strType, StringComparison.OrdinalIgnoreCase))
                {
                    var state = (bool?)jsonObject["running"];
                    var beat = (int?)jsonObject["beat"];
                    var bpm = (double?)jsonObject["bpm"];

                    // OnBPMChanged fires only when the value actually changes, so repeated BPM
                    // messages raise no event.
                    if (bpm.HasValue && bpm.Value != m_bpm)
                    {
                        m_bpm = bpm.Value;
                        OnBPMChanged?.Invoke(this, m_bpm);
                    }
                    // The first beat of a running sequence restarts the count, as a MIDI clock
                    // start does; it is raised before the beat itself, in MIDI's order.
                    if (state == true && beat == 1)
                    {
                        OnBeatStartSequence?.Invoke(this, EventArgs.Empty);
                    }
                    // Raised for every BPM message, whatever its running, beat or bpm fields hold.
                    OnBeat?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    log("Unknown message type: " + strType + ": " + msg);
                }
            }
            catch(Exception ex)
            {
                // A malformed object is only logged. The client connection stays open and later
                // objects are still handled.
                log("Error handling message: " + msg + ": " + ex.Message);
            }
        }

        private void onMessageReceived(MessageInfo info)
        {
            OnMessageReceived?.Invoke(this, info);
        }
    }
}
