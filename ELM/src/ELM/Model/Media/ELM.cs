/*
 * Declares the contracts and value types that other code implements or consumes, spread across
 * several namespaces: output and licence capping, LED pixel writing, per-universe packet routing
 * and sending, transport primitives, remote-access constants and identity types, rendering and
 * view enums, and interop structs for ASIO timing. No behaviour lives here except constant values,
 * enum numbering and struct layout. On OutputServer, buildPacket writes into a caller-supplied
 * byte array and returns an int, and sendPacket takes such an array together with a length.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Xml;

namespace ELM.Model.Output
{
    using ELM.Model.Output.Transport;

    /// <summary>
    /// Licence-enforcement surface of an output target: report how many universes are in use, blank
    /// all of them, cap output to a given count, and clear the cap markers. It is internal, so only
    /// this assembly can implement or call it.
    /// </summary>
    internal interface ILicenceOutputTarget
    {
        int NbUniversesInUse();

        void blackoutAllUniverses();

        void capUniverseOutput(int maxUniverses);

        void clearLicenceCapMarks();
    }

    /// <summary>
    /// Writes already-evaluated 8-bit pixels into output buffers.
    /// </summary>
    public interface LEDWriter
    {
        /// <summary>
        /// Addresses and pixels arrive as ReadOnlySpan views, so callers can pass slices of larger
        /// arrays without copying and the writer cannot modify them.
        /// </summary>
        void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<ELM.Model.Constants.RGB> pixels);
        /// <summary>
        /// Callers can test this before choosing the overload below, which additionally takes
        /// per-channel float multipliers.
        /// </summary>
        bool SupportColorMult { get; }
        void write(UniverseBuffer[] buffers, ReadOnlySpan<DMXAddress> addresses, ReadOnlySpan<ELM.Model.Constants.RGB> pixels,
                   float redMult, float greenMult, float blueMult);
    }

    /// <summary>
    /// Public members form the visible surface. The members marked internal can only be implemented
    /// and called from inside this assembly.
    /// </summary>
    public interface OutputServer
    {
        int FirstUniverseDisplayOffset { get; }
        int FirstOutputUniverseOffset { get; }
        /// <summary>Default IP for new SACN destinations.</summary>
        string DefaultOutputIP { get; }
        SubsystemStatus Status { get; }
        void retryOnErrors();

        /// <summary>
        /// The route is passed by ref, so the method can fill the caller's own OutputRoute struct
        /// in place, and the bool reports whether it did.
        /// </summary>
        internal bool tryGetRoute(OutputManager.UniverseOutputConfig config, ref OutputRoute route);
        internal int buildPacket(OutputManager.UniverseOutputConfig config, UniverseBuffer buffer, byte[] packet);
        internal void sendPacket(OutputManager.UniverseOutputConfig config, byte[] packet, int length);
        internal ISyncSource SyncSource { get; }
    }
}
namespace ELM.Model.Output.Transport
{
    /// <summary>
    /// Mutable struct with public fields, so assignment copies it. The Fanout array is a reference,
    /// so every copy shares the same array instance.
    /// </summary>
    internal struct OutputRoute
    {
        public string CardKey;
        public string CardLabel;
        public IDatagramSender Sender;
        public System.Net.SocketAddress Destination;
        public System.Net.SocketAddress[] Fanout;
    }

    internal interface IDatagramSender
    {
        void Send(byte[] datagram, int length, System.Net.SocketAddress destination);
    }

    /// <summary>
    /// The same tag object is passed to Write, OnWritten and OnError, which lets an implementation
    /// match a completion or failure to the Write call that started it.
    /// </summary>
    internal interface IPacketSource
    {
        int Write(object tag, byte[] destination);
        void OnWritten(object tag, byte[] destination, int written);
        void OnError(object tag, System.Exception error);
    }

    internal interface ISyncSource
    {
        void Sync(string card);
    }
}

namespace ELM.Model.RemoteAccess
{
    public enum PortalAddressKind { PhysicalAdapter, VirtualAdapter, MachineName, Loopback }

    /// <summary>
    /// Because these are const, their values are compiled into every caller. Changing one means
    /// rebuilding any assembly that references it.
    /// </summary>
    public static class ServiceEventTopics
    {
        public const string DevicesChanged = "devices-changed";
        public const string GatewaysChanged = "gateways-changed";
        public const string Alert = "alert";
        public const string MonitoringStatus = "monitoring-status";
        public const string QueueChanged = "queue-changed";
    }

    public enum TlsCertificateMode
    {
        AutoSelfSigned,
        PfxFile,
        PemFile,
        StoreThumbprint
    }
}

namespace ELM.Model.RemoteAccess.Audit
{
    /// <summary>
    /// The action vocabulary for the service audit trail.
    /// </summary>
    public static class ServiceAuditActions
    {
        // Authentication.
        public const string LoginSuccess = "auth.login";
        /// <summary>
        /// Action strings follow an area.action pattern with the auth, rdm, sentry and dm prefixes.
        /// A new action should keep a unique string under one of these prefixes.
        /// </summary>
        public const string LoginFailure = "auth.login-failed";
        public const string LoginThrottled = "auth.throttled";
        public const string Logout = "auth.logout";
        public const string SessionRevoked = "auth.session-revoked";

        // RDM.
        public const string RdmIdentify = "rdm.identify";
        public const string RdmIdentifyStopAll = "rdm.identify-stop-all";
        public const string RdmSetAddress = "rdm.set-address";

        /// <summary>
        /// Forced discovery and quiet refresh each have a separate refused or throttled string, so
        /// those outcomes get their own audit action.
        /// </summary>
        public const string ForceDiscovery = "rdm.force-discovery";

        public const string ForceDiscoveryRefused = "rdm.force-discovery-refused";

        public const string QuietRefresh = "rdm.quiet-refresh";

        public const string QuietRefreshThrottled = "rdm.quiet-refresh-throttled";

        // Sentry.
        public const string RuleCreate = "sentry.rule-create";
        public const string RuleUpdate = "sentry.rule-update";
        public const string RuleDelete = "sentry.rule-delete";
        public const string AlertAcknowledge = "sentry.alert-ack";

        // Device manager.
        public const string DeviceConfigApply = "dm.config-apply";
        public const string DeviceBulkApply = "dm.bulk-apply";
        public const string DeviceRename = "dm.rename";
        public const string DeviceIdentify = "dm.identify";
    }
}

namespace ELM.Model.RemoteAccess.Identity
{
    /// <summary>
    /// Viewer is the first member (0), so default(ServiceRole) and any unset field of this type
    /// read as Viewer.
    /// </summary>
    public enum ServiceRole { Viewer, Operator }

    public interface IServiceSecretProtector
    {
        byte[] Protect(byte[] plain);
        byte[] Unprotect(byte[] protectedBytes);
    }

    /// <summary>
    /// Success has the value 0, so default(AuthResult) reads as Success.
    /// </summary>
    public enum AuthResult { Success, UnknownUser, WrongPassword, Disabled }
}

namespace ELM.Model.RemoteAccess.Storage
{
    public interface ITimestampedRecord
    {
        /// <summary>
        /// The timestamp is settable, so code handling any ITimestampedRecord can assign it as well
        /// as read it.
        /// </summary>
        System.DateTime TimestampUtc { get; set; }
    }
}

namespace ELM.Model.Rendering
{
    public enum RenderBackendKind
    {
        Cpu,
        Gpu
    }

    internal interface IStageWorkRunner
    {
        /// <summary>
        /// Reports the runner's worker count. Run takes one StageWorkBatch per call.
        /// </summary>
        int Workers { get; }
        void Run(StageWorkBatch batch);
    }
}

namespace ELM.ViewModel.DeviceManager
{
    /// <summary>Which view fills the per-project pane.</summary>
    public enum ProjectPaneMode
    {
        Details,
        Link,
        Review,
        Manual
    }

    public enum ManualCheckKind
    {
        Ok,
        Bad,
        Unknown
    }

    public enum AddressingMode
    {
        LeaveAlone,
        Static,
        Dhcp
    }
}
namespace ELM.ViewModel.Devices
{
    public enum DeviceGrouping
    {
        None,
        Gateway,
        Manufacturer,
        Model,
        Port
    }

    public enum QueueStatusFilter
    {
        All,
        Pending,
        Running,
        Succeeded,
        Failed,
        Cancelled
    }
}
namespace ELM.View
{
    public enum ERunAtStartupMode
    {
        normal,
        minimized,
        live,
    }

    public interface KeyboardHandler
    {
        bool onKeyDown(KeyEventArgs e);
    }
}
namespace ELM.View.Config
{
    public enum ServiceUserWindowMode { AddUser, SetPassword, EditServices }
}
namespace ELM.View.Devices
{
    public interface IInventoryTestWindow
    {
        void ApplyTestState(string filter, string group);
    }
}

namespace ELM.View.Sentry
{
    public interface ISentryTestWindow
    {
        void ApplyTestState(string filter, string group);
    }
}

namespace ELM.View.Stage
{
    public enum PixelDesignerImportTarget { Ask, NewShow }
}

namespace NAudio.Wave.Asio2
{
    /// <summary>
    /// nint is pointer-sized, so each array element holds one native buffer address per channel.
    /// </summary>
    public delegate void AsioFillBufferCallback(nint[] inputChannels, nint[] outputChannels);

    /// <summary>
    /// Bits can be OR-ed together, for example kTcValid | kTcRunning = 1 | 2 = 3. kTcSpeedValid is
    /// 1 &lt;&lt; 8 = 256, which leaves bits 5 to 7 unused.
    /// </summary>
    [Flags]
    internal enum AsioTimeCodeFlags
    {
        kTcValid = 1,
        kTcRunning = 1 << 1,
        kTcReverse = 1 << 2,
        kTcOnspeed = 1 << 3,
        kTcStill = 1 << 4,
        kTcSpeedValid = 1 << 8
    }

    [Flags]
    internal enum AsioTimeInfoFlags
    {
        /// <summary>
        /// Combinable bits, for example kSystemTimeValid | kSampleRateValid = 1 | 4 = 5.
        /// </summary>
        kSystemTimeValid = 1,
        kSamplePositionValid = 1 << 1,
        kSampleRateValid = 1 << 2,
        kSpeedValid = 1 << 3,

        kSampleRateChanged = 1 << 4,
        kClockSourceChanged = 1 << 5

    }

    /// <summary>
    /// Pack = 4 caps field alignment at 4 bytes, so double fields are not padded to 8-byte
    /// boundaries. With the four leading ints taking 16 bytes, timeInfo starts at offset 16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct AsioTime// reserve + align to 32 bytes
    {
        public int reserved1;
        public int reserved2;
        public int reserved3;
        public int reserved4;
        public AsioTimeInfo timeInfo;
        public AsioTimeCode timeCode;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct AsioTimeInfo
    {
        public double speed;
        public Asio.Asio64Bit systemTime;
        public Asio.Asio64Bit samplePosition;
        public double sampleRate;
        public AsioTimeInfoFlags flags;

        /// <summary>
        /// ByValTStr marshals the string inline as a fixed 12-character buffer. Under the default
        /// Ansi charset for structs, that is 12 bytes of the struct.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 12)]
        public string reserved;

    }
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct AsioTimeCode
    {
        public double speed;
        public Asio.Asio64Bit timeCodeSamples;
        public AsioTimeCodeFlags flags;
        /// <summary>
        /// Marshalled inline as a fixed 64-character buffer, which fixes the struct's size
        /// regardless of the managed string's length.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string future;
    }
}
