/*
 * Shows the licence state and hardware identifier and lets the user import, export or delete
 * licence files. init subscribes to LicenceManager.LicenceChange and fills the view. populate
 * rebuilds the title, summary, licence list and buttons. It runs again on every licence change
 * through the dispatcher, each time the control becomes visible, and after every import attempt.
 * The two static helpers take their target elements as parameters: one builds a buy-a-license
 * sentence and the other a QR-code tooltip for the hardware id.
 */
using ELM.Model.Diagnostics;
using ELM.Model.Licence;
using ELM.Model.Media;
using ELM.ViewModel.Config;
using QRCoder;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using wf = System.Windows.Forms;
using ws = System.Windows;

namespace ELM.View.Config
{
    /// <summary>
    /// Interaction logic for LicenceConfigControl.xaml
    /// </summary>
    public partial class LicenceConfigControl : UserControl
    {
        /// <summary>
        /// Set by init and read by populate and the button handlers, so init must come before any
        /// of them.
        /// </summary>
        private LicenceManager m_manager;
        private IMainView m_view;

        public LicenceConfigControl()
        {
            InitializeComponent();

            importBtn.Click += importBtn_Click;
            exportBtn.Click += exportBtn_Click;
            IsVisibleChanged += LicenceConfigControl_IsVisibleChanged;
        }

        public void init(LicenceManager manager, IMainView view)
        {
            m_manager = manager;
            m_view = view;

            m_manager.LicenceChange += m_manager_LicenceChange;
            populate();
        }

        private void m_manager_LicenceChange(Model.Licence.Licence licence)
        {
            // Posted to the dispatcher so populate touches the controls on the UI thread.
            Dispatcher.BeginInvoke((Action)(() => { populate(); }));
        }

        private void LicenceConfigControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs a)
        {
            if (IsVisible == true)
            {
                populate();
                // Runs after populate, which has just written the current hardware id into
                // licenseCode.
                initQrCodeForHardwareId(hardwareIdBox, licenseCode.Text);
            }
        }

        public static void setTextBlockBuyLicenseContent(TextBlock box, string preText, string postText, IMainView view)
        {
            // Rebuilds the inlines as preText, "Please ", a "buy a license" link, then "." and
            // postText. For example, pre "Manage your licenses. " yields "Manage your licenses.
            // Please buy a license." followed by postText.
            box.Inlines.Clear();
            box.Inlines.Add(preText + "Please ");
            
            // The link target is the base URL plus a localized path segment.
            Hyperlink link = new Hyperlink(){NavigateUri = new Uri(Model.ExternalUrls.BaseUrl + "/" + texts.user_interface_licence_buy_link_0F4)};

            // Clicking the link hands off to the main view's openBuyLicense.
            link.RequestNavigate += (sender, a) =>
            {
                view.openBuyLicense();
            };

            link.Inlines.Add(Localizer.T(texts.ELM_View_LicenceConfigControl_setTextBlockBuyLicenseContent_buy_a_license_cRf, "buy a license"));
            box.Inlines.Add(link);

            box.Inlines.Add(@"." + postText);
        }

        public static void initQrCodeForHardwareId(FrameworkElement hardwareIdBox, string hardwareId)
        {
            using (QRCodeGenerator qrGenerator = new QRCodeGenerator())
            {
                // Encodes the hardware id with QRCoder's Q error-correction level.
                using (QRCodeData qrCodeData = qrGenerator.CreateQrCode(hardwareId, QRCodeGenerator.ECCLevel.Q))
                {
                    using (QRCode qrCode = new QRCode(qrCodeData))
                    {
                        // Uses 20 pixels per module, near-black modules on opaque white, with the
                        // quiet-zone border drawn.
                        using (System.Drawing.Bitmap qrCodeAsBitmap = qrCode.GetGraphic(20, System.Drawing.Color.FromArgb(255, 20, 20, 20), System.Drawing.Color.FromArgb(255, 255, 255, 255), drawQuietZones: true))
                        {
                            // Only the converted image is kept on the tooltip; the QRCoder objects
                            // and the bitmap are disposed as these using blocks end.
                            ToolTip toolTip = new ToolTip();
                            toolTip.Content = new System.Windows.Controls.Image() { Source = BitmapHelpers.convertToBitmapSource(qrCodeAsBitmap, 296) };
                            // A fully transparent border brush, so the tooltip shows just the
                            // code.
                            toolTip.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0, 0, 0, 0));
                            ViewConstants.configureInstantValueToolTip(hardwareIdBox);
                            // The tooltip opens above the box with no horizontal offset.
                            ToolTipService.SetPlacement(hardwareIdBox, System.Windows.Controls.Primitives.PlacementMode.Top);
                            ToolTipService.SetHorizontalOffset(hardwareIdBox, 0);
                            hardwareIdBox.ToolTip = toolTip;
                        }
                    }
                }
            }
        }

        private void populate()
        {
            // Cleared first because both branches rewrite the title.
            titleBox.Inlines.Clear();

            // With status errors, the view shows the status text, reveals the reset panel and
            // disables import.
            if (m_manager.Status.HasErrors)
            {
                titleBox.Text = Localizer.T(texts.user_interface_licence__manage_commercial_licences_3Y6, "Manage commercial licenses");
                currentBox.Text = m_manager?.Status.ToString();

                resetPanel.Visibility = Visibility.Visible;
                importBtn.IsEnabled = false;
            }
            else
            {
                if (m_manager.Licences.Count > 0)
                {
                    // The title wording depends on whether any licences are loaded.
                    setTextBlockBuyLicenseContent(titleBox, Localizer.T(texts.user_interface_licence_manage_your_licenses_N3h, "Manage your licenses. "),
                                                            Localizer.T(texts.user_interface_licence_before_your_licenses_expire_78d, "Before your license expires,  "), m_view);
                }
                else
                {
                    setTextBlockBuyLicenseContent(titleBox, Localizer.T(texts.user_interface_licence_to_use_the_remote_control_features_xb7, "To use the remote control features, "),
                                                            Localizer.T(texts.user_interface_licence__you_will_need_to_buy_a_photopic_r_e_7_OH8, ", you will need to buy a license"), m_view);
                }

                // The list is rebuilt from the manager on every populate.
                licenceList.populate(m_manager, m_view);

                string str = "";

                // For any type but Unlimited, the summary starts "You are currently licensed to "
                // and adds "an unlimited" when MaxUniverses exceeds 10000, or "up to N" otherwise;
                // 64 gives "You are currently licensed to up to 64". Unlimited with licences uses
                // "Your licenses will allow you ", and Unlimited with none leaves the summary
                // empty.
                if (m_manager.Licence.Type != Model.Licence.Licence.LicenceType.Unlimited)
                {
                    str = Localizer.T(texts.user_interface_licence_you_are_currently_licensed_to_for_1w4, "You are currently licensed to ");

                    if (m_manager.MaxUniverses > 10000)
                    {
                        str += Localizer.T(texts.user_interface_licence_an_unlimited_k9L, "an unlimited");
                    }
                    else
                    {
                        str += Localizer.T(texts.user_interface_licence_up_to_t2s, "up to {0}", m_manager.MaxUniverses.ToString(System.Globalization.CultureInfo.CurrentCulture));
                    }
                }
                else if (m_manager.Licences.Count > 0)
                {
                    str = Localizer.T(texts.user_interface_licence_your_e_q75, "Your licenses will allow you ");
                }

                currentBox.Text = str;

                resetPanel.Visibility = Visibility.Collapsed;
                importBtn.IsEnabled = true;


            }

            // Runs in both branches; export is shown only when a licence file exists.
            licenseCode.Text = m_manager.SystemInfo.UniqueID2;
            exportBtn.Visibility = m_manager.HasLicenceFile ? Visibility.Visible : Visibility.Collapsed;
        }

        private void release()
        {
            // Forwards to the licence list so its child controls release what they hold.
            licenceList.release();
        }

        private void importBtn_Click(object sender, RoutedEventArgs a)
        {
            try
            {
                m_view.importLicense();
            }
            catch (Exception ex)
            {
                m_view.EventHandler.onError(Localizer.T(texts.user_interface_licence_importing_licence_failure_kF9, "Importing licence Failure"), ex);
            }

            // Repopulates whether the import succeeded or threw, so the view matches the manager's
            // current state.
            populate();
        }

        private void exportBtn_Click(object sender, RoutedEventArgs a)
        {
            wf.SaveFileDialog dialog = new wf.SaveFileDialog();

            // The dialog opens in the licence directory; the target file need not exist.
            dialog.InitialDirectory = m_manager.LicenseDirectory;
            dialog.Filter = "All files|*.*";


            dialog.CheckFileExists = false;
            dialog.AddExtension = true;

            // On cancel, nothing is written and no message is shown.
            if (dialog.ShowDialog() != wf.DialogResult.OK)
                return;

            try
            {
                m_manager.export(dialog.FileName);
                m_view.EventHandler.onInfo(Localizer.T(texts.user_interface_licence_licence_file_export_success_file_saved_pG5, "Licence file export success, file saved"), "");
            }
            catch (Exception ex)
            {
                m_view.EventHandler.onError(Localizer.errorTitle(texts.user_interface_licence_exporting_licence_Ao1, "Exporting licence"), ex);
            }
        }

        /// <summary>
        /// An async void event handler that awaits the main view's confirmation before deleting
        /// anything.
        /// </summary>
        private async void DeleteButton_Click(object sender, RoutedEventArgs a)
        {
            if (await m_view.showConfirmMessage(texts.user_interface_licence_all_licenses_and_errors_will_be_V0w, texts.user_interface_licence_delete_all_licences_t9c, texts.user_interface_licence_commercial_licence_will_be_removed_bNE, texts.user_interface_licence_delete_b49))
            {
                try
                {
                    // Deletes the licences and clears the errors; the info message tells the user
                    // a restart is needed to drop the commercial licence from memory.
                    m_manager.deleteAndClearErrors();
                    m_view.EventHandler.onInfo(Localizer.T(texts.user_interface_licence_licences_deleted_success_32x, "Licenses deleted successfully"), Localizer.T(texts.user_interface_licence_please_restart_the_control_software_to_U26, "Please restart the control software to remove the commercial license from memory."));
                }
                catch (Exception e)
                {
                    m_view.EventHandler.onError(Localizer.errorTitle(texts.user_interface_output_deleting_licence_GaM, "Deleting licence"), e);
                }
            }
        }
    }
}
