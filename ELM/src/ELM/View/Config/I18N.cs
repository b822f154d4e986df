namespace ELM.View.Config
{
    /// <summary>
    /// The error texts the about page reads by member name.
    /// </summary>
    internal static class I18N
    {
        public const string ErrorTitle = "Error";
        public const string UnableToChangeSetting = "Unable to change the setting";
        public const string UnableToOpenLogFolder = "Unable to open the log folder";
        public const string UnableToFindLatestVersion = "Unable to find the latest version";
        public const string UnableToReadReleaseNotes = "Unable to read the release notes";
        public const string UnableToCopySysInfo = "Unable to copy the system information";
    }
}
