/*
 * Backs a licence settings screen by copying the licence manager's current status into observable
 * properties and a list of feature gate rows for the view to bind to. Refresh is the one place
 * that rebuilds this state. Each command that changes the licence (voucher redemption, file
 * import, removal, deactivation) calls the manager first and then Refresh, so any notice shown
 * afterwards reads the newly computed StatusText. Voucher input is checked locally for format and
 * email before the server is called, and IsBusy and CanActivateOnline gate the redeem command
 * while a request runs.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELM.Licensing;
using ELM.Licensing.Server;
using ELM.Licensing.Tokens;
using ELM.Licensing.Verification;
using ELM.Model.Licence;
using ELM.View;

namespace ELM.ViewModel.Config;

public partial class LicenseSettingsViewModel : ObservableObject
{
    /// <summary>
    /// Holds all licence state and the actions that change it; this class keeps only the copies
    /// Refresh makes.
    /// </summary>
    private readonly LicenceManager m_manager;
    private readonly IMainView m_view;

    public const string AccountUrl = "https://www.dormerel.example/my-account";
    /// <summary>
    /// Shown when an import fails and when voucher activation ends in a notice kind that has no
    /// message of its own.
    /// </summary>
    public string InvalidMessage => "The licence is not valid for this computer.";

    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string _universesText = "";
    [ObservableProperty] private string _machineId = "";
    [ObservableProperty] private bool _isDemo;
    [ObservableProperty] private bool _isLicensed;

    [ObservableProperty] private bool _showPlan = true;
    [ObservableProperty] private bool _hasLicenceDetails;
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _issuedAt = "";

    [ObservableProperty] private bool _hasProductName;
    [ObservableProperty] private string _productName = "";

    [ObservableProperty] private string _headline = "";
    [ObservableProperty] private string _detail = "";
    /// <summary>
    /// Refresh overwrites this with narrative.Tone.ToString(), so the view gets the name of a
    /// LicenseTone member as a string.
    /// </summary>
    [ObservableProperty] private string _statusTone = nameof(LicenseTone.Demo);
    [ObservableProperty] private bool _showRenew;
    [ObservableProperty] private bool _hasExpiry;
    [ObservableProperty] private string _expiryText = "";
    [ObservableProperty] private bool _hasGraceUntil;
    [ObservableProperty] private string _graceUntilText = "";

    [ObservableProperty] private bool _hasLastUpdated;
    [ObservableProperty] private string _lastUpdatedText = "";
    [ObservableProperty] private bool _highlight;

    /// <summary>
    /// A change here makes the redeem command check whether it can run again and raises
    /// OnlineActivationUnavailable, whose value depends on this one.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RedeemVoucherCommand)), NotifyPropertyChangedFor(nameof(OnlineActivationUnavailable))]
    private bool _canActivateOnline;
    [ObservableProperty] private bool _canDeactivate;
    [ObservableProperty] private bool _canRemoveLicence = true;

    public ObservableCollection<FeatureGateRow> FeatureGates { get; }

    public bool OnlineActivationUnavailable => !CanActivateOnline;

    /// <summary>
    /// Each voucher field notifies RedeemVoucherCommand because CanRedeemVoucher reads all of them.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RedeemVoucherCommand))]
    private string _voucherCode = "";

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RedeemVoucherCommand))]
    private string _voucherEmail = "";

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RedeemVoucherCommand))]
    private bool _isBusy;

    public LicenseSettingsViewModel(LicenceManager manager, IMainView view)
    {
        m_manager = manager;
        m_view = view;
        // Refresh calls FeatureGates.Clear, which would throw on a null collection.
        FeatureGates = new ObservableCollection<FeatureGateRow>(); // initialise before Refresh
        Refresh();
    }

    private void Refresh()
    {
        var status = m_manager.CurrentStatus;
        IsDemo = status.IsDemo;
        IsLicensed = status.IsLicensed;
        // The plan section is hidden whenever the status says a server licence is needed.
        ShowPlan = !status.NeedsServerLicence;

        MachineId = m_manager.MachineId;
        CanActivateOnline = m_manager.CanActivateOnline;
        CanDeactivate = m_manager.CanDeactivate;
        // Removal stays enabled after every refresh, whatever the status.
        CanRemoveLicence = true;

        var claims = status.Claims;
        HasLicenceDetails = claims != null;
        Email = claims?.Email ?? "";
        // Pre-fill the voucher email from the licence, only while the field is still empty
        if (string.IsNullOrWhiteSpace(VoucherEmail) && !string.IsNullOrWhiteSpace(claims?.Email))
        {
            VoucherEmail = claims!.Email;
        }
        // IssuedAt and LastUpdatedText both come from IssuedAtUtc converted to local time. For
        // example, 14:05 UTC on a machine at UTC+2 shows 16:05. Both are empty when there are no
        // claims.
        IssuedAt = claims?.IssuedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture) ?? "";

        HasLastUpdated = claims != null;
        LastUpdatedText = claims?.IssuedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture) ?? "";

        ProductName = claims?.Tier ?? "";
        HasProductName = !string.IsNullOrWhiteSpace(ProductName);

        // int.MaxValue is the marker for no universe limit, so it is shown as the localised
        // unlimited text and not as a number.
        UniversesText = status.MaxDmxUniverses == int.MaxValue
            ? Localizer.T("licence.capability.universes.unlimited", "Unlimited")
            : status.MaxDmxUniverses.ToString(CultureInfo.CurrentCulture);

        // The narrator's output fills the headline, detail, tone, renew flag and the expiry and
        // grace texts. An empty expiry or grace text hides its row through the matching Has flag.
        var narrative = LicenseStatusNarrator.Describe(status, m_manager.OfflineGraceDays, DateTimeOffset.Now);
        Headline = narrative.Headline;
        Detail = narrative.Detail;
        // StatusText mirrors Detail. The success notices for voucher and import read it right
        // after Refresh.
        StatusText = narrative.Detail;
        StatusTone = narrative.Tone.ToString();
        ShowRenew = narrative.ShowRenew;
        HasExpiry = !string.IsNullOrEmpty(narrative.ExpiryText);
        ExpiryText = narrative.ExpiryText;
        HasGraceUntil = !string.IsNullOrEmpty(narrative.GraceUntilText);
        GraceUntilText = narrative.GraceUntilText;

        // The rows are rebuilt from scratch each time. The entitlement document may be null, and
        // GateCapacityText then returns an empty capacity.
        FeatureGates.Clear();
        var gateDocument = status.EffectiveEntitlements;
        foreach (var gate in FeatureCatalog.Gates(gateDocument))
        {
            FeatureGates.Add(new FeatureGateRow(
                gate.DefaultName, gate.Granted, GateCapacityText(gate.Key, gate.Granted, gateDocument)));
        }

        // Highlight the card for a short while after a change worth announcing
        var lastChange = m_manager.LastChangeAtUtc;
        // True only if a change was recorded, the classifier counts its kind as toast-worthy, and
        // it happened less than 25 seconds ago. A change 10 s ago highlights the card; one 30 s
        // ago does not. It is recalculated only here, so it keeps its value until the next
        // Refresh.
        Highlight = lastChange is { } at && LicenseChangeClassifier.IsToastWorthy(m_manager.LastChangeKind)
            && DateTimeOffset.UtcNow - at < TimeSpan.FromSeconds(25);
    }

    /// <summary>
    /// Only the Sentry and Device Manager product gates carry a capacity, and only when granted and
    /// a document exists. Every other case gives an empty string.
    /// </summary>
    private static string GateCapacityText(string key, bool granted, EntitlementDocument? document)
    {
        if (!granted || document is null) return "";
        if (key == ElmxLicense.FeatureKeyProductSentry)
        {
            return FormatCapacity(document.EffectiveSentryDevices, "licence.capability.capacitySentries", "{0} Sentries");
        }
        return key == ElmxLicense.FeatureKeyProductDeviceManager
            ? FormatCapacity(document.EffectiveDeviceManagerNodes, "licence.capability.capacityGlidenodes", "{0} nodes")
            : "";
    }

    /// <summary>
    /// Because count is a long, any value at or above int.MaxValue reads as unlimited. Otherwise it
    /// is passed as the format argument, so 12 becomes "12 Sentries" with the fallback text.
    /// </summary>
    private static string FormatCapacity(long count, string countedKey, string countedFallback)
    {
        // At the int.MaxValue sentinel the counted form would read "2147483647
        // Sentries" — the unlimited form applies instead
        return count >= int.MaxValue
            ? Localizer.T("licence.capability.capacityUnlimited", "Unlimited")
            : Localizer.T(countedKey, countedFallback, count);
    }

    /// <summary>
    /// Returns the first problem found, or null. The code is checked before the email, so when both
    /// are wrong only the code message appears.
    /// </summary>
    private string? describeVoucherProblem()
    {
        var codeProblem = VoucherCodeFormat.Check(VoucherCode, out var text, out var at);
        if (codeProblem != VoucherFormatResult.Ok) return describeCodeProblem(codeProblem, text, at);

        return VoucherCodeFormat.LooksLikeEmail(VoucherEmail) ? null
            : Localizer.T("licence.voucher.invalidEmail", "Enter the email address the voucher was issued to.");
    }

    // Group numbering and positions are 1-based
    private static string? describeCodeProblem(VoucherFormatResult result, string text, int at)
    {
        // WrongLength reports an expected length of the prefix length plus 20. The prefix cases
        // quote the first four characters of the input. An invalid character is reported as a
        // separator when its offset past the prefix is a multiple of GroupLength + 1. Any other
        // invalid character gets the generic message.
        return result switch
        {
            VoucherFormatResult.Ok => null,
            VoucherFormatResult.Empty => Localizer.T("licence.voucher.codeEmpty", "Enter a voucher code."),
            VoucherFormatResult.WrongLength => Localizer.T(
                "licence.voucher.codeLength",
                "A voucher code has {0} characters and starts with {1}; this one has {2}.",
                VoucherCodeFormat.Prefix.Length + 20,
                VoucherCodeFormat.Prefix,
                VoucherCodeFormat.SignificantLength(text)),
            VoucherFormatResult.ForeignPrefix => Localizer.T(
                "licence.voucher.codePrefix", "This code is for {0}.", VoucherCodeFormat.ProductForPrefix(text[..4])),
            VoucherFormatResult.UnknownPrefix => Localizer.T(
                "licence.voucher.codeProductPrefix", "Voucher codes start with {0}; this one starts with {1}.",
                VoucherCodeFormat.Prefix, text[..4]),
            VoucherFormatResult.InvalidCharacter when (at - VoucherCodeFormat.Prefix.Length) % (VoucherCodeFormat.GroupLength + 1) == 0 => Localizer.T(
                "licence.voucher.codeSeparator", "Unexpected separator '{0}' in group {1}.", text[at], Groups(at)),
            _ => Localizer.T("licence.voucher.codeCharacter", "Unexpected character '{0}' in group {1}.", text[at], Groups(at)),
        };
    }

    /// <summary>
    /// The group number is the offset past the prefix divided by 5, plus one. Offsets 0 to 4 give
    /// group 1, and offset 7 gives 7 / 5 + 1 = 2.
    /// </summary>
    private static int Groups(int at) => (at - VoucherCodeFormat.Prefix.Length) / 5 + 1;

    /// <summary>
    /// The format is not checked here, so a malformed code still enables the command. The problem
    /// is reported when the command runs.
    /// </summary>
    private bool CanRedeemVoucher => CanActivateOnline && !IsBusy
        && !string.IsNullOrWhiteSpace(VoucherCode) && !string.IsNullOrWhiteSpace(VoucherEmail);

    [RelayCommand]
    private void OpenAccount()
    {
        // The account page is opened through the view, not directly.
        m_view.openWebLink(AccountUrl);
    }

    [RelayCommand(CanExecute = nameof(CanRedeemVoucher))]
    private async Task RedeemVoucher()
    {
        // Validation comes before IsBusy is set, so a bad entry shows its problem in StatusText
        // and as a warning without contacting the server.
        var problem = describeVoucherProblem();
        if (problem is not null)
        {
            StatusText = problem;
            m_view.EventHandler.onWarning(Localizer.T("licence.voucher.needed", "Voucher needed"), problem);
            return;
        }

        // Setting IsBusy disables the redeem command during the request. The finally block clears
        // it even when activation throws.
        IsBusy = true;
        try
        {
            // The server gets the normalised code and the trimmed email. The bound properties keep
            // what the user typed.
            var result = await m_manager.ActivateVoucherAsync(VoucherCodeFormat.Normalise(VoucherCode), VoucherEmail.Trim());
            // Refresh runs before the notice so that the Activated message shows the new
            // StatusText.
            Refresh();
            switch (VoucherActivationNotice.ForStatus(result.Status))
            {
                case VoucherNoticeKind.Activated:
                    // Only a successful activation clears the code, which leaves a failed code in
                    // place to correct. The email is always kept.
                    VoucherCode = "";
                    m_view.EventHandler.onInfo(Localizer.T("licence.voucher.redeemed", "Voucher redeemed"), StatusText);
                    break;
                case VoucherNoticeKind.DeviceLimit:
                    m_view.EventHandler.onWarning(Localizer.T("licence.voucher.notWorking", "Voucher not working"),
                        Localizer.T("licence.voucher.alreadyActivated", "This voucher has already been activated."));
                    break;
                case VoucherNoticeKind.Invalid:
                    m_view.EventHandler.onWarning(Localizer.T("licence.voucher.notWorking", "Voucher not working"),
                        Localizer.T("licence.voucher.noLongerWorking", "This voucher no longer works."));
                    break;
                // Retryable results are reported as activation not being set up.
                case VoucherNoticeKind.Retryable:
                    m_view.EventHandler.onWarning(Localizer.T("licence.activate.serverNotConfigured", "Activation server not configured"),
                        Localizer.T("licence.voucher.notSetUp", "Voucher activation is not set up."));
                    break;
                default:
                    m_view.EventHandler.onWarning(Localizer.T("licence.voucher.needed", "Voucher needed"), InvalidMessage);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Exceptions from activation or from Refresh become an error notice, and the code and
            // email stay as entered.
            m_view.EventHandler.onError(Localizer.T("licence.voucher.couldNotRedeem", "Could not redeem the voucher"), ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void ImportLicence()
    {
        // The dialog opens in the manager's licence directory and lists .lic and .txt files, with
        // an all-files option.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Licence files|*.lic;*.txt|All files|*.*",
            Title = Localizer.T("licence.import.title", "Import licence"),
            InitialDirectory = m_manager.LicenseDirectory,
        };
        // ShowDialog returns a nullable bool, so both cancel and null end the import.
        if (dialog.ShowDialog() != true) return;

        string text;
        // Whitespace and line breaks around the token are trimmed. A read failure is reported and
        // nothing is imported.
        try { text = System.IO.File.ReadAllText(dialog.FileName).Trim(); }
        catch (Exception ex) { m_view.EventHandler.onError(Localizer.T("licence.import.couldNotRead", "Could not read the licence file"), ex); return; }

        // Refresh runs whether or not the token is valid, so the screen shows whatever state the
        // manager now holds.
        var result = m_manager.ImportToken(text);
        Refresh();
        if (result.IsValid)
        {
            m_view.EventHandler.onInfo(Localizer.T("licence.import.imported", "Licence imported"), StatusText);
        }
        else
        {
            m_view.EventHandler.onWarning(Localizer.T("licence.import.failed", "Licence import failed"), InvalidMessage);
        }
    }

    [RelayCommand]
    private void CopyMachineId()
    {
        // The copied notice is inside the try block, so it appears only when SetText did not
        // throw.
        try
        {
            System.Windows.Clipboard.SetText(MachineId);
            m_view.EventHandler.onInfo(Localizer.T("licence.machineId.action", "Copy machine ID"),
                Localizer.T("licence.machineId.copied", "Machine ID copied to the clipboard."));
        }
        catch (Exception)
        {
            // clipboard may be unavailable; ignore
        }
    }

    [RelayCommand]
    private async Task ClearLicence()
    {
        // Cancelling leaves the licence untouched. Confirming clears it through the manager and
        // then refreshes.
        var confirmed = await m_view.showConfirmMessage(
            "Remove licence", "Remove the licence from this computer?",
            "Remove", "Cancel");
        if (!confirmed) return;

        m_manager.ClearLicence();
        Refresh();
    }

    [RelayCommand]
    private async Task Deactivate()
    {
        var confirmed = await m_view.showConfirmMessage(
            "Deactivate this computer",
            "Release the licence from this computer so it can be used on another one?",
            "Deactivate", "Cancel");
        if (!confirmed) return;

        // IsBusy stays set through the whole flow, including the follow-up purchase prompt in the
        // NotActivated case.
        IsBusy = true;
        try
        {
            var result = await m_manager.DeactivateThisComputerAsync();
            Refresh();
            // Only Deactivated and NotActivated produce a message. Any other status just leaves
            // the refreshed screen.
            switch (result.Status)
            {
                case DeactivateStatus.Deactivated:
                    m_view.EventHandler.onInfo(
                        Localizer.T("licence.deactivate.done", "Computer deactivated"),
                        Localizer.T("licence.deactivate.done.detail", "The licence has been released from this computer."));
                    break;
                case DeactivateStatus.NotActivated:
                    // When deactivation fails because the computer was not activated, the user is
                    // offered a store page link.
                    var buyAgain = await m_view.showConfirmMessage(
                        "Licence not working",
                        "This licence could not be deactivated. Buy a new licence?",
                        "Buy licence", "Cancel");
                    if (buyAgain)
                    {
                        m_view.openWebLink("https://store.example/licence");
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            m_view.EventHandler.onError(Localizer.T("licence.deactivate.couldNotDeactivate", "Could not deactivate this computer"), ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void OpenStore()
    {
        // The view decides how the purchase page is opened.
        m_view.openBuyLicense();
    }
}
