using System.Windows;
using System.Windows.Controls;

namespace ELM.View.Config.Sound
{
    /// <summary>
    /// Host for the Tempo / Media pages. Owns the
    /// <see cref="ELM.ViewModel.Config.SoundConfigViewModel"/>, wires the
    /// visualisers to <see cref="ELM.Model.Audio.ISpectrumBeatSource"/>, and
    /// drives <see cref="ELM.ViewModel.Config.SoundConfigViewModel.Start"/> /
    /// <see cref="ELM.ViewModel.Config.SoundConfigViewModel.Stop"/> from
    /// the control's visibility, so the audio device stays closed while the
    /// user is on a different tab.
    /// </summary>
    public partial class AudioTempoControl : UserControl
    {
        private ELM.ViewModel.Config.SoundConfigViewModel m_vm;

        public AudioTempoControl()
        {
            InitializeComponent();
            IsVisibleChanged += OnIsVisibleChanged;
        }

        public void setModel(ELM.Model.Console console)
        {
            // Each call makes a new view model and leaves the one before it without Stop being
            // called.
            m_vm = new ELM.ViewModel.Config.SoundConfigViewModel(console);
            DataContext = m_vm;
            // Feed the live source into both visualisers. The beat pulse
            // also needs the tempo.
            var source = m_vm.Source;
            // Both visualisers share one live source, so they show the same audio frames.
            spectrum.SetSource(source);
            beatPulse.SetSource(source);
            beatPulse.SetTempo(m_vm.Tempo);
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A visibility change before setModel is ignored, so audio only starts once a console
            // is set.
            if (m_vm == null) return;
            // Only hold the audio device while the user is actually
            // looking at this tab.
            if (IsVisible) m_vm.Start();
            else           m_vm.Stop();
        }
    }
}
