namespace ELM.ViewModel.Config.Resources
{
    /// <summary>
    /// The texts the remote services rows read by member name.
    /// </summary>
    public static partial class Strings
    {
        public const string RemoteAccess_UnentitledNote = "Not included in your licence";
        public const string RemoteAccess_UserLastLogin_Never = "Never";
        public const string RemoteAccess_Status_Disabled = "Disabled";
        public const string RemoteAccess_Status_Active = "Active";
    }
}
