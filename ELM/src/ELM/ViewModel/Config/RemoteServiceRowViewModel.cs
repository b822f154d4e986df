using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Model.RemoteAccess;

namespace ELM.ViewModel.Config
{
    /// <summary>
    /// Config-dialog "Remote Services" tab row: one remote service, toggled
    /// independently through its "Enabled" checkbox; licence entitlement is
    /// shown alongside.
    /// </summary>
    public sealed partial class RemoteServiceRowViewModel : ObservableObject
    {
        private readonly System.Action<RemoteServiceRowViewModel> m_onChanged;

        public RemoteServiceRowViewModel(RemoteServiceDescriptor descriptor, bool isEnabled,
            bool isEntitled, System.Action<RemoteServiceRowViewModel> onChanged)
        {
            Id = descriptor.Id;
            DisplayName = descriptor.DefaultDisplayName;
            IsEntitled = isEntitled;
            // Sets the backing field directly so the initial value does not raise the change
            // callback.
            _isEnabled = isEnabled;
            m_onChanged = onChanged;
        }

        public string Id { get; }

        public string DisplayName { get; }

        /// <summary>
        /// Whether the licence tier includes this service.
        /// </summary>
        public bool IsEntitled { get; }

        /// <summary>
        /// Empty for entitled services, so the note only shows when the licence lacks the service.
        /// </summary>
        public string UnavailableReason => IsEntitled ? "" : Resources.Strings.RemoteAccess_UnentitledNote;

        [ObservableProperty]
        private bool _isEnabled;

        /// <summary>
        /// Fires after every change of IsEnabled, including toggles on unentitled rows; a null
        /// callback is skipped.
        /// </summary>
        partial void OnIsEnabledChanged(bool value) => m_onChanged?.Invoke(this);
    }
}
