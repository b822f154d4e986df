using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using ELM.Licensing;
using ELM.Licensing.Demo;
using ELM.Licensing.Hardware;
using ELM.Licensing.Server;
using ELM.Licensing.Tokens;
using ELM.Licensing.Verification;

namespace ELM.Model.Licence
{
    public class LicenceManager
    {
        #region Members

        private SystemInfo m_systemInfo;
        private Licence m_licence;

        private readonly LicenseService m_service;
        private readonly DemoNagScheduler m_nag;
        private readonly IHardwareIdProvider m_hwid;
        private readonly LicenseActivation? m_activation;
        private readonly IClock m_clock;
        private LicenseStatus m_prevStatus;
        private bool m_changeBaselineSet;

        /// <summary>
        /// Shared by every manager so sockets are reused; the 15-second timeout applies to all
        /// activation calls.
        /// </summary>
        private static readonly HttpClient s_http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        private bool m_isMaxLedsReached;
        private readonly SubsystemStatus m_status = new SubsystemStatus();
        #endregion

        #region Events
        public delegate void LicenceChangeHandler(Licence licence);
        #endregion

        #region ctor

        /// <summary>
        /// Production ctor. Wires the licensing stack with the default endpoint configuration.
        /// </summary>
        public LicenceManager(SystemInfo systemInfo, LicenseEdition edition = LicenseEdition.Desktop)
            : this(systemInfo, BabylonConfig.Default(), client: null, edition: edition)
        {
        }

        /// <summary>
        /// Configurable ctor. When <paramref name="endpointConfig"/> yields no endpoint, online
        /// activation stays off. <paramref name="client"/>, when supplied, overrides the client
        /// that would be built from the endpoint.
        /// </summary>
        internal LicenceManager(
            SystemInfo systemInfo,
            BabylonConfig endpointConfig,
            IBabylonClient? client,
            LicenseEdition edition = LicenseEdition.Desktop)
        {
            m_systemInfo = systemInfo;
            m_licence = new FullLicence();

            m_clock = new SystemClock();
            var dpapiHardware = new DpapiHardwareIdStore();
            m_hwid = new CachingHardwareIdProvider(new DeviceIdHardwareIdProvider(), dpapiHardware);

            var verifier = new LicenseVerifier(
                ElmxSigningKeys.CreateStore(),
                m_clock,
                new DpapiMonotonicTimeStore());

            m_service = new LicenseService(
                new FileTokenStore(),
                m_hwid,
                verifier,
                m_clock,
                buildDemoPolicy(),
                edition);

            m_nag = new DemoNagScheduler(m_service.DemoPolicy, m_clock.UtcNow);

            // Baseline before subscribing; changes are only classified after load().
            m_prevStatus = m_service.Current;
            m_service.StatusChanged += onServiceStatusChanged;

            BabylonEndpoint? endpoint = endpointConfig.ToEndpoint();
            if (endpoint is not null)
            {
                // A supplied client takes priority, but only when the config yields an endpoint;
                // without one, the client is ignored and activation stays off.
                var babylonClient = client ?? new BabylonClient(s_http, endpoint);
                m_activation = new LicenseActivation(babylonClient, m_service, m_hwid);
            }
        }

        /// <summary>
        /// Default demo policy.
        /// </summary>
        private static DemoPolicy buildDemoPolicy()
        {
            return new DemoPolicy();
        }
        #endregion

        #region Properties
        /// <summary>
        /// Returns a new empty list on every get; items added to it are not kept.
        /// </summary>
        public List<TimeLicence> Licences
        {
            get
            {
                return new List<TimeLicence>();
            }
        }

        public event EventHandler<long>? MaxUniversesChanged;

        public event LicenceChangeHandler LicenceChange;

        public event EventHandler<bool>? IsMaxLedsReachedChanged;

        public long MaxUniverses
        {
            get
            {
                return m_service.Current.MaxDmxUniverses;
            }
        }

        #endregion

        #region public methods

        public bool isLicenceStartingAt(DateTime date)
        {
            return false;
        }

        public void stop()
        {
        }

        public string LicenseDirectory
        {
            get { return SystemInfo.getDataDirectory(); }
        }

        public SubsystemStatus Status
        {
            get { return m_status; }
        }
        public void load()
        {
            // Evaluate so CurrentStatus is populated before any reader queries it.
            m_service.Evaluate();
            // Re-baseline the change tracker so a token loaded at startup doesn't
            // register as a transition.
            m_prevStatus = m_service.Current;
            m_changeBaselineSet = true;
        }

        #region Licensing

        /// <summary>
        /// Raised whenever the licensing service reports a new status; the argument is
        /// the new status snapshot.
        /// </summary>
        public event EventHandler<LicenseStatus>? LicenseStatusChanged;

        /// <summary>
        /// Raised when the launch sync reports that the bound licence has been revoked.
        /// </summary>
        public event EventHandler? LicenseRevoked;

        /// <summary>
        /// Classification of the most recent recognised <see cref="LicenseStatus"/>
        /// transition, or <see cref="LicenseChangeKind.None"/> if none has occurred yet.
        /// It is updated before <see cref="LicenseStatusChanged"/> fires.
        /// </summary>
        public LicenseChangeKind LastChangeKind { get; private set; } = LicenseChangeKind.None;

        /// <summary>
        /// Classification of the current status snapshot, recomputed on every
        /// evaluation (<see cref="LicenseChangeKind.None"/> when the evaluation was
        /// not a recognised transition).
        /// </summary>
        public LicenseChangeKind CurrentChangeKind { get; private set; } = LicenseChangeKind.None;

        /// <summary>
        /// UTC timestamp of the evaluation that recognised <see cref="LastChangeKind"/>,
        /// or null while no change has been recognised.
        /// </summary>
        public DateTimeOffset? LastChangeAtUtc { get; private set; }

        private void onServiceStatusChanged(object? sender, LicenseStatus e)
        {
            var kind = LicenseChangeKind.None;
            // Until load() sets the baseline, transitions are tracked but never classified, so
            // startup token loading does not count as a change.
            if (m_changeBaselineSet)
            {
                kind = LicenseChangeClassifier.Classify(m_prevStatus, e);
                if (kind != LicenseChangeKind.None)
                {
                    // LastChangeKind and LastChangeAtUtc change only on a recognised transition,
                    // while CurrentChangeKind is reset on every event.
                    LastChangeKind = kind;
                    LastChangeAtUtc = m_clock.UtcNow;
                }
            }
            // The baseline always moves forward, so each event is compared with the one just
            // before it, even before classification starts.
            m_prevStatus = e;
            CurrentChangeKind = kind;
            // Raised after the change fields are updated, so handlers see the classification for
            // this status.
            LicenseStatusChanged?.Invoke(this, e);
        }

        /// <summary>Current licence status.</summary>
        public LicenseStatus CurrentStatus => m_service.Current;

        /// <summary>
        /// Edition the licensing service runs as.
        /// </summary>
        public LicenseEdition Edition => m_service.Edition;

        /// <summary>True while a demo blackout should suppress output.</summary>
        [ELM.Licensing.Integrity.EnforcementAnchor]
        public bool IsDemoBlackoutActive => m_service.Current.IsDemo &&
            m_nag.ShouldShow(DateTimeOffset.UtcNow);

        /// <summary>
        /// Imports the licence token a file holds, verified as every token is; returns how many
        /// licences were imported (0 when the token is refused).
        /// </summary>
        public int importFile(string file)
        {
            return ImportToken(System.IO.File.ReadAllText(file).Trim()).IsValid ? 1 : 0;
        }

        public bool HasLicenceFile
        {
            get { return false; }
        }

        public void export(string file)
        {

        }

        public void deleteAndClearErrors()
        {
            Status.clear();
        }
        #endregion

        #region Licensing properties

        /// <summary>
        /// Stable machine identifier used for token device binding.
        /// </summary>
        public string MachineId => m_hwid.GetHardwareId();

        /// <summary>Grace window in days when offline.</summary>
        public int OfflineGraceDays => 30;

        /// <summary>
        /// Verifies and installs an offline licence token.
        /// </summary>
        public ELM.Licensing.Verification.LicenseVerificationResult ImportToken(string rawToken)
        {
            return m_service.AcceptToken(rawToken);
        }

        /// <summary>Drop the installed token and return to demo state.</summary>
        public void ClearLicence() => m_service.Clear();

        #region Online activation

        /// <summary>
        /// Whether this build has an activation endpoint configured.
        /// </summary>
        public bool CanActivateOnline => m_activation is not null;

        /// <summary>
        /// Activate this machine by purchase code + email.
        ///
        /// Throws <see cref="InvalidOperationException"/> if the endpoint isn't configured —
        /// callers should check <see cref="CanActivateOnline"/> first.
        /// </summary>
        public Task<ActivationOutcome> ActivateVoucherAsync(string voucherCode, string email, CancellationToken ct = default)
        {
            // Unlike Refresh and Deactivate, which return NotActivated, activation throws when no
            // endpoint is configured.
            if (m_activation is null)
                throw new InvalidOperationException("Online activation is not configured for this build.");
            return m_activation.ActivateAsync(voucherCode, email, null, ct);
        }

        /// <summary>
        /// On-demand refresh of the bound licence token. When no activation is
        /// configured, returns <see cref="RefreshStatus.NotActivated"/>.
        /// </summary>
        public Task<RefreshOutcome> RefreshAsync(CancellationToken ct = default)
            => m_activation?.RefreshAsync(ct)
               ?? Task.FromResult(new RefreshOutcome { Status = RefreshStatus.NotActivated });

        /// <summary>
        /// True when there's an active licence to release — false during demo and
        /// when no activation endpoint is configured.
        /// </summary>
        public bool CanDeactivate => m_activation is not null && CurrentStatus.IsLicensed;

        /// <summary>
        /// Release this machine's activation. Returns
        /// <see cref="DeactivateStatus.NotActivated"/> when no activation is configured.
        /// </summary>
        public Task<DeactivateOutcome> DeactivateThisComputerAsync(CancellationToken ct = default)
            => m_activation?.DeactivateAsync(ct)
               ?? Task.FromResult(new DeactivateOutcome { Status = DeactivateStatus.NotActivated });

        #endregion

        /// <summary>
        /// Starts a background sync with the activation server; no-op when no
        /// endpoint is configured. Call it after <see cref="load"/>.
        /// </summary>
        public void BeginLaunchSync()
        {
            if (m_activation is null) return;
            // Fire and forget: the task is discarded, so failures surface only through the catch
            // inside RunLaunchSyncAsync.
            _ = Task.Run(RunLaunchSyncAsync);
        }

        internal async Task RunLaunchSyncAsync()
        {
            try
            {
                var outcome = await RefreshAsync().ConfigureAwait(false);
                if (outcome.Status == RefreshStatus.Revoked)
                    LicenseRevoked?.Invoke(this, EventArgs.Empty);
            }
            catch
            {
                // Silent — never crash the host app over a launch-sync issue.
            }
        }

        /// <summary>
        /// The licence object read by the rest of the application.
        /// </summary>
        public Licence Licence => m_licence;

        public bool IsMaxLedsReached
        {
            get
            { 
                return m_isMaxLedsReached; 
            }
            set 
            {
                // Skips the event when the value does not change, so listeners see only real
                // transitions.
                if (m_isMaxLedsReached == value)
                    return;

                m_isMaxLedsReached = value;
                IsMaxLedsReachedChanged?.Invoke(this, value);
            }
        }
        public SystemInfo SystemInfo
        {
            get { return m_systemInfo; }
        }
        public bool canWriteLicenseFile(out string msg)
        {
            msg = "";
            return true;
        }

        #endregion


        #endregion
    }
}
