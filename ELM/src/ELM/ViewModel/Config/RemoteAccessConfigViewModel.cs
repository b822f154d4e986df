/*
 * Keeps the remote access settings page and the console's remote access model in step. On
 * construction and on each reload, it copies the stored config into observable properties, service
 * rows, user and session lists and a status block. Property change hooks write edits straight
 * back: some only save, others save and then restart the server. A suppression flag stops the
 * reload itself from saving. User actions go to the user store, and a change to a user's role,
 * disabled state, password or existence also drops that user's sessions. Status, reachable
 * addresses and the certificate fingerprint are read from the running server on each refresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELM.Model;
using ELM.Model.RemoteAccess;
using ELM.Model.RemoteAccess.Identity;
using ELM.Model.RemoteAccess.Tls;
using ELM.View;

namespace ELM.ViewModel.Config
{
    /// <summary>
    /// Backing view-model for the remote access section. Editable
    /// settings, the status/fingerprint display, users and sessions.
    /// </summary>
    public sealed partial class RemoteAccessConfigViewModel : ObservableObject
    {
        /// <summary>
        /// Source of the config store, server, service registry, user store and session store; the
        /// constructor guarantees it is never null.
        /// </summary>
        private readonly Model.Console m_console;
        /// <summary>
        /// True only while ReloadFromModel runs. SaveOnly and SaveAndRestart return early while it
        /// is set, so copying stored values into properties, each of which fires a change hook,
        /// neither writes back nor restarts the server once per property.
        /// </summary>
        private bool m_suppressSave;

        // --- Settings -----------------------------------------------

        [ObservableProperty]
        private bool _isEnabled;

        /// <summary>
        /// These initial values last only until the constructor's ReloadFromModel copies the stored
        /// configuration over them.
        /// </summary>
        [ObservableProperty]
        private int _port = 8443;

        [ObservableProperty]
        private int _sessionIdleMinutes = 30;

        [ObservableProperty]
        private int _auditRetentionDays = 90;

        [ObservableProperty]
        private int _alertRetentionDays = 90;

        [ObservableProperty]
        private int _sensorHistoryRetentionDays = 30;

        [ObservableProperty]
        private int _historyDiskBudgetMegabytes = 2048;

        /// <summary>
        /// Changing this raises the three mode flags below and saves with a restart.
        /// </summary>
        [ObservableProperty]
        private TlsCertificateMode _tlsMode;

        [ObservableProperty]
        private string _certPath = "";

        [ObservableProperty]
        private string _certThumbprint = "";

        // --- Status -------------------------------------------------

        [ObservableProperty]
        private string _statusText = "";

        /// <summary>
        /// Holds the running server's certificate fingerprint; it is emptied whenever the server is
        /// absent or stopped.
        /// </summary>
        [ObservableProperty]
        private string _fingerprintText = "";

        /// <summary>
        /// Follows SelectedAddress and is emptied when the server is not running.
        /// </summary>
        [ObservableProperty]
        private string _urlText = "";

        /// <summary>The address the fingerprint is read from, and the one
        /// suggested for a device's first connection.</summary>
        [ObservableProperty]
        private string _selectedAddress = "";

        /// <summary>
        /// Set from the server's LastError on each status refresh, or from a restart exception's
        /// message; HasError is derived from it.
        /// </summary>
        [ObservableProperty]
        private string _lastErrorText = "";

        /// <summary>Every address a portal can be reached at.</summary>
        public ObservableCollection<PortalAddressRow> Addresses { get; } = new();


        /// <summary>One reachable address, with its display text prebuilt.</summary>
        public sealed class PortalAddressRow
        {
            /// <summary>
            /// Builds Display from a localized format of the URL plus a note. The note is a
            /// localized label for machine-name and loopback kinds, or the adapter name for any
            /// other kind. When another kind has no adapter name, Display is just the bare URL.
            /// </summary>
            public PortalAddressRow(PortalAddress address)
            {
                Url = address.Url;
                string note = address.Kind switch
                {
                    PortalAddressKind.MachineName => string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        Localizer.T(awe.jlw(4339 - 276), awe.jlw(86351)),
                        address.Url,
                        Localizer.T(awe.jlw(86361), awe.jlw(80056))),
                    PortalAddressKind.Loopback => string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        Localizer.T(awe.jlw(4339 - 276), awe.jlw(86351)),
                        address.Url,
                        Localizer.T(awe.jlw(86385), awe.jlw(82086))),
                    _ => string.IsNullOrEmpty(address.AdapterName)
                        ? address.Url
                        : string.Format(
                            System.Globalization.CultureInfo.CurrentCulture,
                            Localizer.T(awe.jlw(4339 - 276), awe.jlw(86351)),
                            address.Url,
                            address.AdapterName),
                };
                Display = note;
            }

            public string Url { get; }
            public string Display { get; }
            /// <summary>
            /// Lets a list control bound without a template show the prebuilt text.
            /// </summary>
            public override string ToString() => Display;
        }

        /// <summary>
        /// Computed, so its change notice is raised by OnLastErrorTextChanged.
        /// </summary>
        public bool HasError => !string.IsNullOrEmpty(LastErrorText);

        // --- TLS mode-dependent controls ----------------------------

        public bool IsCertFileMode =>
            TlsMode == TlsCertificateMode.PfxFile ||
            TlsMode == TlsCertificateMode.PemFile;

        /// <summary>
        /// These flags are computed from TlsMode and are announced only through OnTlsModeChanged;
        /// PfxFile and PemFile both count as file mode.
        /// </summary>
        public bool IsCertThumbprintMode => TlsMode == TlsCertificateMode.StoreThumbprint;

        public bool IsSelfSignedMode => TlsMode == TlsCertificateMode.AutoSelfSigned;

        // --- Lists for the boxes ------------------------------------

        public sealed class TlsModeOption
        {
            public TlsModeOption(TlsCertificateMode mode, string display)
            {
                Mode = mode;
                Display = display;
            }
            public TlsCertificateMode Mode { get; }
            public string Display { get; }
        }

        /// <summary>
        /// Pairs each of the four certificate modes with localized text for the mode box; Mode is
        /// the value that goes into TlsMode.
        /// </summary>
        public IReadOnlyList<TlsModeOption> TlsModes { get; } = new TlsModeOption[]
        {
            new TlsModeOption(TlsCertificateMode.AutoSelfSigned, Localizer.T(awe.jlw(25349 + 23159), awe.jlw(75829))),
            new TlsModeOption(TlsCertificateMode.PfxFile, Localizer.T(awe.jlw(74283 + 2511), awe.jlw(77438))),
            new TlsModeOption(TlsCertificateMode.PemFile, Localizer.T(awe.jlw(72039 + 5443), awe.jlw(77403))),
            new TlsModeOption(TlsCertificateMode.StoreThumbprint, Localizer.T(awe.jlw(72039 + 5571), awe.jlw(77582))),
        };

        /// <summary>
        /// Only these two roles are offered for assignment.
        /// </summary>
        public IReadOnlyList<ServiceRole> Roles { get; } = new[]
        {
            ServiceRole.Viewer,
            ServiceRole.Operator,
        };

        /// <summary>Every service the server can host.</summary>
        public ObservableCollection<RemoteServiceRowViewModel> Services { get; } = new();

        // --- Users and sessions -------------------------------------

        public ObservableCollection<ServiceUserRowViewModel> Users { get; } = new();
        /// <summary>
        /// Rebuilt from a store snapshot in the store's own order, unlike Users, which is sorted.
        /// </summary>
        public ObservableCollection<ServiceSessionRowViewModel> Sessions { get; } = new();

        // --- New-user form ------------------------------------------

        [ObservableProperty]
        private string _newUserName = "";

        /// <summary>
        /// Reset to Viewer after each successful AddUser.
        /// </summary>
        [ObservableProperty]
        private ServiceRole _newUserRole;

        [ObservableProperty]
        private string _newUserError = "";

        /// <summary>The account the commands act on.</summary>
        [ObservableProperty]
        private ServiceUserRowViewModel? _selectedUser;

        /// <summary>
        /// Computed from NewUserError and announced through OnNewUserErrorChanged.
        /// </summary>
        public bool HasNewUserError => !string.IsNullOrEmpty(NewUserError);

        public RemoteAccessConfigViewModel(Model.Console console)
        {
            // A null console throws before anything loads; the reload then fills every list and
            // field so the view opens on the stored values.
            m_console = console ?? throw new ArgumentNullException(nameof(console));
            ReloadFromModel();
        }

        // --- Load / save --------------------------------------------

        public void ReloadFromModel()
        {
            // Raised before the first assignment. The finally block clears it even if reading the
            // config throws, so a failed reload does not leave saving switched off.
            m_suppressSave = true;
            try
            {
                RemoteAccessConfig config = m_console.RemoteAccessConfig.Current;

                IsEnabled = config.IsEnabled;
                Port = config.Port;
                SessionIdleMinutes = config.SessionIdleMinutes;
                AuditRetentionDays = config.AuditRetentionDays;
                AlertRetentionDays = config.AlertRetentionDays;
                SensorHistoryRetentionDays = config.SensorHistoryRetentionDays;
                HistoryDiskBudgetMegabytes = config.HistoryDiskBudgetMegabytes;
                TlsMode = config.TlsMode;
                CertPath = config.CertPath;
                CertThumbprint = config.CertThumbprint;

                // Each row gets its enabled state from the config and its entitlement from the
                // registry. Each row also gets a callback that ignores its argument and saves with
                // a restart when the row is toggled.
                Services.Clear();
                foreach (RemoteServiceDescriptor descriptor in m_console.ServiceRegistry.All)
                {
                    Services.Add(new RemoteServiceRowViewModel(
                        descriptor,
                        config.IsServiceEnabled(descriptor.Id),
                        RemoteServiceRegistry.SafeIsEntitled(descriptor),
                        _ => SaveAndRestart()));
                }

                // These refreshes run while suppression is still on, so assignments they make
                // cannot trigger a save.
                RefreshUsers();
                RefreshSessions();
                RefreshStatus();
            }
            finally
            {
                m_suppressSave = false;
            }
        }

        private RemoteAccessConfig BuildConfig()
        {
            // Works on a clone of the current config, so values this page does not expose carry
            // over into the saved one.
            RemoteAccessConfig config = m_console.RemoteAccessConfig.Current.Clone();

            config.IsEnabled = IsEnabled;
            config.Port = Port;
            config.SessionIdleMinutes = SessionIdleMinutes;
            config.AuditRetentionDays = AuditRetentionDays;
            config.AlertRetentionDays = AlertRetentionDays;
            config.SensorHistoryRetentionDays = SensorHistoryRetentionDays;
            config.HistoryDiskBudgetMegabytes = HistoryDiskBudgetMegabytes;
            config.TlsMode = TlsMode;
            // Null paths are stored as empty strings.
            config.CertPath = CertPath ?? "";
            config.CertThumbprint = CertThumbprint ?? "";
            // Every service row is written back, so each save records the full set of enabled
            // services.
            foreach (RemoteServiceRowViewModel row in Services)
            {
                config.SetServiceEnabled(row.Id, row.IsEnabled);
            }

            return config;
        }

        private void SaveOnly()
        {
            // Used for settings that are only persisted; the server is not restarted.
            if (m_suppressSave)
            {
                return;
            }

            m_console.RemoteAccessConfig.Save(BuildConfig());
        }

        /// <summary>Persists, then brings the server in line with the new
        /// settings. A fault from the restart is surfaced here as the last
        /// error rather than thrown into the UI.</summary>
        private void SaveAndRestart()
        {
            if (m_suppressSave)
            {
                return;
            }

            m_console.RemoteAccessConfig.Save(BuildConfig());
            try
            {
                // With no server object the settings are saved but nothing is restarted. A restart
                // exception is caught so the property setter that triggered it does not throw.
                m_console.RemoteAccess?.Restart();
            }
            catch (Exception ex)
            {
                LastErrorText = ex.Message;
            }

            // Re-reads status, addresses and fingerprint from the server after the attempt.
            RefreshStatus();
        }

        /// <summary>
        /// Enabling or disabling and a new port both go through a restart.
        /// </summary>
        partial void OnIsEnabledChanged(bool value) => SaveAndRestart();
        partial void OnPortChanged(int value) => SaveAndRestart();

        /// <summary>
        /// Idle timeout, retention periods and disk budget are saved without a restart.
        /// </summary>
        partial void OnSessionIdleMinutesChanged(int value) => SaveOnly();
        partial void OnAuditRetentionDaysChanged(int value) => SaveOnly();
        partial void OnAlertRetentionDaysChanged(int value) => SaveOnly();
        partial void OnSensorHistoryRetentionDaysChanged(int value) => SaveOnly();
        partial void OnHistoryDiskBudgetMegabytesChanged(int value) => SaveOnly();

        partial void OnTlsModeChanged(TlsCertificateMode value)
        {
            OnPropertyChanged(nameof(IsCertFileMode));
            OnPropertyChanged(nameof(IsCertThumbprintMode));
            OnPropertyChanged(nameof(IsSelfSignedMode));

            // A new mode means a different certificate; the server must
            // rebind to it.
            SaveAndRestart();
        }

        /// <summary>
        /// Certificate path and thumbprint are saved without a restart.
        /// </summary>
        partial void OnCertPathChanged(string value) => SaveOnly();
        partial void OnCertThumbprintChanged(string value) => SaveOnly();

        /// <summary>Moves the URL box with the selection.</summary>
        partial void OnSelectedAddressChanged(string value)
        {
            // A null selection shows as an empty URL.
            UrlText = value ?? "";
        }

        partial void OnLastErrorTextChanged(string value)
        {
            OnPropertyChanged(nameof(HasError));
        }

        partial void OnNewUserErrorChanged(string value)
        {
            OnPropertyChanged(nameof(HasNewUserError));
        }

        // --- Status -------------------------------------------------

        public void RefreshStatus()
        {
            RemoteAccessServer? server = m_console.RemoteAccess;

            // Taken afresh from the server on every refresh; it becomes empty when there is no
            // server or it reports no error.
            LastErrorText = server?.LastError ?? "";

            // With no server or a stopped one, the status text depends only on IsEnabled, and the
            // address list, selection, URL and fingerprint are all cleared.
            if (server is null || !server.IsRunning)
            {
                StatusText = IsEnabled
                    ? Localizer.T(awe.jlw(4455 + 25022), awe.jlw(70966))
                    : Localizer.T(awe.jlw(4371 + 28128), awe.jlw(76703));
                Addresses.Clear();
                SelectedAddress = "";
                UrlText = "";
                FingerprintText = "";
                return;
            }

            StatusText = Localizer.T(awe.jlw(25428 - 11261), awe.jlw(71116));

            // Uses the port the server actually bound, not the Port setting.
            RebuildAddresses(server.BoundPort);
            // Assigned directly because the SelectedAddress hook does not run when
            // RebuildAddresses keeps the same selection.
            UrlText = SelectedAddress;

            FingerprintText = TlsCertificateProvider.Fingerprint(server.Certificate);
        }

        /// <summary>Rebuilt on every refresh: interfaces come and go. The
        /// previous choice is kept when it is still in the list.</summary>
        private void RebuildAddresses(int port)
        {
            // Captured before Clear, which would otherwise lose it.
            string previous = SelectedAddress;
            Addresses.Clear();
            foreach (PortalAddress address in PortalAddressList.Build(PortalAddressList.ReadAdapters(), TlsCertificateProvider.CollectDnsNames(), port))
            {
                Addresses.Add(new PortalAddressRow(address));
            }

            // If the previous URL is still listed, with letter case ignored, it stays selected.
            // Otherwise the first row is chosen, and an empty list gives "".
            SelectedAddress = Addresses.Any(a =>
                    string.Equals(a.Url, previous, StringComparison.OrdinalIgnoreCase))
                ? previous
                : Addresses.Count > 0 ? Addresses[0].Url : "";
        }

        // --- Users --------------------------------------------------

        public void RefreshUsers()
        {
            // Sorted by name with letter case ignored, so "bob" and "Bob" sit together.
            Users.Clear();
            foreach (ServiceUser user in m_console.ServiceUsers.Snapshot()
                         .OrderBy(u => u.Name, StringComparer.OrdinalIgnoreCase))
            {
                Users.Add(new ServiceUserRowViewModel(user));
            }
        }

        public void RefreshSessions()
        {
            Sessions.Clear();
            foreach (ServiceSession session in m_console.ServiceSessions.Snapshot())
            {
                Sessions.Add(new ServiceSessionRowViewModel(session));
            }
        }

        /// <summary>Adds a user from the form. Returns false and sets
        /// NewUserError when the store refuses.</summary>
        public bool AddUser(string password, IEnumerable<string> services)
        {
            NewUserError = "";

            // The store returns null on refusal. Its error text is shown, or a localized fallback
            // when it gives none.
            if (m_console.ServiceUsers.Add(
                    NewUserName, password, NewUserRole, services, out string? error) is null)
            {
                NewUserError = error ?? Localizer.T(awe.jlw(73258 + 1736), awe.jlw(70670));
                return false;
            }

            // The form is cleared only after success, so a refused entry stays editable.
            NewUserName = "";
            NewUserRole = ServiceRole.Viewer;
            RefreshUsers();

            // When remote access is on, the new account is followed by a save and restart; when it
            // is off, nothing restarts.
            if (IsEnabled)
            {
                SaveAndRestart();
            }

            return true;
        }

        public bool SetPassword(string userId, string password)
        {
            // Shares NewUserError with the add-user form.
            NewUserError = "";

            if (!m_console.ServiceUsers.SetPassword(userId, password, out string? error))
            {
                NewUserError = error ?? Localizer.T(awe.jlw(37588 + 33322), awe.jlw(70906));
                return false;
            }

            // A changed password is a changed credential; sessions held on
            // the old one stop being trusted.
            m_console.ServiceSessions.RemoveAllForUser(userId);
            // Reloads the list so the removed sessions disappear from view.
            RefreshSessions();
            return true;
        }

        [RelayCommand]
        private void SetRoleViewer() => ChangeRole(ServiceRole.Viewer);

        [RelayCommand]
        private void SetRoleOperator() => ChangeRole(ServiceRole.Operator);

        /// <summary>
        /// Does nothing without a selection. Otherwise it sets the role, removes that user's
        /// sessions and reloads both lists.
        /// </summary>
        private void ChangeRole(ServiceRole role)
        {
            if (SelectedUser is null)
            {
                return;
            }

            // The Id is read before RefreshUsers replaces the row objects, including the one held
            // in SelectedUser.
            m_console.ServiceUsers.SetRole(SelectedUser.Id, role);
            m_console.ServiceSessions.RemoveAllForUser(SelectedUser.Id);
            RefreshUsers();
            RefreshSessions();
        }

        [RelayCommand]
        private void ToggleDisabled()
        {
            if (SelectedUser is null)
            {
                return;
            }

            // Flips the state shown in the selected row; if the row is stale, the flip is based on
            // that older value.
            m_console.ServiceUsers.SetDisabled(SelectedUser.Id, !SelectedUser.IsDisabled);
            m_console.ServiceSessions.RemoveAllForUser(SelectedUser.Id);
            RefreshUsers();
            RefreshSessions();
        }

        [RelayCommand]
        private void RemoveUser()
        {
            if (SelectedUser is null)
            {
                return;
            }

            // The user is removed first, then their sessions, then both lists are rebuilt.
            m_console.ServiceUsers.Remove(SelectedUser.Id);
            m_console.ServiceSessions.RemoveAllForUser(SelectedUser.Id);
            RefreshUsers();
            RefreshSessions();
        }

        public void SetUserServices(string userId, IEnumerable<string> services)
        {
            // Changing a user's service list neither drops their sessions nor restarts the server.
            m_console.ServiceUsers.SetServices(userId, services);
            RefreshUsers();
        }

        // --- Sessions -----------------------------------------------

        [RelayCommand]
        private void SignOutAll()
        {
            // Drops every session for every user at once.
            m_console.ServiceSessions.Clear();
            RefreshSessions();
        }

        [RelayCommand]
        private void Refresh()
        {
            // Order matters only in that status comes last; users and sessions are independent
            // lists.
            RefreshUsers();
            RefreshSessions();
            RefreshStatus();
        }

        // --- Certificate --------------------------------------------

        /// <summary>Exports the public certificate (never the private key)
        /// for a device to trust.</summary>
        public bool ExportCertificate(string destinationPath, out string? error)
        {
            error = null;
            try
            {
                // Falls back to GetOrCreateSelfSigned(null) when there is no server object. Any
                // failure is returned through error and the false result rather than thrown.
                TlsCertificateProvider.ExportPublicCertificate(
                    m_console.RemoteAccess?.Certificate
                        ?? TlsCertificateProvider.GetOrCreateSelfSigned(null),
                    destinationPath);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>Sets (or clears) the PFX/PEM password.</summary>
        public void SetCertPassword(string? password)
        {
            // Written directly on the config store rather than through BuildConfig. During a
            // reload it is stored, but the save and restart are skipped.
            m_console.RemoteAccessConfig.CertPassword = password;
            SaveAndRestart();
        }
    }
}
