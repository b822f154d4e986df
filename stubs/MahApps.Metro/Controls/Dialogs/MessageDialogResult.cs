// Stands in for MahApps.Metro.Controls.Dialogs.MessageDialogResult: the button a message dialog was closed with.
namespace MahApps.Metro.Controls.Dialogs
{
    /// <summary>Canceled is the answer when the dialog is closed without a button.</summary>
    public enum MessageDialogResult
    {
        Canceled,
        Negative,
        Affirmative,
        FirstAuxiliary,
    }
}
