/*
 * Lists the manager's time licences in a stack panel, one TimeLicenceControl per licence,
 * releasing and discarding the previous controls each time it is populated.
 */
using ELM.Model;
using ELM.Model.Licence;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace ELM.View.Config
{
    /// <summary>
    /// Interaction logic for LicenceListControl.xaml
    /// </summary>
    public partial class LicenceListControl : UserControl
    {
        private LicenceManager m_manager;

        public LicenceListControl()
        {
            InitializeComponent();
        }


        public void populate(LicenceManager manager, IMainView view)
        {
            m_manager = manager;

            // Old controls are released before new ones are added, so repeated populate calls
            // never stack duplicates.
            release();

            List<TimeLicence> licences = m_manager.Licences;

            // Walks backwards, so the last licence in the manager's list appears first; null
            // entries are skipped.
            for (int i = licences.Count - 1; i >= 0; --i)
            {
                TimeLicence licence = licences[i];

                if (licence != null)
                {
                    TimeLicenceControl licenceControl = new TimeLicenceControl(licence, view);
                    licenceControl.Margin = new Thickness(0, 3, 0, 3);
                    panel.Children.Add(licenceControl);
                }
            }
        }

        public void release()
        {
            foreach (UIElement child in panel.Children)
            {
                // Children that are not licence controls are skipped here but still removed by the
                // Clear below.
                if (child is not TimeLicenceControl control) continue;

                control.release();
            }
            panel.Children.Clear();
        }
    }
}
