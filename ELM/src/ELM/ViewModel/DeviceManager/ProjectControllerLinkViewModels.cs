/*
 * Supplies the row view models for the project controller screens and the link dialog.
 * ProjectControllerRowViewModel reads fixed facts from its ProjectController on every access and
 * holds observable status fields. Update rewrites those fields from a ProjectControllerStatus,
 * turning each state into a status line, a detail, an explanation and two action labels in English
 * or Dutch through Localizer.T. LinkCandidateViewModel wraps one Gateway, resolves its support
 * level once when it is built, and forwards its Identify and Choose commands to callbacks the
 * caller supplies. The remaining classes are immutable rows holding preformatted strings for a
 * change review, a manual port plan and a manual check list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELM.Model;
using ELM.Model.Devices;
using ELM.Model.Devices.DeviceManager;
using ELM.View;
using System;

namespace ELM.ViewModel.DeviceManager
{
    /// <summary>
    /// One controller's row: a plain-language status next to the technical device name.
    /// </summary>
    public sealed partial class ProjectControllerRowViewModel : ObservableObject
    {
        public ProjectControllerRowViewModel(ProjectController controller)
        {
            Controller = controller;
        }

        public ProjectController Controller { get; }
        public string Id => Controller.Id;
        public string Name => Controller.Name;

        public string Model
        {
            get
            {
                // An empty display model falls back to "Unknown model".
                var model = ProjectControllerModels.DisplayModel(Controller);
                return model.Length > 0 ? model : "Unknown model";
            }
        }

        public string Universes => ProjectControllerStatusEvaluator.FormatRanges(Controller.ExpectedUniverses);

        /// <summary>
        /// SupportText and IsConfigurable each call CanConfigure afresh with a null second
        /// argument, so both reflect the controller as it is when they are read.
        /// </summary>
        public string SupportText => ProjectControllerModels.CanConfigure(Controller, null)
            ? Localizer.T("Can be set up", "Kan worden ingesteld")
            : Localizer.T("Needs manual setup", "Handmatige instelling vereist");

        public bool IsConfigurable => ProjectControllerModels.CanConfigure(Controller, null);

        /// <summary>
        /// The toolkit's source generator turns each field into a public property, such as State or
        /// Mac, that raises PropertyChanged; Mac and Ip show "-" until Update sets them.
        /// </summary>
        [ObservableProperty] private ProjectControllerState _state;
        [ObservableProperty] private Gateway _gateway;
        [ObservableProperty] private string _mac = "-";
        [ObservableProperty] private string _ip = "-";
        [ObservableProperty] private string _statusText = "";
        [ObservableProperty] private string _statusDetail = "";
        [ObservableProperty] private string _explain = "";
        [ObservableProperty] private string _primaryText = "";
        [ObservableProperty] private string _secondaryText = "";
        [ObservableProperty] private bool _isLinked;

        /// <summary>
        /// The bound status fields change only here, so this must be called again for each new
        /// status.
        /// </summary>
        internal void Update(ProjectControllerStatus status)
        {
            var c = Controller;
            State = status.State;
            Gateway = status.Gateway;

            // Mac shows "-" unless the controller is linked, and Ip shows "-" when the status has
            // no gateway or that gateway's address is empty.
            IsLinked = c.IsLinked;
            Mac = c.IsLinked ? c.LinkedMac : "-";
            Ip = status.Gateway != null && !string.IsNullOrEmpty(status.Gateway.Ip) ? status.Gateway.Ip : "-";

            var model = ProjectControllerModels.DisplayModel(c);
            var configurable = IsConfigurable;

            // Ip is assigned before this switch because several texts interpolate the updated Ip
            // property; a state not listed here leaves every text field as the previous Update set
            // it.
            switch (status.State)
            {
                case ProjectControllerState.WaitingForHardware:
                    StatusText = Localizer.T("Waiting", "Wachten");
                    StatusDetail = Localizer.T("MAC not linked", "MAC niet gekoppeld");
                    // An empty model name is replaced inside the sentence by a localized word for
                    // "unknown".
                    Explain = Localizer.T(
                        "This {0} controller has no hardware behind it yet. ELM reads its MAC address as soon as it is plugged in and connected.",
                        "Deze {0} controller heeft nog geen hardware erachter. ELM leest het MAC-adres zodra hij is aangesloten.",
                        model.Length > 0 ? model : Localizer.T("unknown", "onbekende"));
                    PrimaryText = Localizer.T("Link", "Koppelen");
                    SecondaryText = Localizer.T("Link", "Koppelen");
                    break;

                case ProjectControllerState.NotSeen:
                    StatusText = Localizer.T("Not seen", "Niet gezien");
                    // The detail is the linked MAC itself, which is the address that gave no
                    // answer.
                    StatusDetail = c.LinkedMac;
                    Explain = Localizer.T(
                        $"No device with MAC {c.LinkedMac} answered on the network. If you are offline, this is expected and can only be re-checked once the show network is available.",
                        $"Geen apparaat met MAC {c.LinkedMac} reageerde op het netwerk. Als je offline bent is dit verwacht; opnieuw controleren kan pas als het showdnetwerk er is.");
                    PrimaryText = Localizer.T("Link", "Koppelen");
                    SecondaryText = Localizer.T("Link", "Koppelen");
                    break;

                case ProjectControllerState.NeedsSetup:
                    StatusText = Localizer.T("Needs setup", "Instelling nodig");
                    // Configurability decides whether the texts describe a mismatch ELM can
                    // correct or an unsupported device, and whether the primary action shows
                    // changes or only offers linking.
                    StatusDetail = configurable ? Localizer.T("IP / universe mismatch", "IP / universe klopt niet") : Localizer.T("Unsupported device", "Niet-ondersteund apparaat");
                    Explain = configurable
                        ? Localizer.T($"ELM found my device at {Ip}, but its universe settings do not match. I can set it up for you and check again.", $"ELM vond mijn apparaat op {Ip}, maar de universe-instellingen kloppen niet. ELM kan het voor je instellen en opnieuw controleren.")
                        : Localizer.T($"My device at {Ip} ({model}) is not one ELM can configure automatically, and its universe settings do not match.", $"Mijn apparaat op {Ip} ({model}) kan ELM niet zelf instellen, en de universe-instellingen kloppen niet.");
                    PrimaryText = configurable ? Localizer.T("Show changes", "Toon wijzigingen") : Localizer.T("Link", "Koppelen");
                    SecondaryText = Localizer.T("Change device", "Apparaat wijzigen");
                    break;

                case ProjectControllerState.Mismatch:
                    StatusText = Localizer.T("Mismatch", "Komt niet overeen");
                    // An IP difference takes precedence, and missing universes are described only
                    // when IpMismatch is null.
                    StatusDetail = status.IpMismatch != null
                        ? Localizer.T($"IP differs (device is on {status.IpMismatch}, project uses {c.AssignedIp})", $"IP wijkt af (apparaat op {status.IpMismatch}, project gebruikt {c.AssignedIp})")
                        : Localizer.T($"Missing universes {ProjectControllerStatusEvaluator.FormatRanges(status.MissingUniverses)}", $"Ontbrekende universes {ProjectControllerStatusEvaluator.FormatRanges(status.MissingUniverses)}");
                    Explain = Localizer.T(
                        "ELM found my device, but it does not match what this project expects.",
                        "ELM vond mijn apparaat, maar het komt niet overeen met wat dit project verwacht.");
                    PrimaryText = configurable ? Localizer.T("Show changes", "Toon wijzigingen") : Localizer.T("Link", "Koppelen");
                    SecondaryText = Localizer.T("Change device", "Apparaat wijzigen");
                    break;

                case ProjectControllerState.Ready:
                    StatusText = Localizer.T("Ready", "Klaar");
                    // UniversesChecked tells whether the match covered universes or only the IP.
                    StatusDetail = status.UniversesChecked ? Localizer.T("IP and universes match", "IP en universes kloppen") : Localizer.T("IP matches", "IP klopt");
                    Explain = Localizer.T(
                        $"ELM is attached to this controller at {Ip} and it matches the project.",
                        $"ELM is gekoppeld aan deze controller op {Ip} en die klopt met het project.");
                    PrimaryText = Localizer.T("Change device", "Apparaat wijzigen");
                    SecondaryText = Localizer.T("Link", "Koppelen");
                    break;

                case ProjectControllerState.Offline:
                    StatusText = Localizer.T("Not reachable", "Niet bereikbaar");
                    // A null gateway, or one that did not answer ping, gives "No answer"; a ping
                    // reply with no Art-Net response gives "Art-Net silent".
                    StatusDetail = status.Gateway?.RespondsToPing == true ? Localizer.T("Art-Net silent", "Art-Net zwijgt") : Localizer.T("No answer", "Geen antwoord");
                    Explain = Localizer.T(
                        "The device did not answer the Art-Net poll. Check that it is powered and on the show network.",
                        "Het apparaat gaf geen antwoord op de Art-Net-vraag. Controleer of het aan staat en op het showdnetwerk zit.");
                    PrimaryText = Localizer.T("Check again", "Opnieuw controleren");
                    SecondaryText = Localizer.T("Link", "Koppelen");
                    break;
            }
        }
    }

    /// <summary>One device that can be linked to a controller.</summary>
    public sealed partial class LinkCandidateViewModel : ObservableObject
    {
        private readonly Action<Gateway> _identify;
        private readonly Action<Gateway> _choose;

        /// <summary>
        /// The support level is resolved once here, so SupportText and IsConfigurable keep that
        /// result for the life of the row.
        /// </summary>
        public LinkCandidateViewModel(Gateway gateway, string controllerId, bool isCurrent, Action<Gateway> identify, Action<Gateway> choose)
        {
            Gateway = gateway;
            _identify = identify;
            _choose = choose;

            // isCurrent switches the button text between confirming the present link and offering
            // a new one.
            ChooseText = isCurrent
                ? Localizer.T($"This is {controllerId}", $"Dit is {controllerId}")
                : Localizer.T($"Use as {controllerId}", $"Gebruik als {controllerId}");

            var match = ProfileResolver.Shared.Resolve(gateway);
            // Only a supported profile whose configuration is ready counts as configurable;
            // Unsupported gets its own text, and every other combination asks for manual setup.
            SupportText = match.Level == DeviceSupportLevel.Supported && match.ConfigReady
                ? Localizer.T("ELM can set this up", "ELM kan dit instellen")
                : match.Level == DeviceSupportLevel.Unsupported
                    ? Localizer.T("Not supported by ELM", "Niet ondersteund door ELM")
                    : Localizer.T("Manual setup needed", "Handmatige instelling nodig");
            IsConfigurable = match.Level == DeviceSupportLevel.Supported && match.ConfigReady;
        }

        public Gateway Gateway { get; }
        public string Name => Gateway.DisplayName;
        public string Ip => Gateway.Ip;
        public string Mac => Gateway.MacAddress;
        public string Firmware => Gateway.FirmwareVersion;
        public string SupportText { get; }
        public bool IsConfigurable { get; }
        public string ChooseText { get; }

        /// <summary>
        /// The generator exposes these methods as IdentifyCommand and ChooseCommand; a null
        /// callback makes them do nothing.
        /// </summary>
        [RelayCommand] private void Identify() => _identify?.Invoke(Gateway);
        [RelayCommand] private void Choose() => _choose?.Invoke(Gateway);
    }

    /// <summary>One setting change: its current value and its value afterwards.</summary>
    public sealed class ReviewChangeRow
    {
        public ReviewChangeRow(string setting, string now, string after)
        {
            Setting = setting;
            // A null or empty value displays as "Unknown", so the review table never shows a blank
            // cell.
            Now = string.IsNullOrEmpty(now) ? "Unknown" : now;
            After = string.IsNullOrEmpty(after) ? "Unknown" : after;
        }

        public string Setting { get; }
        public string Now { get; }
        public string After { get; }
    }

    /// <summary>One port row in the manual port plan.</summary>
    public sealed class ManualPortRow
    {
        /// <summary>
        /// Every value is stored as given, already formatted for display, without parsing or
        /// checking.
        /// </summary>
        public ManualPortRow(string port, string pixelType, string pixels, string universes, string order, string depth, string strings)
        {
            Port = port;
            PixelType = pixelType;
            Pixels = pixels;
            Universes = universes;
            Order = order;
            Depth = depth;
            Strings = strings;
        }

        public string Port { get; }
        public string PixelType { get; }
        public string Pixels { get; }
        public string Universes { get; }
        public string Order { get; }
        public string Depth { get; }
        public string Strings { get; }
    }

    /// <summary>One check in the manual guide.</summary>
    public sealed class ManualCheckRow
    {
        /// <summary>
        /// The kind is stored unchanged alongside its label and detail.
        /// </summary>
        public ManualCheckRow(ManualCheckKind kind, string label, string detail)
        {
            Kind = kind;
            Label = label;
            Detail = detail;
        }

        public ManualCheckKind Kind { get; }
        public string Label { get; }
        public string Detail { get; }
    }
}
