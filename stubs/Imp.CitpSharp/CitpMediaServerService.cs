// Stands in for CitpSharp's media server service: PINF peer announcement and the MSEX 1.0-1.2 TCP/UDP exchange with consoles.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Imp.CitpSharp
{
    /// <summary>
    /// Announces the media server on the CITP multicast address (PINF/PLoc, once a second), accepts console
    /// connections on a TCP port and answers their MSEX requests from the device: server and layer information
    /// (SInf, LSta), element libraries (ELIn), media elements (MEIn), thumbnails (EThn) and video sources (VSrc,
    /// StFr frames sent by multicast). The host drives it by calling the two processing methods in a loop.
    /// </summary>
    public class CitpMediaServerService : IDisposable
    {
        private const int CitpPort = 4809;
        private const int HeaderLength = 20;
        private static readonly IPAddress s_multicastAddress = IPAddress.Parse("239.224.0.180");
        private static readonly IPAddress s_legacyMulticastAddress = IPAddress.Parse("224.0.0.180");

        private readonly IPAddress m_localIp;
        private readonly bool m_useLegacyMulticastAddress;
        private readonly ICitpMediaServerDevice m_device;
        private readonly bool m_serveVideoStreams;
        private readonly List<Client> m_clients = new List<Client>();
        private readonly List<Action> m_pendingImageRequests = new List<Action>();
        private TcpListener m_listener;
        private UdpClient m_udp;
        private DateTime m_lastAnnounce = DateTime.MinValue;
        private DateTime m_lastLayerStatus = DateTime.MinValue;

        public CitpMediaServerService(string localIp, bool useLegacyMulticastAddress, ICitpMediaServerDevice device, bool serveVideoStreams)
        {
            m_localIp = IPAddress.Parse(localIp);
            m_useLegacyMulticastAddress = useLegacyMulticastAddress;
            m_device = device ?? throw new ArgumentNullException(nameof(device));
            m_serveVideoStreams = serveVideoStreams;
        }

        /// <summary>The state text the PLoc announcement carries.</summary>
        public string Status { get; set; } = "";

        /// <summary>True while at least one console is connected.</summary>
        public bool IsActive
        {
            get { lock (m_clients) return m_clients.Count > 0; }
        }

        /// <summary>The TCP port consoles connect to, as announced in PLoc.</summary>
        public int TcpPort => ((IPEndPoint)m_listener.LocalEndpoint).Port;

        public Task StartAsync()
        {
            m_listener = new TcpListener(m_localIp, 0);
            m_listener.Start();

            m_udp = new UdpClient(AddressFamily.InterNetwork);
            m_udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            m_udp.Client.Bind(new IPEndPoint(IPAddress.Any, CitpPort));
            m_udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, m_localIp.GetAddressBytes());
            return Task.CompletedTask;
        }

        /// <summary>Accepts new consoles, answers what they sent, and sends the periodic PLoc and LSta.</summary>
        public Task SendAndReceiveMessagesAsync()
        {
            if (m_listener == null) throw new InvalidOperationException("The service is not started.");
            while (m_listener.Pending())
            {
                var client = new Client(m_listener.AcceptTcpClient());
                lock (m_clients) m_clients.Add(client);
                // Consoles of MSEX 1.0 and 1.1 expect the server information unasked; 1.2 ones ask with CInf.
                send(client, serverInformation(1, 0));
            }

            foreach (Client c in snapshot())
            {
                try
                {
                    receive(c);
                }
                catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
                {
                    drop(c);
                }
            }

            DateTime now = DateTime.UtcNow;
            if (now - m_lastAnnounce >= TimeSpan.FromSeconds(1))
            {
                m_lastAnnounce = now;
                announce();
            }
            if (now - m_lastLayerStatus >= TimeSpan.FromMilliseconds(250))
            {
                m_lastLayerStatus = now;
                foreach (Client c in snapshot())
                    if (c.HasSpoken) send(c, layerStatus(c.MsexMajor, c.MsexMinor));
            }
            return Task.CompletedTask;
        }

        /// <summary>Answers the queued thumbnail requests and sends the frames of the requested video streams.</summary>
        public Task ProcessStreamRequestsAsync()
        {
            List<Action> pending;
            lock (m_pendingImageRequests)
            {
                pending = new List<Action>(m_pendingImageRequests);
                m_pendingImageRequests.Clear();
            }
            foreach (Action a in pending) a();

            DateTime now = DateTime.UtcNow;
            foreach (Client c in snapshot())
            {
                foreach (StreamRequest s in c.Streams.ToArray())
                {
                    if (now > s.Expires) { c.Streams.Remove(s); continue; }
                    if (now < s.NextFrame) continue;
                    s.NextFrame = now + TimeSpan.FromSeconds(1.0 / Math.Max(1, (int)s.Fps));
                    CitpImage image = m_device.GetVideoSourceFrame(s.SourceId, s.Request);
                    if (image?.Data == null || image.Data.Length > ushort.MaxValue) continue;
                    var w = msex("StFr", c.MsexMajor, c.MsexMinor);
                    if (atLeast(c, 1, 2)) w.Ucs1(m_device.Uuid.ToString("D"));
                    w.U16(s.SourceId);
                    w.Cookie(formatCookie(s.Request.Format));
                    w.U16(image.ActualWidth);
                    w.U16(image.ActualHeight);
                    w.U16(image.Data.Length);
                    w.Bytes(image.Data);
                    multicast(w.ToArray());
                }
            }
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            foreach (Client c in snapshot()) drop(c);
            m_listener?.Stop();
            m_udp?.Dispose();
        }

        private void receive(Client c)
        {
            NetworkStream stream = c.Tcp.GetStream();
            if (c.Tcp.Client.Poll(0, SelectMode.SelectRead) && c.Tcp.Available == 0)
            {
                drop(c);   // orderly close by the console
                return;
            }
            byte[] chunk = new byte[8192];
            while (c.Tcp.Available > 0)
            {
                int n = stream.Read(chunk, 0, chunk.Length);
                if (n <= 0) { drop(c); return; }
                c.Buffer.AddRange(new ArraySegment<byte>(chunk, 0, n));
            }

            while (c.Buffer.Count >= HeaderLength)
            {
                byte[] head = c.Buffer.GetRange(0, HeaderLength).ToArray();
                if (Encoding.ASCII.GetString(head, 0, 4) != "CITP") { drop(c); return; }   // lost framing
                int size = BitConverter.ToInt32(head, 8);
                if (size < HeaderLength) { drop(c); return; }
                if (c.Buffer.Count < size) break;
                byte[] message = c.Buffer.GetRange(0, size).ToArray();
                c.Buffer.RemoveRange(0, size);
                if (Encoding.ASCII.GetString(message, 16, 4) == "MSEX" && size >= HeaderLength + 6)
                    handleMsex(c, message);
            }
        }

        private void handleMsex(Client c, byte[] message)
        {
            byte major = message[20];
            byte minor = message[21];
            string type = Encoding.ASCII.GetString(message, 22, 4);
            var r = new CitpReader(message, 26);
            if (type != "CInf")
            {
                c.MsexMajor = major;
                c.MsexMinor = minor;
            }
            c.HasSpoken = true;

            try
            {
                switch (type)
                {
                    case "CInf": clientInformation(c, r); break;
                    case "GELI": elementLibraryInformation(c, r); break;
                    case "GEIn": elementInformation(c, r); break;
                    case "GETh": elementThumbnails(c, r); break;
                    case "GVSr" when m_serveVideoStreams: videoSources(c); break;
                    case "RqSt" when m_serveVideoStreams: requestStream(c, r); break;
                    default: nack(c, type); break;
                }
            }
            catch (InvalidDataException)
            {
                nack(c, type);   // a request shorter than its fields
            }
        }

        /// <summary>CInf lists the MSEX versions the console speaks; the server answers in the highest both know.</summary>
        private void clientInformation(Client c, CitpReader r)
        {
            int count = r.U8();
            int best = 0x0100;
            for (int i = 0; i < count; i++)
            {
                int v = r.U16();   // major in the high byte, minor in the low byte
                if (v <= 0x0102 && v > best) best = v;
            }
            c.MsexMajor = (byte)(best >> 8);
            c.MsexMinor = (byte)(best & 0xFF);
            send(c, serverInformation(c.MsexMajor, c.MsexMinor));
        }

        private byte[] serverInformation(byte major, byte minor)
        {
            var w = msex("SInf", major, minor);
            bool v12 = major == 1 && minor >= 2;
            if (v12) w.Ucs1(m_device.Uuid.ToString("D"));
            w.Ucs2(m_device.ProductName);
            w.U8(m_device.ProductVersionMajor);
            w.U8(m_device.ProductVersionMinor);
            if (v12)
            {
                w.U8(m_device.ProductVersionBugfix);
                w.U8(3);
                w.U16(0x0100); w.U16(0x0101); w.U16(0x0102);
                w.U16(1 << ((int)MsexLibraryType.MEDIA - 1));
                List<MsexImageFormat> formats = (m_device.SupportedThumbnailFormats ?? Enumerable.Empty<MsexImageFormat>()).Distinct().ToList();
                w.U8(formats.Count);
                foreach (MsexImageFormat f in formats) w.Cookie(formatCookie(f));
                w.U8(m_serveVideoStreams ? formats.Count : 0);
                if (m_serveVideoStreams) foreach (MsexImageFormat f in formats) w.Cookie(formatCookie(f));
            }
            List<ICitpMediaServerLayer> layers = layerList();
            w.U8(layers.Count);
            foreach (ICitpMediaServerLayer l in layers) w.Ucs1(l.DmxSource.ToString());
            return w.ToArray();
        }

        private byte[] layerStatus(byte major, byte minor)
        {
            var w = msex("LSta", major, minor);
            List<ICitpMediaServerLayer> layers = layerList();
            w.U8(layers.Count);
            for (int i = 0; i < layers.Count; i++)
            {
                ICitpMediaServerLayer l = layers[i];
                w.U8(i);
                w.U8(l.PhysicalOutput);
                if (major == 1 && minor == 0)
                {
                    w.U8(l.MediaLibraryIndex);
                }
                else
                {
                    w.U8((int)l.MediaLibraryType);
                    w.LibraryId(l.MediaLibraryId);
                }
                w.U8(l.MediaIndex);
                w.Ucs2(l.MediaName);
                w.U32(l.MediaFrame);
                w.U32(l.MediaNumFrames);
                w.U8(l.MediaFps);
                w.U32((uint)l.LayerStatusFlags);
            }
            return w.ToArray();
        }

        private void elementLibraryInformation(Client c, CitpReader r)
        {
            var type = (MsexLibraryType)r.U8();
            MsexLibraryId? parent = null;
            if (atLeast(c, 1, 1)) parent = r.LibraryId();
            int count = atLeast(c, 1, 2) ? r.U16() : r.U8();
            List<byte> numbers = r.U8List(count);

            List<CitpElementLibraryInformation> libraries = m_device.GetElementLibraryInformation(type, parent, numbers).ToList();
            var w = msex("ELIn", c.MsexMajor, c.MsexMinor);
            w.U8((int)type);
            if (atLeast(c, 1, 2)) w.U16(libraries.Count); else w.U8(libraries.Count);
            foreach (CitpElementLibraryInformation l in libraries)
            {
                if (atLeast(c, 1, 1)) w.LibraryId(l.Id); else w.U8(l.Number);
                if (atLeast(c, 1, 2)) w.U32(l.SerialNumber);
                w.U8(l.DmxRangeMin);
                w.U8(l.DmxRangeMax);
                w.Ucs2(l.Name);
                if (atLeast(c, 1, 2)) w.U16(l.LibraryCount);
                else if (atLeast(c, 1, 1)) w.U8(l.LibraryCount);
                if (atLeast(c, 1, 2)) w.U16(l.ElementCount); else w.U8(l.ElementCount);
            }
            send(c, w.ToArray());
        }

        private void elementInformation(Client c, CitpReader r)
        {
            var type = (MsexLibraryType)r.U8();
            MsexId id = readMsexId(c, r);
            int count = atLeast(c, 1, 2) ? r.U16() : r.U8();
            List<byte> numbers = r.U8List(count);
            // Only media libraries are served; effects and generic elements get a NACK.
            if (type != MsexLibraryType.MEDIA) { nack(c, "GEIn"); return; }

            List<CitpMediaInformation> elements = m_device.GetMediaElementInformation(id, numbers).ToList();
            var w = msex("MEIn", c.MsexMajor, c.MsexMinor);
            writeMsexId(c, w, id);
            if (atLeast(c, 1, 2)) w.U16(elements.Count); else w.U8(elements.Count);
            foreach (CitpMediaInformation e in elements)
            {
                w.U8(e.ElementNumber);
                if (atLeast(c, 1, 2)) w.U32(e.SerialNumber);
                w.U8(e.DmxRangeMin);
                w.U8(e.DmxRangeMax);
                w.Ucs2(e.Name);
                w.U64((ulong)Math.Max(0, new DateTimeOffset(e.MediaVersionTimestamp).ToUnixTimeSeconds()));
                w.U16(e.MediaWidth);
                w.U16(e.MediaHeight);
                w.U32(e.MediaLength);
                w.U8(e.MediaFps);
            }
            send(c, w.ToArray());
        }

        /// <summary>GETh is answered later, from ProcessStreamRequestsAsync, since making thumbnails can be slow.</summary>
        private void elementThumbnails(Client c, CitpReader r)
        {
            MsexImageFormat? format = parseFormat(r.Cookie());
            int width = r.U16();
            int height = r.U16();
            byte flags = r.U8();
            var type = (MsexLibraryType)r.U8();
            MsexId id = readMsexId(c, r);
            int count = atLeast(c, 1, 2) ? r.U16() : r.U8();
            List<byte> numbers = r.U8List(count);
            if (format == null) { nack(c, "GETh"); return; }

            var request = new CitpImageRequest(width, height, format.Value, (flags & 0x01) != 0, format == MsexImageFormat.BMP && !atLeast(c, 1, 2));
            lock (m_pendingImageRequests)
            {
                m_pendingImageRequests.Add(() =>
                {
                    foreach (Tuple<byte, CitpImage> t in m_device.GetElementThumbnails(request, type, id, numbers))
                    {
                        CitpImage image = t.Item2;
                        if (image?.Data == null || image.Data.Length > ushort.MaxValue) continue;
                        var w = msex("EThn", c.MsexMajor, c.MsexMinor);
                        w.U8((int)type);
                        writeMsexId(c, w, id);
                        w.U8(t.Item1);
                        w.Cookie(formatCookie(request.Format));
                        w.U16(image.ActualWidth);
                        w.U16(image.ActualHeight);
                        w.U16(image.Data.Length);
                        w.Bytes(image.Data);
                        send(c, w.ToArray());
                    }
                });
            }
        }

        private void videoSources(Client c)
        {
            List<CitpVideoSourceInformation> sources = (m_device.VideoSources?.Values ?? Enumerable.Empty<CitpVideoSourceInformation>()).ToList();
            var w = msex("VSrc", c.MsexMajor, c.MsexMinor);
            w.U16(sources.Count);
            foreach (CitpVideoSourceInformation s in sources)
            {
                w.U16(s.SourceIdentifier);
                w.Ucs2(s.SourceName);
                w.U8(s.PhysicalOutput);
                w.U8(s.LayerNumber);
                w.U16((int)s.Flags);
                w.U16(s.Width);
                w.U16(s.Height);
            }
            send(c, w.ToArray());
        }

        private void requestStream(Client c, CitpReader r)
        {
            int source = r.U16();
            MsexImageFormat? format = parseFormat(r.Cookie());
            int width = r.U16();
            int height = r.U16();
            byte fps = r.U8();
            byte timeout = r.U8();
            if (format == null) { nack(c, "RqSt"); return; }

            c.Streams.RemoveAll(s => s.SourceId == source && s.Request.Format == format && s.Request.FrameWidth == width && s.Request.FrameHeight == height);
            c.Streams.Add(new StreamRequest
            {
                SourceId = source,
                Request = new CitpImageRequest(width, height, format.Value, true, format == MsexImageFormat.BMP && !atLeast(c, 1, 2)),
                Fps = fps,
                Expires = DateTime.UtcNow + TimeSpan.FromSeconds(Math.Max((int)timeout, 1)),
            });
        }

        private void nack(Client c, string receivedType)
        {
            var w = msex("Nack", c.MsexMajor, c.MsexMinor);
            w.Cookie(receivedType);
            send(c, w.ToArray());
        }

        private void announce()
        {
            var w = new CitpWriter("PINF");
            w.Cookie("PLoc");
            w.U16(TcpPort);
            w.Ucs1("MediaServer");
            w.Ucs1(m_device.PeerName ?? m_device.ProductName ?? "");
            w.Ucs1(Status);
            multicast(w.ToArray());
        }

        private void multicast(byte[] data)
        {
            // Announcements are best effort: a network without a multicast route must not stop the TCP service.
            try { m_udp.Send(data, data.Length, new IPEndPoint(s_multicastAddress, CitpPort)); }
            catch (SocketException) { }
            if (m_useLegacyMulticastAddress)
            {
                try { m_udp.Send(data, data.Length, new IPEndPoint(s_legacyMulticastAddress, CitpPort)); }
                catch (SocketException) { }
            }
        }

        private void send(Client c, byte[] data)
        {
            try
            {
                lock (c) c.Tcp.GetStream().Write(data, 0, data.Length);
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                drop(c);
            }
        }

        private void drop(Client c)
        {
            lock (m_clients) m_clients.Remove(c);
            try { c.Tcp.Close(); } catch { }
        }

        private List<Client> snapshot()
        {
            lock (m_clients) return new List<Client>(m_clients);
        }

        private List<ICitpMediaServerLayer> layerList()
        {
            return (m_device.Layers ?? Enumerable.Empty<ICitpMediaServerLayer>()).ToList();
        }

        private static CitpWriter msex(string type, byte major, byte minor)
        {
            var w = new CitpWriter("MSEX");
            w.U8(major);
            w.U8(minor);
            w.Cookie(type);
            return w;
        }

        private static bool atLeast(Client c, int major, int minor)
        {
            return c.MsexMajor > major || (c.MsexMajor == major && c.MsexMinor >= minor);
        }

        private static MsexId readMsexId(Client c, CitpReader r)
        {
            return atLeast(c, 1, 1) ? new MsexId(r.LibraryId()) : new MsexId(r.U8());
        }

        private static void writeMsexId(Client c, CitpWriter w, MsexId id)
        {
            if (atLeast(c, 1, 1)) w.LibraryId(id.LibraryId ?? new MsexLibraryId(0, id.LibraryNumber ?? 0, 0, 0));
            else w.U8(id.LibraryNumber ?? id.LibraryId?.SubLevel1 ?? 0);
        }

        private static string formatCookie(MsexImageFormat format)
        {
            switch (format)
            {
                case MsexImageFormat.JPEG: return "JPEG";
                case MsexImageFormat.PNG: return "PNG ";
                default: return "RGB8";
            }
        }

        private static MsexImageFormat? parseFormat(string cookie)
        {
            switch (cookie)
            {
                case "RGB8": return MsexImageFormat.BMP;
                case "JPEG": return MsexImageFormat.JPEG;
                case "PNG ": return MsexImageFormat.PNG;
                default: return null;
            }
        }

        private sealed class Client
        {
            public Client(TcpClient tcp)
            {
                Tcp = tcp;
            }

            public readonly TcpClient Tcp;
            public readonly List<byte> Buffer = new List<byte>();
            public readonly List<StreamRequest> Streams = new List<StreamRequest>();
            public byte MsexMajor = 1;
            public byte MsexMinor;
            public bool HasSpoken;
        }

        private sealed class StreamRequest
        {
            public int SourceId;
            public CitpImageRequest Request;
            public byte Fps;
            public DateTime Expires;
            public DateTime NextFrame;
        }
    }
}
