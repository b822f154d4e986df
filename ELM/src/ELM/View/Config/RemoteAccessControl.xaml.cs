/*
 * Code-behind for a settings panel that manages remote service access. It sets a
 * RemoteAccessConfigViewModel as DataContext and turns button clicks into dialogs and view-model
 * calls. init must run first, because it stores the main view and creates the view model. The
 * handlers read the view model back from DataContext and return early when it is missing. User and
 * certificate edits go through a ServiceUserWindow dialog, and the dialog's results are copied
 * into the view model. Outcomes are reported as info or error messages through the main view's
 * event handler.
 */
#nullable enable
using System;
using System.Windows;
using System.Windows.Controls;
using ELM.ViewModel.Config;

namespace ELM.View.Config
{
    public partial class RemoteAccessControl : UserControl
    {
        /// <summary>
        /// Set by init and null until then; the null-conditional calls below drop messages while it
        /// is unset.
        /// </summary>
        private IMainView? m_mainView;

        public RemoteAccessControl()
        {
            InitializeComponent();
        }

        public void init(IMainView mainView)
        {
            m_mainView = mainView;
            // The view model is built from the main view's console and replaces any earlier
            // DataContext, so calling init again discards the previous view model.
            DataContext = new RemoteAccessConfigViewModel(mainView.Console);
        }

        /// <summary>
        /// Null whenever DataContext is not this view-model type, for example before init has run.
        /// </summary>
        private RemoteAccessConfigViewModel? ViewModel => DataContext as RemoteAccessConfigViewModel;

        public void refresh()
        {
            ViewModel?.RefreshStatus();
            ViewModel?.RefreshSessions();
        }

        private void copyUrl_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is copied when the URL text is null or empty.
            if (ViewModel == null || string.IsNullOrEmpty(ViewModel.UrlText)) return;
            try
            {
                Clipboard.SetText(ViewModel.UrlText);
                m_mainView?.EventHandler?.onInfo("Service Access", "URL copied to the clipboard.");
            }
            catch (Exception ex)
            {
                // Clipboard failures are only logged as warnings; the user sees no error message.
                ELM.Model.Diagnostics.Log.Warn("Copy URL failed: " + ex.Message);
            }
        }

        private void openUrl_Click(object sender, RoutedEventArgs e)
        {
            var url = ViewModel?.SelectedAddress;
            if (string.IsNullOrEmpty(url)) return;
            try
            {
                // UseShellExecute hands the address to the shell, which opens it with the default
                // handler for its scheme, such as a browser for an http address.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                m_mainView?.EventHandler?.onError("Open URL failed", ex);
            }
        }

        private void addUser_Click(object sender, RoutedEventArgs e)
        {
            var vm = ViewModel;
            if (vm == null) return;
            // Opens the dialog in add mode, offers every registered service, presets no name or
            // services, and starts with the Viewer role.
            var window = new ServiceUserWindow(
                ServiceUserWindowMode.AddUser,
                m_mainView!.Console.ServiceRegistry.All,
                null, null, ELM.Model.RemoteAccess.Identity.ServiceRole.Viewer);
            if (window.ShowDialog() != true) return;
            vm.NewUserName = window.UserName;
            vm.NewUserRole = window.Role;
            // Name and role are set on the view model before AddUser runs, while the password and
            // services are passed as arguments. On failure, the view model's NewUserError text
            // becomes the error message.
            if (!vm.AddUser(window.Password, window.SelectedServices))
                m_mainView?.EventHandler?.onError("Add User", new InvalidOperationException(vm.NewUserError));
        }

        private void setPassword_Click(object sender, RoutedEventArgs e)
        {
            var vm = ViewModel;
            if (vm?.SelectedUser == null) { warnNoSelection(); return; }
            var window = new ServiceUserWindow(ServiceUserWindowMode.SetPassword, m_mainView!.Console.ServiceRegistry.All, vm.SelectedUser.Name, null, ELM.Model.RemoteAccess.Identity.ServiceRole.Viewer);
            if (window.ShowDialog() != true) return;
            if (vm.SetPassword(vm.SelectedUser.Id, window.Password))
                m_mainView?.EventHandler?.onInfo("Set Password", "Password updated.");
            else
                m_mainView?.EventHandler?.onError("Set Password", new InvalidOperationException(vm.NewUserError));
        }

        private void editServices_Click(object sender, RoutedEventArgs e)
        {
            var vm = ViewModel;
            if (vm?.SelectedUser == null) { warnNoSelection(); return; }
            // Re-reads the user from the console's ServiceUsers by id, so the dialog starts from
            // the stored name, services and role. If the id is no longer found, nothing happens.
            var user = m_mainView!.Console.ServiceUsers.FindById(vm.SelectedUser.Id);
            if (user == null) return;
            var window = new ServiceUserWindow(ServiceUserWindowMode.EditServices, m_mainView.Console.ServiceRegistry.All, user.Name, user.Services, user.Role);
            if (window.ShowDialog() != true) return;
            vm.SetUserServices(user.Id, window.SelectedServices);
        }

        /// <summary>
        /// Declared async void because this event handler awaits a confirmation dialog before
        /// acting.
        /// </summary>
        private async void removeUser_Click(object sender, RoutedEventArgs e)
        {
            var vm = ViewModel;
            if (vm?.SelectedUser == null) { warnNoSelection(); return; }
            var name = vm.SelectedUser.Name;
            bool confirmed = await m_mainView!.showConfirmMessage("Remove User",
                "Remove user \u201C" + name + "\u201D?",
                "This takes effect immediately: their sign-in is ended and any open service viewer for that account is closed.",
                "Remove");
            // The command runs with a null parameter, so it does not receive the name captured
            // above; the view model decides which user is removed.
            if (confirmed)
                ((System.Windows.Input.ICommand)vm.RemoveUserCommand).Execute(null);
        }

        private void browseCert_Click(object sender, RoutedEventArgs e)
        {
            var vm = ViewModel;
            if (vm == null) return;
            var path = ViewConstants.browseForFile("Select HTTPS Certificate (.pfx)", ".pfx", "PFX certificates (*.pfx)|*.pfx");
            if (string.IsNullOrEmpty(path)) return;
            vm.CertPath = path;
        }

        private void certPassword_Click(object sender, RoutedEventArgs e)
        {
            var vm = ViewModel;
            if (vm == null) return;
            // Reuses the user dialog in password mode, with no services and "certificate" as the
            // shown name, to collect the certificate password.
            var window = new ServiceUserWindow(ServiceUserWindowMode.SetPassword,
                Array.Empty<ELM.Model.RemoteAccess.RemoteServiceDescriptor>(), "certificate", null, ELM.Model.RemoteAccess.Identity.ServiceRole.Viewer);
            window.Title = "Certificate Password";
            if (window.ShowDialog() != true) return;
            vm.SetCertPassword(window.Password);
        }

        private void exportCert_Click(object sender, RoutedEventArgs e)
        {
            var vm = ViewModel;
            if (vm == null) return;
            // The save dialog suggests elm-ca.crt as the file name; a cancelled dialog yields an
            // empty path, and the handler returns early.
            var path = ViewConstants.browseForFileSave("Export CA Certificate", ".crt", "Certificates (*.crt)|*.crt|All files (*.*)|*.*", "elm-ca.crt");
            if (string.IsNullOrEmpty(path)) return;
            if (vm.ExportCertificate(path, out var error))
                m_mainView?.EventHandler?.onInfo("Export Certificate", "CA certificate exported. Install it on each device you connect from.");
            else
                m_mainView?.EventHandler?.onError("Export Certificate", new InvalidOperationException(error));
        }

        /// <summary>
        /// Shared by the per-user handlers whenever no user is selected.
        /// </summary>
        private void warnNoSelection()
        {
            m_mainView?.EventHandler?.onInfo("Service Access", "Select a user first.");
        }
    }
}
