/*
 * Shows the licence state from a LicenceManager and lets the user import a licence through the
 * main view or export the current one to an XML file. populate rebuilds the display on init, each
 * time the control becomes visible, after an import, and whenever the manager raises
 * LicenceChange. init must be called before the control is shown, since populate reads the manager
 * it stores.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TalmeZa.Model;
using TalmeZa.Model.Licence;


namespace TalmeZa.View.Config {

  public partial class LicenceConfigControl : UserControl {
    private LicenceManager m_manager;
    private IMainView m_view;

    public LicenceConfigControl() {
      InitializeComponent();
      this.importBtn.Click += importBtn_Click;
      this.exportBtn.Click += exportBtn_Click;
      this.buyBtn.Click += buyBtn_Click;
      IsVisibleChanged += LicenceConfigControl_IsVisibleChanged;
    }

    public void init(LicenceManager manager, IMainView view) {
      m_manager = manager;
      m_view = view;
      m_manager.LicenceChange += m_manager_LicenceChange;
      populate();
    }

    private void m_manager_LicenceChange(Licence licence) {
      // BeginInvoke queues populate on the control's dispatcher thread, so the UI is touched only
      // there, whichever thread raised the event.
      Dispatcher.BeginInvoke(new Action(() => {
        populate();
      }));
    }

    private void LicenceConfigControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
      if (IsVisible) {
        populate();
      }
    }

    private void populate() {
      // With errors, only the title and status text are set; the licence list keeps whatever it
      // last showed.
      if (m_manager.Status.HasErrors) {
        titleBox.Text = "Oops, there's a problem with your license:";
        currentBox.Text = m_manager.Status.ToString();
      }
      else {
        if (m_manager.Licences.Count > 0) {
          titleBox.Text = "Here are your licenses.";
        }
        else {
          titleBox.Text = "Ready for non-stop action? Contact Dormerel to buy your license.";
        }
        licenceList.populate(m_manager, m_view);
        string curBoxString = "";
        // The current-licence line stays empty for a demo licence.
        if (m_manager.Licence.Type != Licence.LicenceType.DEMO) {
          curBoxString = "You have a valid license - you're awesome!";
        }
        currentBox.Text = curBoxString;
      }
      // The system code is shown in both branches.
      licenseCode.Text = m_manager.SystemInfo.UniqueID2;
    }

    private void release() {
      licenceList.release();
    }

    private void importBtn_Click(object sender, RoutedEventArgs e) {
      try {
        m_view.importLicense();
      }
      catch (Exception ex) {
        m_view.EventHandler.onError("Error loading license file", ex);
      }
      // Runs after a success or a reported failure alike, so the display matches the manager's
      // current state.
      populate();
    }

    private void exportBtn_Click(object sender, RoutedEventArgs e) {
      var dialog = new System.Windows.Forms.SaveFileDialog();
      dialog.InitialDirectory = m_manager.LicenseDirectory;
      dialog.Filter = "License file (*.xml)|*.xml";
      // A cancelled dialog saves nothing.
      if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

      try {
        m_manager.save(dialog.FileName);
      } catch (Exception ex) {
        m_view.EventHandler.onError("Error saving license file", ex);
      }
    }

    private void buyBtn_Click(object sender, RoutedEventArgs e) {

    }
  }
}
