/*
 * Hosts the configuration tabs. init passes the console's managers, the main view and the player
 * on to each child settings control, and showAbout and showLicense switch the tab control to a
 * given tab. The child controls receive their models only through init, so it has to run before
 * they are used.
 */
using System.Windows;
using System.Windows.Controls;

namespace ELM.View.Config
{
    public partial class ConfigControl : UserControl
    {
        public ConfigControl()
        {
            InitializeComponent();
        }


        public void showAbout()
        {
            tabControl.SelectedItem = aboutTab;
        }

        private ELM.Model.Console m_console;
        private IMainView m_mainView;
        private ELM.Model.Player m_player;

        /// <summary>
        /// Stores the three references, then wires each child control. The four output protocol
        /// controls share the console's OutputManager, while the sound and MIDI controls take the
        /// whole console through setModel instead of init.
        /// </summary>
        public void init(ELM.Model.Console console, IMainView view, ELM.Model.Player player)
        {
            m_mainView = view;
            m_console = console;
            m_player = player;
            artnetConfig.init(m_console.OutputManager, view);
            acnConfigControl.init(m_console.OutputManager, view);
            kinetConfigControl.init(m_console.OutputManager, view);
            kinetV1ConfigControl.init(m_console.OutputManager, view);
            projectConfig.init(view, player);
            dateTimeConfig.init(view, console.DateTimeManager, m_console.SequenceManager);
            remoteConfig.init(m_console.InputManager, m_console.OutputManager.NetworkManager, view);
            remoteAccessConfig.init(view);
            colorsConfig.init(view);
            licenseConfig.init(view.LicenceManager, view);
            aboutControl.init(console.SystemInfo, view);
            capabilitySimulator.init(console, view);

            soundConfig.setModel(console);
            midiConfig.setModel(console);
        }

        public void showLicense()
        {
            tabControl.SelectedItem = licenseTab;
        }
    }
}
