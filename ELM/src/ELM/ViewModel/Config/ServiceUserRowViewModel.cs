/*
 * Turns one ServiceUser into read-only display values for a users-table row, copied once in the
 * constructor; only StatusText is computed on each read.
 */
using ELM.Model.RemoteAccess.Identity;

namespace ELM.ViewModel.Config
{
    /// <summary>
    /// One row of the "Remote Services" tab's Users table: presentation fields
    /// for the view.
    /// </summary>
    public sealed class ServiceUserRowViewModel
    {
        public ServiceUserRowViewModel(ServiceUser user)
        {
            Id = user.Id;
            Name = user.Name;
            Role = user.Role;
            IsDisabled = user.IsDisabled;
            // A null service list shows as an empty string; ["a", "b"] shows as "a, b".
            Services = string.Join(", ", user.Services ?? new System.Collections.Generic.List<string>());
            // A login time is shown in local time with the current culture's short date and time
            // pattern; no login shows the "never" resource text.
            LastLogin = user.LastLoginUtc.HasValue
                ? user.LastLoginUtc.Value.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture)
                : Resources.Strings.RemoteAccess_UserLastLogin_Never;
        }

        public string Id { get; }
        public string Name { get; }
        public ServiceRole Role { get; }
        public bool IsDisabled { get; }
        public string Services { get; }
        public string LastLogin { get; }

        public string StatusText => IsDisabled
            ? Resources.Strings.RemoteAccess_Status_Disabled
            : Resources.Strings.RemoteAccess_Status_Active;
    }
}
