/*
 * A WPF dialog that collects a user name, password, role and set of granted services, in one of
 * three modes. The constructor builds one checkable row per service descriptor, pre-checks the
 * rows whose Id is in the granted list, and disables or collapses panels to suit the mode. OK
 * checks only the fields the chosen mode leaves in use, then sets DialogResult to true. The result
 * properties read the controls each time they are accessed, so the caller reads them after
 * ShowDialog returns true.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Model.RemoteAccess;
using ELM.Model.RemoteAccess.Identity;
using MahApps.Metro.Controls;

namespace ELM.View.Config
{
    /// <summary>
    /// Dialog for provisioning/updating a remote-service user. The caller
    /// reads the result off the public properties once ShowDialog returns
    /// <see langword="true"/>.
    /// </summary>
    public partial class ServiceUserWindow : MetroWindow
    {
        /// <summary>
        /// Only IsEnabled raises change notifications, so a checkbox bound to it stays in step both
        /// ways; Id, DisplayName and IsEntitled are set once, when the row is created.
        /// </summary>
        public sealed class ServiceCheckRow : ObservableObject
        {
            private bool m_isEnabled;

            public string Id { get; set; } = "";
            public string DisplayName { get; set; } = "";
            public bool IsEntitled { get; set; }
            public bool IsEnabled
            {
                get => m_isEnabled;
                set => SetProperty(ref m_isEnabled, value);
            }
        }

        /// <summary>
        /// Kept so ok_Click can decide which fields to check.
        /// </summary>
        private readonly ServiceUserWindowMode m_mode;

        public ServiceUserWindow(
            ServiceUserWindowMode mode,
            IEnumerable<RemoteServiceDescriptor> services,
            string? existingName = null,
            IEnumerable<string>? grantedServices = null,
            ServiceRole role = ServiceRole.Viewer)
        {
            InitializeComponent();
            m_mode = mode;

            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Owner falls back to null when there is no current application, and CenterOwner then
            // has no owner window to centre on.
            Owner = Application.Current?.MainWindow;

            // Ids are matched ignoring case, so a granted "Lights" checks a descriptor with Id
            // "lights"; a null list leaves every row unchecked.
            HashSet<string> granted = new(grantedServices
                ?? System.Array.Empty<string>(), System.StringComparer.OrdinalIgnoreCase);
            // A null services argument gives an empty list rather than an exception.
            foreach (RemoteServiceDescriptor d in services ?? System.Array.Empty<RemoteServiceDescriptor>())
            {
                ServiceRows.Add(new ServiceCheckRow
                {
                    Id = d.Id,
                    DisplayName = d.DefaultDisplayName,
                    IsEntitled = RemoteServiceRegistry.SafeIsEntitled(d),
                    IsEnabled = granted.Contains(d.Id)
                });
            }
            // The list binds to the same collection that SelectedServices reads, so ticking a box
            // changes the result directly.
            servicesList.ItemsSource = ServiceRows;

            // Role picker -- Viewer (read-only) / Operator, pre-selecting
            // the role passed in.
            roleCombo.ItemsSource = new[] { ServiceRole.Viewer, ServiceRole.Operator };
            // A role other than these two matches no item, leaving the combo empty; Role then
            // falls back to Viewer.
            roleCombo.SelectedItem = role;

            // Pre-fill / disable bits based on the mode.
            nameBox.Text = existingName ?? "";
            // AddUser keeps every panel as it is; the other two modes lock the name so it can't be
            // changed.
            switch (mode)
            {
                case ServiceUserWindowMode.AddUser:
                    Title = "Add Service User";
                    break;
                case ServiceUserWindowMode.SetPassword:
                    Title = "Reset Password";
                    namePanel.IsEnabled = false;
                    rolePanel.Visibility = Visibility.Collapsed;
                    servicesPanel.Visibility = Visibility.Collapsed;
                    break;
                case ServiceUserWindowMode.EditServices:
                    Title = "Edit Services: " + (existingName ?? "(unknown)");
                    namePanel.IsEnabled = false;
                    passwordPanel.Visibility = Visibility.Collapsed;
                    rolePanel.Visibility = Visibility.Collapsed;
                    break;
            }

            okBtn.Click += ok_Click;
            cancelBtn.Click += (s, a) => { DialogResult = false; Close(); };
            Loaded += (s, a) =>
            {
                // Focus is set on Loaded because controls can't take focus before the window is
                // shown; EditServices leaves focus alone.
                if (mode == ServiceUserWindowMode.AddUser) nameBox.Focus();
                else if (mode == ServiceUserWindowMode.SetPassword) passwordBox.Focus();
            };
        }

        /// <summary>One row per available service, checked when granted.</summary>
        public ObservableCollection<ServiceCheckRow> ServiceRows { get; } = new ObservableCollection<ServiceCheckRow>();

        /// <summary>
        /// Trimming means a name of only spaces counts as empty in the AddUser check.
        /// </summary>
        public string UserName => nameBox.Text?.Trim() ?? "";
        public string Password => passwordBox.Password ?? "";
        public ServiceRole Role =>
            roleCombo.SelectedItem is ServiceRole r ? r : ServiceRole.Viewer;
        /// <summary>
        /// The services the new/updated user should be granted -- the Id of
        /// every checked row in the list.
        /// </summary>
        public IReadOnlyList<string> SelectedServices =>
            ServiceRows.Where(a => a.IsEnabled).Select(a => a.Id).ToList();

        private void ok_Click(object sender, RoutedEventArgs a)
        {
            // A name is required only when adding; in the other modes the name box is disabled and
            // holds the existing name.
            if (m_mode == ServiceUserWindowMode.AddUser && UserName.Length == 0)
            {
                showError("Username can't be empty.");
                return;
            }
            // Password rules apply in AddUser and SetPassword, the modes that show the password
            // panel.
            if (m_mode != ServiceUserWindowMode.EditServices)
            {
                // Length counts UTF-16 characters, so "abcdefg" (7) is rejected and "abcdefgh" (8)
                // passes.
                if (Password.Length < 8)
                {
                    showError("Password must be at least 8 characters.");
                    return;
                }
                // Ordinal comparison makes the match case-sensitive and exact.
                if (!string.Equals(Password, confirmBox.Password, System.StringComparison.Ordinal))
                {
                    showError("Password and confirmation don't match.");
                    return;
                }
            }
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Leaves the dialog open; the message stays until a later error replaces it.
        /// </summary>
        private void showError(string message)
        {
            errorText.Text = message;
            errorText.Visibility = Visibility.Visible;
        }
    }
}
