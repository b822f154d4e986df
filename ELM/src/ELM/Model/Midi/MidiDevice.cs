/*
 * Abstract base for one MIDI endpoint, built from a device index and the owning MidiManager, and
 * exposing its id, name and status. Subclasses supply connection, activity and enabled state plus
 * setup, refresh and remove. Sending, clock id, BPM and time code default to doing nothing or
 * returning a constant unless overridden. Subclasses call fireEnabledChange to notify
 * EnabledChange listeners.
 */
using NAudio.Midi;

namespace ELM.Model.Midi
{
    public abstract class MidiDevice
    {
        public delegate void EnabledChangeHandler(MidiDevice device);

        protected MidiManager m_manager;
        protected string m_id;
        protected string m_name;
        protected int m_midiDeviceIndex = 0;

        public abstract void setup();
        public abstract void refresh();

        public MidiDevice(int midiDeviceIndex, MidiManager manager)
        {
            m_midiDeviceIndex = midiDeviceIndex;
            m_manager = manager;
        }

        public abstract bool IsConnected { get; }
        public string Name { get { return m_name; } }
        public string Id { get { return m_id; } }
        public abstract bool IsActive {  get; }
        public SubsystemStatus Status { get { return m_status;  } }

        public abstract bool Enabled { get; set; }
        public abstract void remove();

        /// <summary>
        /// By default the getter returns -1 and the setter discards its value; only subclasses that
        /// override it keep a clock id.
        /// </summary>
        public virtual int ClockId { get { return -1; } set { } }

        public virtual int BPM { get { return 0;} }

        public event EnabledChangeHandler EnabledChange;

        protected SubsystemStatus m_status = new SubsystemStatus();

        public virtual void send(MidiMessage message) { }



        public virtual long TimeCodeMs { get { return 0; } }

        /// <summary>
        /// Subclasses call this after changing Enabled; it does nothing when no handler is
        /// attached.
        /// </summary>
        protected void fireEnabledChange()
        {
            if (EnabledChange != null)
                EnabledChange(this);
        }
    }
}
