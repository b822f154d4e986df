namespace ELM.View.Devices
{
    /// <summary>
    /// Localizer ids the device panels hand to the main window's dialogs.
    /// </summary>
    public static class LCID
    {
        public const string T_CONFIRM_MESSAGE_BOX = "Confirm message box";
    }
}
