using System;
using System.Windows.Controls;

namespace ELM.View.Config
{
    /// <summary>
    /// Audio settings page hosting the audio tempo control.
    /// </summary>
    public partial class SoundConfigControl : UserControl
    {
        public SoundConfigControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Passes the console on to the hosted audio tempo control.
        /// </summary>
        public void setModel(ELM.Model.Console console)
        {
            // The hosted control builds its view model here, so audio stays idle until this is
            // called.
            audioTempo.setModel(console);
        }
    }
}
