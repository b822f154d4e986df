using ELM.Model.RemoteAccess.Identity;

namespace ELM.ViewModel.Config
{
    /// <summary>
    /// One row of the "Remote Services" tab's Sessions table — a live remote
    /// user session.
    /// </summary>
    public sealed class ServiceSessionRowViewModel
    {
        public ServiceSessionRowViewModel(ServiceSession s)
        {
            Id = s.Id;
            UserName = s.UserName;
            RemoteAddress = s.RemoteAddress;
            // Both times are converted from UTC to local time and formatted once, using the
            // current culture's short date and time.
            SignedIn = s.CreatedUtc.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture);
            LastSeen = s.LastSeenUtc.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture);
        }

        public string Id { get; }
        public string UserName { get; }
        public string RemoteAddress { get; }
        public string SignedIn { get; }
        public string LastSeen { get; }
    }
}
