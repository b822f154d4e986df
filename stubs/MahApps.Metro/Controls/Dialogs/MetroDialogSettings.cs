// Stands in for MahApps.Metro.Controls.Dialogs.MetroDialogSettings: button texts, the focused button and the preset input text of a dialog.
namespace MahApps.Metro.Controls.Dialogs
{
    public class MetroDialogSettings
    {
        public string AffirmativeButtonText { get; set; } = "OK";

        public string NegativeButtonText { get; set; } = "Cancel";

        public string FirstAuxiliaryButtonText { get; set; } = "Cancel";

        public MessageDialogResult DefaultButtonFocus { get; set; } = MessageDialogResult.Negative;

        public string DefaultText { get; set; } = "";
    }
}
