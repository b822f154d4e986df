/*
 * Backs the alert-rule editing screen. It mirrors the rule store's rules and device groups into
 * observable collections, keeps each rule's target label current, feeds the device and universe
 * pickers from the device registry, keeps raised alerts in a bounded history, and saves
 * notification settings and credentials. Edits made here reach the store inside mutateStore, which
 * marks the calling thread so the store's RulesChanged echo is ignored; changes from elsewhere
 * reload both lists on the UI thread. Handlers on each rule and group mark the store dirty and
 * relabel targets, while filter edits and registry events pass through two DispatcherTimer
 * debounces. Dispose unhooks the store, engine, registry, history, rule and group handlers and
 * stops both timers.
 */
namespace ELM.ViewModel.Sentry
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Globalization;
    using System.Linq;
    using System.Windows;
    using System.Windows.Threading;
    using CommunityToolkit.Mvvm.ComponentModel;
    using CommunityToolkit.Mvvm.Input;
    using CsvHelper;
    using ELM.Model;
    using ELM.Model.Diagnostics.Analytics;
    using ELM.Model.Devices;
    using ELM.Model.Export;
    using ELM.Model.Sentry;
    using ELM.Model.Sentry.Secrets;
    using ELM.Model.Threading;
    using ELM.View;

    public partial class SentryViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Upper bound on AlertHistory. Once an insert pushes the count past it, appendAlert trims
        /// the oldest entries from the end.
        /// </summary>
        private const int MaxHistory = 200;

        /// <summary>
        /// Scope kinds allowed when a rule's Subject is Gateway. When a rule switches to that
        /// subject with a kind outside this list, onRulePropertyChanged resets its ScopeKind to
        /// AllDevices.
        /// </summary>
        public static readonly SentryScopeKind[] GatewayScopeKinds = new[]
        {
            SentryScopeKind.AllDevices,
            SentryScopeKind.Gateway,
            SentryScopeKind.ProjectControllers,
        };

        /// <summary>
        /// Scope kinds offered for every other subject. ProjectControllers is absent, so a rule
        /// leaving the Gateway subject with that kind is reset to AllDevices.
        /// </summary>
        public static readonly SentryScopeKind[] FixtureScopeKinds = new[]
        {
            SentryScopeKind.AllDevices,
            SentryScopeKind.Gateway,
            SentryScopeKind.Universe,
            SentryScopeKind.Device,
            SentryScopeKind.Group,
        };

        /// <summary>
        /// Rule properties whose change alters the target label. onRulePropertyChanged recomputes
        /// TargetDisplay only for these names, and the ordinal comparer matches the nameof strings
        /// exactly.
        /// </summary>
        private static readonly HashSet<string> ScopeProps = new HashSet<string>(StringComparer.Ordinal)
        {
            nameof(SentryRule.ScopeKind),
            nameof(SentryRule.Universe),
            nameof(SentryRule.TargetUid),
            nameof(SentryRule.GatewayKey),
            nameof(SentryRule.GroupId),
        };

        /// <summary>
        /// The authority for rules, groups and notification config. The constructor rejects a null
        /// store.
        /// </summary>
        private readonly RuleStore m_store;
        /// <summary>
        /// May be null. TestNotify then records a local sample alert, and no raised alerts reach
        /// the history.
        /// </summary>
        private readonly SentryRuleEngine m_engine;
        /// <summary>
        /// Holds the credentials. SaveSettings reads it before writing so that keys left blank are
        /// kept.
        /// </summary>
        private readonly ISentrySecretStore m_secrets;
        /// <summary>
        /// May be null. The gateway, device and universe pickers then stay empty, and labels fall
        /// back to raw keys and UIDs.
        /// </summary>
        private readonly DeviceRegistry m_registry;
        /// <summary>
        /// Created on first use by scheduleDeviceMatchRefresh and set back to null by Dispose.
        /// </summary>
        private DispatcherTimer m_deviceSearchDebounce;
        /// <summary>
        /// Page size requested from the registry. A pinned device is added on top of this page and
        /// does not count against it.
        /// </summary>
        private const int DeviceMatchCap = 50;
        private bool m_disposed;
        /// <summary>
        /// Managed thread id of the thread currently inside mutateStore, restored from a saved
        /// value on exit and zero by default. It is volatile because onStoreRulesChanged may read
        /// it on whichever thread the store raises its event.
        /// </summary>
        private volatile int m_suppressResyncThreadId;

        [ObservableProperty]
        private SentryDeviceGroup _selectedGroup;

        [ObservableProperty]
        private SentryRule _selectedRule;

        [ObservableProperty]
        private bool _emailEnabled;

        [ObservableProperty]
        private bool _smsEnabled;

        [ObservableProperty]
        private bool _hasSendGridKey;

        [ObservableProperty]
        private bool _hasTwilioToken;

        /// <summary>
        /// Debounce for registry changes. It is separate from the search timer, so filter typing
        /// and fleet updates each keep their own delay.
        /// </summary>
        private DispatcherTimer m_targetRefreshDebounce;

        /// <summary>
        /// store and secrets are required, while engine and registry may be null. The collections
        /// are created before loadFromStore computes labels, and the store handler is hooked after
        /// the first load.
        /// </summary>
        public SentryViewModel(RuleStore store, SentryRuleEngine engine, ISentrySecretStore secrets, DeviceRegistry registry = null)
        {
            if (store == null)
            {
                throw new ArgumentNullException(nameof(store));
            }

            if (secrets == null)
            {
                throw new ArgumentNullException(nameof(secrets));
            }

            m_store = store;
            m_engine = engine;
            m_secrets = secrets;
            m_registry = registry;

            // Called before any rule, group or notification config is read from the store below.
            m_store.EnsureMaterialized();

            // Without a registry, the gateway picker binds to an empty array.
            GatewayTargets = m_registry == null ? Array.Empty<Gateway>() : m_registry.Gateways;

            DeviceMatches = new ObservableCollection<Device>();
            UniverseTargets = new ObservableCollection<int>();
            // Seeds the universe list from devices already in the registry. Later registry changes
            // add to it through refreshTargetSources.
            syncUniverseTargets();

            Groups = new ObservableCollection<SentryDeviceGroup>();
            Rules = new ObservableCollection<SentryRule>();
            // loadFromStore labels each rule through DescribeTarget, which reads Groups, so both
            // collections must already exist.
            loadFromStore();
            // From here on, store changes not made through mutateStore reload both lists via
            // resyncFromStore.
            m_store.RulesChanged += onStoreRulesChanged;
            // Initial fill of the device picker, run directly instead of through the debounce.
            refreshDeviceMatches();

            if (m_registry != null)
            {
                m_registry.GatewayChanged += onRegistryGatewayChanged;
                m_registry.BulkChanged += onRegistryBulkChanged;
            }

            AlertHistory = new ObservableCollection<SentryAlert>();
            // Keeps the export command's CanExecute in step with whether any alerts are held.
            AlertHistory.CollectionChanged += onAlertHistoryChanged;

            // Copies the stored channel settings into the bindable properties. SaveSettings writes
            // them back.
            SentryNotificationConfig config = m_store.NotificationConfig;
            EmailEnabled = config.EmailEnabled;
            EmailRecipients = config.EmailRecipients;
            SmsEnabled = config.SmsEnabled;
            SmsRecipients = config.SmsRecipients;

            // Only the non-key fields are copied. The API key and auth token are reduced to
            // HasSendGridKey and HasTwilioToken, so this view model keeps no copy of them.
            SentryNotificationSecrets secrets2 = m_secrets.Read();
            // A null read leaves the defaults in place: empty strings and both flags false.
            if (secrets2 != null)
            {
                SendGridFromEmail = secrets2.SendGridFromEmail;
                TwilioAccountSid = secrets2.TwilioAccountSid;
                TwilioFromNumber = secrets2.TwilioFromNumber;
                HasSendGridKey = !string.IsNullOrEmpty(secrets2.SendGridApiKey);
                HasTwilioToken = !string.IsNullOrEmpty(secrets2.TwilioAuthToken);
            }

            // onAlertRaised passes each alert to appendAlert through UiDispatch, so alerts raised
            // off the UI thread are still applied there.
            if (m_engine != null)
            {
                m_engine.AlertRaised += onAlertRaised;
            }
        }

        public ObservableCollection<SentryRule> Rules { get; }

        public ObservableCollection<SentryDeviceGroup> Groups { get; }

        public ObservableCollection<SentryAlert> AlertHistory { get; }

        /// <summary>
        /// Typed as IEnumerable so it can hold either the empty array or the registry's gateway
        /// collection.
        /// </summary>
        public IEnumerable GatewayTargets { get; }

        public ObservableCollection<Device> DeviceMatches { get; }

        /// <summary>
        /// Kept in ascending order by syncUniverseTargets. Entries are only ever added to it.
        /// </summary>
        public ObservableCollection<int> UniverseTargets { get; }

        [ObservableProperty]
        private string _deviceMatchSummary = "";

        [ObservableProperty]
        private string _deviceFilter = "";

        [ObservableProperty]
        private string _emailRecipients = "";

        [ObservableProperty]
        private string _smsRecipients = "";

        [ObservableProperty]
        private string _sendGridFromEmail = "";

        [ObservableProperty]
        private string _twilioAccountSid = "";

        [ObservableProperty]
        private string _twilioFromNumber = "";

        [ObservableProperty]
        private string _statusMessage = "";

        /// <summary>
        /// Each enum-list getter calls Enum.GetValues and returns a new array on every read.
        /// </summary>
        public Array RuleKinds { get { return Enum.GetValues(typeof(SentryRuleKind)); } }

        public Array SensorClasses { get { return Enum.GetValues(typeof(SentrySensorClass)); } }

        public Array Comparisons { get { return Enum.GetValues(typeof(ThresholdComparison)); } }

        public Array ScopeKinds { get { return Enum.GetValues(typeof(SentryScopeKind)); } }

        public Array Subjects { get { return Enum.GetValues(typeof(SentrySubject)); } }

        /// <summary>
        /// The selected rule's scope choices: the gateway list when its Subject is Gateway,
        /// otherwise the fixture list, which is also used when no rule is selected. The notice is
        /// raised again on selection changes and on Subject changes.
        /// </summary>
        public Array ScopeKindsForSelectedRule
        {
            get
            {
                return SelectedRule != null && SelectedRule.Subject == SentrySubject.Gateway
                    ? GatewayScopeKinds
                    : FixtureScopeKinds;
            }
        }

        public Array Severities { get { return Enum.GetValues(typeof(SentrySeverity)); } }

        public Array OfflineDetections { get { return Enum.GetValues(typeof(SentryOfflineDetection)); } }

        /// <summary>
        /// Each keystroke restarts the 200 ms debounce, so the registry is queried once typing
        /// pauses.
        /// </summary>
        partial void OnDeviceFilterChanged(string value)
        {
            scheduleDeviceMatchRefresh();
        }

        partial void OnSelectedRuleChanged(SentryRule value)
        {
            // The new rule's device is pinned at once so the picker shows it; the full refresh,
            // which may drop the previous rule's device, waits for the debounce. This runs before
            // SelectedRule's change notice, while the device picker is still bound to the previous
            // rule, and a picker whose selected device leaves the list writes null into that
            // rule's TargetUid.
            DeviceFilter = "";
            pinSelectedRuleDevice();
            // Clearing DeviceFilter schedules a refresh only if the filter was non-empty. This
            // explicit schedule covers the case where it was already empty, and it only restarts
            // the same timer otherwise.
            scheduleDeviceMatchRefresh();
            // The scope choices depend on the new rule's Subject, so the picker re-reads them.
            OnPropertyChanged(nameof(ScopeKindsForSelectedRule));
        }

        /// <summary>Puts the selected Device-scoped rule's device first in DeviceMatches when it is not listed.</summary>
        private void pinSelectedRuleDevice()
        {
            // Nothing is pinned after disposal, when the rule is not Device-scoped, or when its
            // UID fails to parse or is unknown to the registry.
            if (m_disposed || !tryResolvePinnedDevice(out Device scoped))
            {
                return;
            }

            // Matched by Uid, the same key reconcileDevices uses.
            foreach (Device d in DeviceMatches)
            {
                if (d.Uid.Equals(scoped.Uid))
                {
                    return;
                }
            }

            // reconcileDevices keeps existing rows in place, so the device stays at the top for as
            // long as it remains wanted.
            DeviceMatches.Insert(0, scoped);
        }

        [RelayCommand]
        private void AddRule()
        {
            // New rules start disabled, with a 5-second debounce and a default name key.
            SentryRule rule = new SentryRule
            {
                Name = "SENTRY_DEFAULT_RULE_NAME",
                Enabled = false,
                DebounceSeconds = 5,
            };

            // Written inside mutateStore, so the store's change event is ignored on this thread
            // and does not reload the lists during this add.
            mutateStore(delegate
            {
                m_store.AddOrUpdateRule(rule);
            });

            // Added to Rules only after the store write. If that write throws, the view list is
            // left unchanged.
            Rules.Add(rule);
            attachRule(rule);
            rule.TargetDisplay = DescribeTarget(rule);
            // Selecting the rule runs OnSelectedRuleChanged, which clears the device filter and
            // refreshes the pickers.
            SelectedRule = rule;
            trackRuleEvent(Analytics.AlertRuleCreated, rule);
        }

        [RelayCommand]
        private void RemoveRule()
        {
            SentryRule rule = SelectedRule;
            if (rule == null)
            {
                return;
            }

            // Detached first, so further edits through this instance no longer mark the store
            // dirty.
            detachRule(rule);
            mutateStore(delegate
            {
                m_store.RemoveRule(rule.Id);
            });

            Rules.Remove(rule);
            SelectedRule = null;
            trackRuleEvent(Analytics.AlertRuleDeleted, rule);
        }

        /// <summary>Inserts an already-configured rule (the gateway wizard path). Selects it so the detail selectors track it.</summary>
        public void AddRuleInstance(SentryRule rule)
        {
            if (rule == null)
            {
                return;
            }

            // Here the rule is hooked and labelled before the store write, the reverse of the
            // order in AddRule.
            attachRule(rule);
            rule.TargetDisplay = DescribeTarget(rule);
            mutateStore(delegate
            {
                m_store.AddOrUpdateRule(rule);
            });

            Rules.Add(rule);
            SelectedRule = rule;
            trackRuleEvent(Analytics.GatewayWizardRuleCreated, rule);
        }

        /// <summary>
        /// Sends the event with a single property, the rule type that SentryTelemetry maps from
        /// Kind. A null rule sends nothing.
        /// </summary>
        private static void trackRuleEvent(string eventName, SentryRule rule)
        {
            if (rule == null)
            {
                return;
            }

            Analytics.Track(eventName, new Dictionary<string, object>
            {
                [AnalyticsProperties.RuleType] = SentryTelemetry.RuleType(rule.Kind),
            });
        }

        [RelayCommand]
        private void AddGroup()
        {
            // Starts with no members. AddGroupInstance does the hooking, the store write and the
            // selection.
            SentryDeviceGroup group = new SentryDeviceGroup
            {
                Name = "SENTRY_DEFAULT_GROUP_NAME",
            };
            AddGroupInstance(group);
        }

        [RelayCommand]
        private void RemoveGroup()
        {
            SentryDeviceGroup group = SelectedGroup;
            if (group == null)
            {
                return;
            }

            // Rules still scoped to this group keep its GroupId, and DescribeTarget then gives
            // them the removed-group label.
            detachGroup(group);
            mutateStore(delegate
            {
                m_store.RemoveGroup(group.Id);
            });

            Groups.Remove(group);
            SelectedGroup = null;
        }

        /// <summary>Inserts an existing group, keeping its members, and selects it.</summary>
        public void AddGroupInstance(SentryDeviceGroup group)
        {
            if (group == null)
            {
                return;
            }

            // Hooked before the store write, so any member edits made afterwards mark the store
            // dirty.
            attachGroup(group);
            mutateStore(delegate
            {
                m_store.AddOrUpdateGroup(group);
            });

            Groups.Add(group);
            SelectedGroup = group;
        }

        [RelayCommand]
        private void RemoveSelectedMember(string uid)
        {
            if (SelectedGroup == null || uid == null)
            {
                return;
            }

            // Removing from MemberUids raises CollectionChanged, which onGroupMembersChanged turns
            // into a dirty mark. A uid that is not present raises nothing.
            SelectedGroup.MemberUids.Remove(uid);
        }

        private bool CanExportAlertHistory()
        {
            // The null check covers CanExecute queries made before the constructor assigns
            // AlertHistory.
            return AlertHistory != null && AlertHistory.Count > 0;
        }

        [RelayCommand(CanExecute = nameof(CanExportAlertHistory))]
        private void ExportAlertHistory()
        {
            // Snapshot taken here, so the export delegate works from a fixed array even if alerts
            // arrive meanwhile.
            SentryAlert[] alerts = AlertHistory.ToArray();
            if (alerts.Length == 0)
            {
                return;
            }

            string path = ViewConstants.browseForFileSave("FILTER_ALERT_HISTORY_EXPORT", "sentry_alerts", "csv", "");
            // A null or empty path ends the export with nothing written.
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            ViewConstants.executeNowOrInThread(false, delegate (WorkProgress progress)
            {
                // Writes a header row, then one row per alert, newest first, because appendAlert
                // inserts at index 0.
                CsvExport.Write(path, w =>
                {
                    w.WriteField("EXPORT_ALERT_TIMESTAMP");
                    w.WriteField("EXPORT_ALERT_SEVERITY");
                    w.WriteField("EXPORT_ALERT_RULE");
                    w.WriteField("ELM_FSE_UID");
                    w.WriteField("EXPORT_ALERT_GATEWAY");
                    w.WriteField("EXPORT_ALERT_SENSOR");
                    w.WriteField("EXPORT_ALERT_VALUE");
                    w.WriteField("EXPORT_ALERT_MESSAGE");
                    w.WriteField("EXPORT_ALERT_IS_RECOVERY");
                    w.NextRecord();

                    for (int i = 0; i < alerts.Length; i++)
                    {
                        SentryAlert alert = alerts[i];
                        // The timestamp is formatted with the invariant culture, so the text does
                        // not vary with the machine's locale.
                        w.WriteField(alert.TimestampUtc.ToString("TIMESTAMP_D_F", CultureInfo.InvariantCulture));
                        w.WriteField(alert.Severity.ToString());
                        w.WriteField(alert.RuleName);
                        w.WriteField(alert.DeviceUid);
                        w.WriteField(alert.GatewayKey);
                        w.WriteField(alert.SensorName);
                        w.WriteField(alert.Value);
                        w.WriteField(alert.Message);
                        w.WriteField(alert.IsRecovery);
                        w.NextRecord();
                    }
                });
            });
        }

        public void SaveSettings(string newSendGridApiKey, string newTwilioAuthToken)
        {
            // Only the non-secret channel settings go into the rule store. The credentials are
            // written separately through the secret store. Settings not edited here, such as the
            // service addresses, are kept.
            mutateStore(delegate
            {
                // Cloned so the stored object is not changed in place. The assignment below
                // replaces it whole, which keeps the fields this screen does not edit.
                SentryNotificationConfig config = m_store.NotificationConfig.Clone();
                config.EmailEnabled = EmailEnabled;
                // Null recipient lists are stored as empty strings.
                config.EmailRecipients = EmailRecipients ?? "";
                config.SmsEnabled = SmsEnabled;
                config.SmsRecipients = SmsRecipients ?? "";
                m_store.NotificationConfig = config;
            });

            // A null read counts as empty secrets, so blank inputs then give empty credentials.
            SentryNotificationSecrets existing = m_secrets.Read() ?? new SentryNotificationSecrets();

            // A blank or whitespace-only input keeps the stored value, and non-blank input is
            // trimmed. For example, leaving the key box empty while changing the sender address
            // rewrites the sender and keeps the old key.
            string sendGridKey = string.IsNullOrWhiteSpace(newSendGridApiKey)
                ? (existing.SendGridApiKey ?? "")
                : newSendGridApiKey.Trim();
            string twilioToken = string.IsNullOrWhiteSpace(newTwilioAuthToken)
                ? (existing.TwilioAuthToken ?? "")
                : newTwilioAuthToken.Trim();

            // All five fields are written together. The sender and account fields come from the
            // bound properties even when both keys are kept.
            SentryNotificationSecrets toWrite = new SentryNotificationSecrets
            {
                SendGridApiKey = sendGridKey,
                SendGridFromEmail = SendGridFromEmail ?? "",
                TwilioAccountSid = TwilioAccountSid ?? "",
                TwilioAuthToken = twilioToken,
                TwilioFromNumber = TwilioFromNumber ?? "",
            };

            // The flags follow the values just sent, whether or not Write reports success.
            // StatusMessage carries the result.
            bool written = m_secrets.Write(toWrite);
            HasSendGridKey = !string.IsNullOrEmpty(sendGridKey);
            HasTwilioToken = !string.IsNullOrEmpty(twilioToken);
            StatusMessage = written ? "SENTRY_NOTIFY_SETTINGS_SAVED" : "SENTRY_NOTIFY_SETTINGS_SAVE_FAILED";

            // Each save sends one channel-enabled event per enabled channel, carrying only the
            // channel name.
            if (EmailEnabled)
            {
                Analytics.Track(Analytics.NotificationChannelEnabled, new Dictionary<string, object>
                {
                    [AnalyticsProperties.Channel] = Analytics.ChannelEmail,
                });
            }

            if (SmsEnabled)
            {
                Analytics.Track(Analytics.NotificationChannelEnabled, new Dictionary<string, object>
                {
                    [AnalyticsProperties.Channel] = Analytics.ChannelSms,
                });
            }
        }

        [RelayCommand]
        private void TestNotify()
        {
            // With an engine, the test alert is handed to it and nothing is added to the history
            // here directly.
            if (m_engine != null)
            {
                m_engine.SendTestAlert(SentrySeverity.Info);
                StatusMessage = "SENTRY_NOTIFY_TEST_SENT";
                return;
            }

            // No engine injected: fall back to recording a local sample alert.
            SentryAlert sample = new SentryAlert("TEST", "SENTRY_NOTIFY_TEST_ALERT", SentrySeverity.Info, "SENTRY_NOTIFY_TEST_MESSAGE", "SENTRY_NOTIFY_TEST_SOURCE", "", "", "", 0, DateTime.UtcNow, false);
            appendAlert(sample);
            StatusMessage = "SENTRY_NOTIFY_TEST_RECORDED";
        }

        private void onAlertRaised(object sender, SentryAlertEventArgs a)
        {
            // Args that are null, or that carry a null alert, are dropped.
            if (a == null || a.Alert == null)
            {
                return;
            }

            SentryAlert alert = a.Alert;
            // appendAlert runs through UiDispatch so the bound collection is changed on the UI
            // thread, as in scheduleTargetRefresh.
            UiDispatch.CheckBeginInvokeOnUI(delegate
            {
                appendAlert(alert);
            });
        }

        private void appendAlert(SentryAlert alert)
        {
            // The newest alert goes to index 0, then the list is trimmed from the end. With 200
            // entries, a new alert makes 201 and the oldest, which is last, is dropped.
            AlertHistory.Insert(0, alert);
            while (AlertHistory.Count > MaxHistory)
            {
                AlertHistory.RemoveAt(AlertHistory.Count - 1);
            }
        }

        private void onAlertHistoryChanged(object sender, NotifyCollectionChangedEventArgs a)
        {
            // Any insert or removal re-evaluates the export command, enabling it when the first
            // alert arrives.
            ExportAlertHistoryCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Every rule shown in Rules is hooked through here, and detachRule must be its counterpart
        /// before an instance leaves the list.
        /// </summary>
        private void attachRule(SentryRule a)
        {
            if (a != null)
            {
                a.PropertyChanged += onRulePropertyChanged;
            }
        }

        private void detachRule(SentryRule a)
        {
            if (a != null)
            {
                a.PropertyChanged -= onRulePropertyChanged;
            }
        }

        private void onRulePropertyChanged(object sender, PropertyChangedEventArgs a)
        {
            // TargetDisplay is set by this view model itself, so its change neither marks the
            // store dirty nor starts another label update.
            if (a.PropertyName == nameof(SentryRule.TargetDisplay))
            {
                return;
            }

            // Every other rule edit marks the store dirty, including the ScopeKind and Kind resets
            // made below.
            m_store.MarkDirtyFromEdit();

            // A Subject change constrains ScopeKind and Kind. Setting them here raises further
            // PropertyChanged calls into this handler, which mark dirty and relabel before this
            // call finishes.
            if (sender is SentryRule row && a.PropertyName == nameof(SentryRule.Subject))
            {
                if (row.Subject == SentrySubject.Gateway)
                {
                    // Example: a rule on Universe scope switched to the Gateway subject has a kind
                    // not in GatewayScopeKinds, so it drops to AllDevices.
                    if (Array.IndexOf(GatewayScopeKinds, row.ScopeKind) < 0)
                    {
                        row.ScopeKind = SentryScopeKind.AllDevices;
                    }

                    // A gateway rule still on the default kind is switched to a kind that applies to gateways.
                    if (row.Kind == SentryRuleKind.SensorThreshold)
                    {
                        row.Kind = SentryRuleKind.DeviceOffline;
                    }
                }
                else if (row.ScopeKind == SentryScopeKind.ProjectControllers)
                {
                    // ProjectControllers appears only in GatewayScopeKinds, so a rule leaving the
                    // Gateway subject with it is reset.
                    row.ScopeKind = SentryScopeKind.AllDevices;
                }

                // Only the selected rule's scope list is bound, so other rows need no notice.
                if (row == SelectedRule)
                {
                    OnPropertyChanged(nameof(ScopeKindsForSelectedRule));
                }

                row.TargetDisplay = DescribeTarget(row);
                return;
            }

            // Scope edits change the label. Any other property only marks the store dirty.
            if (sender is SentryRule r && ScopeProps.Contains(a.PropertyName))
            {
                r.TargetDisplay = DescribeTarget(r);
            }
        }

        /// <summary>
        /// Builds the Target column text from the rule's subject and scope. Gateway and device
        /// names come from the registry when it can resolve them; otherwise the raw key or UID is
        /// shown. A null rule, or an unlisted fixture scope kind, gives an empty string.
        /// </summary>
        public string DescribeTarget(SentryRule rule)
        {
            if (rule == null)
            {
                return "";
            }

            // Gateway rules use their own set of labels. Any gateway scope other than Gateway,
            // AllDevices or ProjectControllers falls through to the last one.
            if (rule.Subject == SentrySubject.Gateway)
            {
                if (rule.ScopeKind == SentryScopeKind.Gateway)
                {
                    if (string.IsNullOrEmpty(rule.GatewayKey))
                    {
                        return "SENTRY_SCOPE_PICK_GATEWAY";
                    }

                    return "SENTRY_FLEET_SCOPE_GATEWAY" + (m_registry != null && m_registry.TryGetGateway(rule.GatewayKey, out Gateway g) ? g.DisplayLabel : rule.GatewayKey);
                }

                if (rule.ScopeKind == SentryScopeKind.AllDevices)
                {
                    return "SENTRY_FLEET_SCOPE_ALL";
                }

                if (rule.ScopeKind == SentryScopeKind.ProjectControllers)
                {
                    return "SENTRY_FLEET_SCOPE_PROJECT";
                }

                return "SENTRY_FLEET_SCOPE_BACKUP";
            }

            // Fixture subjects: each scope kind has its own label, with separate texts for a
            // missing or unresolved key.
            switch (rule.ScopeKind)
            {
                case SentryScopeKind.AllDevices:
                    return "SENTRY_SCOPE_ALL";

                case SentryScopeKind.Gateway:
                {
                    if (string.IsNullOrEmpty(rule.GatewayKey))
                    {
                        return "SENTRY_SCOPE_PICK_GATEWAY";
                    }

                    return "SENTRY_SCOPE_GATEWAY" + (m_registry != null && m_registry.TryGetGateway(rule.GatewayKey, out Gateway g) ? g.DisplayLabel : rule.GatewayKey);
                }

                case SentryScopeKind.Universe:
                {
                    // Zero and above are printed as the universe number. Negative values get the
                    // separate label.
                    if (rule.Universe >= 0)
                    {
                        return "SENTRY_SCOPE_UNIVERSE" + rule.Universe.ToString(CultureInfo.InvariantCulture);
                    }

                    return "SENTRY_SCOPE_UNIVERSE_NOT_IN_FIXTURES";
                }

                case SentryScopeKind.Device:
                {
                    if (string.IsNullOrEmpty(rule.TargetUid))
                    {
                        return "SENTRY_SCOPE_DEVICE_NOT_SET";
                    }

                    // A UID that fails to parse or is not in the registry is still shown, just
                    // without a device label.
                    if (!tryResolveDevice(rule.TargetUid, out Device d))
                    {
                        return "SENTRY_SCOPE_DEVICE" + rule.TargetUid;
                    }

                    return "SENTRY_SCOPE_DEVICE" + d.DisplayLabel + " (" + rule.TargetUid + ")";
                }

                case SentryScopeKind.Group:
                {
                    if (string.IsNullOrEmpty(rule.GroupId))
                    {
                        return "SENTRY_SCOPE_GROUP_NOT_SET";
                    }

                    // Looked up in this view model's Groups rather than the store, so a group
                    // removed here shows the removed label at once.
                    SentryDeviceGroup g = findGroup(rule.GroupId);
                    if (g == null)
                    {
                        return "SENTRY_SCOPE_GROUP_REMOVED";
                    }

                    return "SENTRY_SCOPE_GROUP" + (string.IsNullOrEmpty(g.Name) ? "SENTRY_SCOPE_GROUP_UNNAMED" : g.Name);
                }

                default:
                    return "";
            }
        }

        /// <summary>The device a Device-scoped selected rule targets, which the device list always shows.</summary>
        private bool tryResolvePinnedDevice(out Device device)
        {
            device = null;
            SentryRule rule = SelectedRule;
            // False when nothing is selected, the scope is not Device, or tryResolveDevice fails;
            // device is then null.
            return rule != null && rule.ScopeKind == SentryScopeKind.Device && tryResolveDevice(rule.TargetUid, out device);
        }

        private bool tryResolveDevice(string uid, out Device device)
        {
            device = null;
            // Requires a registry, a non-empty UID and a successful RdmUid parse before asking the
            // registry. Any failed step returns false with device left null.
            return m_registry != null && !string.IsNullOrEmpty(uid)
                && RdmUid.TryParse(uid, out RdmUid parsed)
                && m_registry.TryGetDevice(parsed, out device);
        }

        private SentryDeviceGroup findGroup(string id)
        {
            // A linear scan with ordinal ID comparison; the first match wins. A null or empty id
            // gives null.
            if (string.IsNullOrEmpty(id) || Groups == null)
            {
                return null;
            }

            foreach (SentryDeviceGroup g in Groups)
            {
                if (string.Equals(g.Id, id, StringComparison.Ordinal))
                {
                    return g;
                }
            }

            return null;
        }

        // Trailing-edge debounce: a burst of property changes collapses to one refresh.
        private void scheduleDeviceMatchRefresh()
        {
            if (Application.Current == null)
            {
                // Unit tests / design-time: no dispatcher loop, so refresh synchronously.
                refreshDeviceMatches();
                return;
            }

            // A single timer is reused. Its Tick stops it, so each burst produces exactly one
            // refresh.
            if (m_deviceSearchDebounce == null)
            {
                m_deviceSearchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
                m_deviceSearchDebounce.Tick += (a, b) =>
                {
                    m_deviceSearchDebounce.Stop();
                    refreshDeviceMatches();
                };
            }

            // Stop then Start restarts the 200 ms interval. Changes 100 ms apart keep pushing the
            // refresh back until 200 ms pass with none.
            m_deviceSearchDebounce.Stop();
            m_deviceSearchDebounce.Start();
        }

        private void refreshDeviceMatches()
        {
            if (m_disposed)
            {
                return;
            }

            // The full list is built first and then applied by reconcileDevices, so the bound list
            // sees only the differences.
            List<Device> wanted = new List<Device>();
            // Stays 0 without a registry, and buildDeviceMatchSummary returns an empty string in
            // that case anyway.
            int total = 0;

            if (m_registry != null)
            {
                // If a Device scope wants a UID outside the page, pin it (it doesn't count against the page size).
                if (tryResolvePinnedDevice(out Device pinned))
                {
                    wanted.Add(pinned);
                }

                // total is the full match count reported by the registry, which can exceed the 50
                // rows returned. The summary is built from it.
                foreach (Device d in m_registry.QueryDevices(DeviceFilter, 0, DeviceMatchCap, out total))
                {
                    // Skips the pinned device when the page also contains it, so it appears only
                    // once.
                    if (pinned != null && d.Uid.Equals(pinned.Uid))
                    {
                        continue;
                    }

                    wanted.Add(d);
                }
            }

            reconcileDevices(DeviceMatches, wanted);
            DeviceMatchSummary = buildDeviceMatchSummary(total);
        }

        private string buildDeviceMatchSummary(int total)
        {
            if (m_registry == null)
            {
                return "";
            }

            // Zero matches gets one label when a filter is typed and another when the filter is
            // blank.
            if (total == 0)
            {
                return !string.IsNullOrWhiteSpace(DeviceFilter)
                    ? "SENTRY_RULE_DEVICE_NO_MATCHES"
                    : "SENTRY_RULE_DEVICE_NONE_YET";
            }

            // Example: 120 matches exceed the cap of 50, so the text combines 50 and 120. Exactly
            // 50 matches fall through to the plain count.
            if (total > DeviceMatchCap)
            {
                return "SENTRY_RULE_DEVICE_TOP" + DeviceMatchCap.ToString() + "SENTRY_RULE_DEVICE_OF" + total.ToString() + "SENTRY_RULE_DEVICE_CAPPED";
            }

            // A total of 1 picks the singular label, and 2 to 50 the plural.
            return total.ToString() + (total == 1 ? "SENTRY_RULE_DEVICE_COUNT_ONE" : "SENTRY_RULE_DEVICE_COUNT_MANY");
        }

        /// <summary>Mutates the list in place so unchanged rows keep identity.</summary>
        private static void reconcileDevices(ObservableCollection<Device> target, List<Device> a)
        {
            // Two passes: rows whose Uid is no longer wanted are removed, then wanted devices not
            // yet present are appended. Kept rows keep their positions, and new ones go at the end
            // in the given order.
            HashSet<RdmUid> wanted = new HashSet<RdmUid>();
            foreach (Device d in a)
            {
                wanted.Add(d.Uid);
            }

            // Walks backward so that RemoveAt does not shift rows not yet visited.
            for (int i = target.Count - 1; i >= 0; i--)
            {
                if (!wanted.Contains(target[i].Uid))
                {
                    target.RemoveAt(i);
                }
            }

            HashSet<RdmUid> have = new HashSet<RdmUid>();
            foreach (Device d in target)
            {
                have.Add(d.Uid);
            }

            foreach (Device d in a)
            {
                // HashSet.Add returns false for a UID already present, which also drops duplicates
                // within the wanted list.
                if (have.Add(d.Uid))
                {
                    target.Add(d);
                }
            }
        }

        /// <summary>Adds every universe any device occupies to <see cref="UniverseTargets"/>; never removes (a rule may already reference one the fleet has momentarily lost).</summary>
        private void syncUniverseTargets()
        {
            if (m_registry == null)
            {
                return;
            }

            foreach (Device d in m_registry.Devices)
            {
                // Negative universe numbers are skipped, the same values DescribeTarget treats as
                // not in the fixtures.
                int u = d.Universe;
                if (u < 0 || UniverseTargets.Contains(u))
                {
                    continue;
                }

                // A linear search for the first larger entry keeps the list sorted. Inserting 3
                // into [1, 2, 5] stops at index 2, giving [1, 2, 3, 5].
                int idx = 0;
                while (idx < UniverseTargets.Count && UniverseTargets[idx] < u)
                {
                    idx++;
                }

                UniverseTargets.Insert(idx, u);
            }
        }

        /// <summary>
        /// Both registry events take the same debounced path through scheduleTargetRefresh.
        /// </summary>
        private void onRegistryGatewayChanged(object sender, GatewayChangedEventArgs a)
        {
            scheduleTargetRefresh();
        }

        private void onRegistryBulkChanged(object sender, EventArgs a)
        {
            scheduleTargetRefresh();
        }

        // The hop is load-bearing: BulkChanged can fire off-UI and DispatcherTimer.Start (and DeviceMatches) are UI-thread confined.
        private void scheduleTargetRefresh()
        {
            UiDispatch.CheckBeginInvokeOnUI(coalesceTargetRefresh);
        }

        private void coalesceTargetRefresh()
        {
            // A refresh queued from another thread can land after Dispose, and this check makes it
            // a no-op.
            if (m_disposed)
            {
                return;
            }

            // Without an Application there is no dispatcher loop to drive a timer, so the refresh
            // runs at once.
            if (Application.Current == null)
            {
                refreshTargetSources();
                return;
            }

            // A fleet scan burst would otherwise call DescribeTarget per row per gateway; trailing-edge collapses it to one pass.
            if (m_targetRefreshDebounce == null)
            {
                m_targetRefreshDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                m_targetRefreshDebounce.Tick += (a, b) =>
                {
                    m_targetRefreshDebounce.Stop();
                    refreshTargetSources();
                };
            }

            // Restarting the 250 ms interval collapses a burst of gateway events into a single
            // refreshTargetSources call.
            m_targetRefreshDebounce.Stop();
            m_targetRefreshDebounce.Start();
        }

        private void refreshTargetSources()
        {
            if (m_disposed)
            {
                return;
            }

            // Universes are refreshed first, then device matches, then rule labels.
            syncUniverseTargets();
            refreshDeviceMatches();
            foreach (SentryRule row in Rules)
            {
                // AllDevices labels are constant under both subjects, so only rows on other scopes
                // are relabelled.
                if (row.ScopeKind != SentryScopeKind.AllDevices)
                {
                    row.TargetDisplay = DescribeTarget(row);
                }
            }
        }

        /// <summary>
        /// Repopulates <see cref="Groups"/> and <see cref="Rules"/> from <see cref="RuleStore"/>.
        /// </summary>
        private void loadFromStore()
        {
            // Detach BEFORE clearing, or Clear() would strand the property/collection hookups: a later edit via
            // an old instance would fire stale handlers and never mark the rule dirty.
            foreach (SentryDeviceGroup g in Groups)
            {
                detachGroup(g);
            }

            foreach (SentryRule r in Rules)
            {
                detachRule(r);
            }

            Groups.Clear();
            Rules.Clear();

            // Groups load before rules, so DescribeTarget can resolve Group scopes through
            // findGroup.
            foreach (SentryDeviceGroup g in m_store.Groups)
            {
                Groups.Add(g);
                attachGroup(g);
            }

            foreach (SentryRule r in m_store.Rules)
            {
                Rules.Add(r);
                attachRule(r);
                r.TargetDisplay = DescribeTarget(r);
            }
        }

        private void onStoreRulesChanged(object sender, EventArgs a)
        {
            if (m_disposed)
            {
                return;
            }

            // A change raised on the thread currently inside mutateStore is this view model's own
            // edit and is ignored. A change from any other thread, or from outside mutateStore, is
            // resynced.
            if (m_suppressResyncThreadId == Environment.CurrentManagedThreadId)
            {
                return;
            }

            // The reload runs on the UI thread because it replaces the bound collections.
            UiDispatch.CheckBeginInvokeOnUI(resyncFromStore);
        }

        private void resyncFromStore()
        {
            if (m_disposed)
            {
                return;
            }

            // The selection is cleared first because the rule and group instances are about to be
            // replaced and detached.
            SelectedRule = null;
            SelectedGroup = null;
            loadFromStore();

            // Mirror loadFromStore: re-read rather than echoing the ctor-time copy, so the store stays the authority.
            SentryNotificationConfig config = m_store.NotificationConfig;
            EmailEnabled = config.EmailEnabled;
            EmailRecipients = config.EmailRecipients;
            SmsEnabled = config.SmsEnabled;
            SmsRecipients = config.SmsRecipients;
        }

        /// <summary>
        /// Runs <paramref name="a"/> with <see cref="m_store"/>'s change notification suppressed on the calling
        /// thread: VM-initiated mutations must not bounce back into a re-sync. The previous thread id is restored
        /// afterwards, so nested calls stay correct.
        /// </summary>
        private void mutateStore(Action a)
        {
            // Example: an outer call on thread 7 saves 0 and sets 7. A nested call saves 7, sets 7
            // and restores 7, so the outer call stays suppressed until its own finally restores 0.
            int saved = m_suppressResyncThreadId;
            m_suppressResyncThreadId = Environment.CurrentManagedThreadId;
            try
            {
                a();
            }
            finally
            {
                // Restored in finally, so suppression ends even if the store call throws.
                m_suppressResyncThreadId = saved;
            }
        }

        private void attachGroup(SentryDeviceGroup a)
        {
            if (a == null)
            {
                return;
            }

            // Each group gets two hooks, one for property edits and one for membership changes,
            // and detachGroup removes both.
            a.PropertyChanged += onGroupChanged;
            a.MemberUids.CollectionChanged += onGroupMembersChanged;
        }

        private void detachGroup(SentryDeviceGroup a)
        {
            if (a == null)
            {
                return;
            }

            a.PropertyChanged -= onGroupChanged;
            a.MemberUids.CollectionChanged -= onGroupMembersChanged;
        }

        // A group's display name interpolates into every Group-scoped rule's Target column, so those labels are refreshed here.
        private void onGroupChanged(object sender, PropertyChangedEventArgs a)
        {
            // Any group property change marks the store dirty before the labels are refreshed.
            m_store.MarkDirtyFromEdit();

            foreach (SentryRule rule in Rules)
            {
                if (rule.ScopeKind == SentryScopeKind.Group)
                {
                    rule.TargetDisplay = DescribeTarget(rule);
                }
            }
        }

        private void onGroupMembersChanged(object sender, NotifyCollectionChangedEventArgs a)
        {
            // Adding or removing a member only marks the store dirty; no rule label shows members.
            m_store.MarkDirtyFromEdit();
        }

        public void Dispose()
        {
            if (m_disposed)
            {
                return;
            }

            // Set first, so queued dispatcher callbacks and pending timer ticks that check it do
            // nothing.
            m_disposed = true;
            m_store.RulesChanged -= onStoreRulesChanged;

            if (m_engine != null)
            {
                m_engine.AlertRaised -= onAlertRaised;
            }

            if (m_registry != null)
            {
                m_registry.GatewayChanged -= onRegistryGatewayChanged;
                m_registry.BulkChanged -= onRegistryBulkChanged;
            }

            if (m_deviceSearchDebounce != null)
            {
                // Stopping the timer drops any pending tick.
                m_deviceSearchDebounce.Stop();
                m_deviceSearchDebounce = null;
            }

            if (m_targetRefreshDebounce != null)
            {
                m_targetRefreshDebounce.Stop();
                m_targetRefreshDebounce = null;
            }

            if (AlertHistory != null)
            {
                AlertHistory.CollectionChanged -= onAlertHistoryChanged;
            }

            // The rule and group handlers are removed so those objects hold no references back to
            // this view model.
            if (Rules != null)
            {
                foreach (SentryRule r in Rules)
                {
                    detachRule(r);
                }
            }

            if (Groups != null)
            {
                foreach (SentryDeviceGroup g in Groups)
                {
                    detachGroup(g);
                }
            }
        }
    }
}
