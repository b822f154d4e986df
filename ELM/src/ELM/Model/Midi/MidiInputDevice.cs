/*
 * Turns one MIDI input port into note, controller, clock and timecode updates for the owning
 * manager. Enabling the device opens the port and hooks its receive callbacks, and disabling
 * closes it again. Each incoming message is routed by command code to the manager, which gets
 * channels numbered from 0. Clock ticks are counted to derive beat position and BPM, and MTC
 * quarter-frames are collected into a full time value. A periodic refresh uses the message count
 * since the previous call to decide activity and to retry an open port that has stayed silent.
 */
using System;
using System.Globalization;

using NAudio.Midi;

namespace ELM.Model.Midi
{
	public class MidiInputDevice : MidiDevice
	{
		private MidiIn? m_device = null;
		private bool m_isEnabled = false;
		private bool m_hasReceivedFirstMessage = false;
		private int m_messagesReceivedCounter = 0;
		private bool m_isActive = false;
		/// <summary>
		/// Counts reconnect attempts made while no message has arrived; it is reset only when the
		/// device is disabled.
		/// </summary>
		private int m_nbReconnectRetries = 0;

		private const int NB_TIMING_MSG_PER_BEAT = 24;

		private int m_firstTimingMessageTimeStamp = 0;
		private int m_lastTimingMessageTimeStamp = 0;
		/// <summary>
		/// Clock ticks counted since the last beat boundary or Start; drives both the beat position
		/// and the BPM window.
		/// </summary>
		private int m_nbTimingClockMessages = 0;
		private int m_bpm = 0;

		private long m_timeMs = 0;

		/// <summary>
		/// Collects the eight MTC quarter-frame pieces; each is -1 until its message arrives.
		/// </summary>
		private class MTC
		{
			public bool IsValid
			{
				get
				{
					return FramesLow != -1 && FramesHi != -1 && SecondsLow != -1 && SecondsHi != -1 && MinutesLow != -1 && MinutesHi != -1 && HoursLow != -1 && HoursHi != -1;
				}
			}

			public void reset()
			{
				FramesLow = FramesHi = SecondsLow = SecondsHi = MinutesLow = MinutesHi = HoursLow = HoursHi = -1;
			}

			public long TimeMs
			{
				get
				{
					// Each value is rebuilt as (hi << 4) + lo; frames become milliseconds through
					// FPS, e.g. 12 frames at 25 fps gives 480 ms.
					return (long) new TimeSpan(0,
						(HoursHi << 4) + HoursLow,
						(MinutesHi << 4) + MinutesLow,
						(SecondsHi << 4) + SecondsLow,
						(int) ((double) ((FramesHi << 4) + FramesLow) / (double) FPS * 1000.0)).TotalMilliseconds;
				}
			}

			public int FramesLow { get; set; } = -1;
			public int FramesHi { get; set; } = -1;
			public int SecondsLow { get; set; } = -1;
			public int SecondsHi { get; set; } = -1;
			public int MinutesLow { get; set; } = -1;
			public int MinutesHi { get; set; } = -1;
			public int HoursLow { get; set; } = -1;
			public int HoursHi { get; set; } = -1;
			public int FPS { get; set; } = 25;
		};

		private MTC m_mtc = new MTC();

		private object m_deviceLock = new object();

		/// <summary>
		/// -1 means no clock is assigned, and refresh then skips resetting BPM and beat position.
		/// </summary>
		private int m_clockId = -1;

		public MidiInputDevice(int midiDeviceIndex, MidiManager manager) : base(midiDeviceIndex, manager)
		{
		}

		public override void setup()
		{
			try
			{
				MidiInCapabilities cap = MidiIn.DeviceInfo(m_midiDeviceIndex);

				m_name = cap.ProductName;

				// The id joins the product id and the product name, so two port models with the
				// same name still get different ids.
				m_id = cap.ProductId.ToString(CultureInfo.InvariantCulture) + cap.ProductName;
			}
			catch (Exception ex)
			{
				Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.System_Error, "Open MIDI Input Failed", ex);
			}
		}

		public override void refresh()
		{
			if (Enabled)
			{
				// An enabled port that has produced no message is closed and reopened on each
				// refresh, at most three times until the device is disabled again.
				if (!m_hasReceivedFirstMessage && m_nbReconnectRetries < 3)
				{
					m_nbReconnectRetries++;
					disconnect();
					connect();
				}
			}

			// Activity means at least one message arrived since the previous refresh; the counter
			// is then cleared for the next interval.
			m_isActive = (m_messagesReceivedCounter > 0);
			m_messagesReceivedCounter = 0;

			if (!m_isActive)
			{
				// Silence stops the clock: BPM and beat position are zeroed on the assigned clock.
				m_bpm = 0;
				if (m_clockId != -1)
				{
					m_manager.setBPM(m_bpm, m_clockId, this);
					m_manager.setBeatPosition(0, m_clockId, false, false);
				}
			}

			if (m_device != null)
			{
				Status.clearWarning();
			}
		}

		public override bool IsConnected
		{
			get { return (m_device != null); }
		}

		public override bool IsActive
		{
			// Also true for messages that arrived after the last refresh, so a new port reads as
			// active before refresh runs.
			get { return m_isActive || (m_messagesReceivedCounter > 0); }
		}

		public override bool Enabled
		{
			get { return m_isEnabled; }
			set
			{
				// Only a real change acts, so setting the same value twice neither reopens the
				// port nor fires the event.
				if (m_isEnabled != value)
				{
					m_isEnabled = value;

					if (m_isEnabled)
						connect();
					else
					{
						disconnect();
						m_nbReconnectRetries = 0;
					}

					fireEnabledChange();
				}
			}
		}

		public override int ClockId
		{
			get { return m_clockId; }
			set { m_clockId = value; }
		}

		public override int BPM { get { return m_bpm; } }

		public override long TimeCodeMs { get { return m_timeMs; } }

		public override void remove()
		{
			disconnect();
			Status.clear();
		}

		private void connect()
		{
			try
			{
				lock (m_deviceLock)
				{
					// Already open ports are left as they are, which lets refresh and Enabled call
					// this without checking.
					if (m_device != null)
						return;

					Status.clear();

					m_device = new MidiIn(m_midiDeviceIndex);
					m_device.MessageReceived += m_device_MessageReceived;
					m_device.ErrorReceived += M_device_ErrorReceived;
					m_device.Reset();
					m_device.Start();
				}
			}
			catch (NAudio.MmException ex)
			{
				string msg = "Open MIDI Input Port Failed: " + Name;

				// A memory allocation error from the driver is reported as the port being in use
				// elsewhere.
				if (ex.Result == NAudio.MmResult.MemoryAllocationError) msg += " already in use";

				Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.System_Error, msg, ex);
			}
			catch (Exception ex)
			{
				Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.System_Error, "Open MIDI Input Port Failed: " + Name, ex);
			}
		}

		private void disconnect()
		{
			try
			{
				lock (m_deviceLock)
				{
					if (m_device == null)
						return;

					// Handlers are detached before the port is stopped and closed, so no callback
					// reaches this object during teardown.
					disconnectEvents();

					MidiIn device = m_device;
					m_device = null;
					// Clearing these flags makes refresh treat the next open as a fresh port for
					// its retry and activity checks.
					m_hasReceivedFirstMessage = false;
					m_isActive = false;
					m_messagesReceivedCounter = 0;

					device.Stop();
					device.Reset();
					device.Close();

					Status.clear();
				}
			}
			catch (Exception ex)
			{
				Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.System_Error, "Close MIDI Input Port Failed: " + Name, ex);
			}
		}

		private void disconnectEvents()
		{
			if (m_device != null)
			{
				m_device.MessageReceived -= m_device_MessageReceived;
				m_device.ErrorReceived -= M_device_ErrorReceived;
			}
		}

		private void M_device_ErrorReceived(object? sender, MidiInMessageEventArgs a)
		{
			if (m_device != null)
			{
				Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.System_Error, "MIDI Receive Error", "");
			}
		}

		private void m_device_MessageReceived(object? sender, MidiInMessageEventArgs a)
		{
			m_messagesReceivedCounter++;
			m_hasReceivedFirstMessage = true;

			if (a.MidiEvent != null)
			{
				// Aftertouch is treated like a note-on, so its pressure value replaces the note's
				// intensity.
				if (a.MidiEvent.CommandCode == MidiCommandCode.NoteOn || a.MidiEvent.CommandCode == MidiCommandCode.KeyAfterTouch)
				{
					var noteEvent = a.MidiEvent as NoteEvent;
					if (noteEvent != null)
					{
						// The intensity sent to the manager is the event's velocity.
						m_manager.setNoteIntensity(noteEvent.Channel-1, (byte) noteEvent.NoteNumber, (byte) noteEvent.Velocity); // Note: noteEvent.Channel starts from 1
					}
				}
				else if (a.MidiEvent.CommandCode == MidiCommandCode.NoteOff)
				{
					var noteEvent = a.MidiEvent as NoteEvent;
					if (noteEvent != null)
					{
						m_manager.setNoteIntensity(noteEvent.Channel-1, (byte) noteEvent.NoteNumber, 0);
					}
				}
				else if (a.MidiEvent.CommandCode == MidiCommandCode.ControlChange)
				{
					ControlChangeEvent? evtControlChange = a.MidiEvent as ControlChangeEvent;

					if (evtControlChange != null)
					{
						// Special case for All Notes Off and All Controllers Off conditions
						if (evtControlChange.Controller == MidiController.AllNotesOff)
						{
							m_manager.onAllNotesOff(a.MidiEvent.Channel - 1);
						}
						else if (evtControlChange.Controller == MidiController.ResetAllControllers)
						{
							m_manager.onAllControlsOff(a.MidiEvent.Channel - 1);
						}
						else
						{
							m_manager.setControlIntensity(a.MidiEvent.Channel - 1, (int) evtControlChange.Controller, (byte) evtControlChange.ControllerValue);
						}
					}
				}
				else if (a.MidiEvent.CommandCode == MidiCommandCode.TimingClock)
				{
					// Timing clock
					if (m_nbTimingClockMessages == 0)
					{
						m_firstTimingMessageTimeStamp = a.Timestamp;
					}

					// Position runs from 1 + 1/24 at tick 0 down to 1/24 at tick 24, and the flag
					// marks tick 24 as the beat boundary.
					m_manager.setBeatPosition(1-((double) m_nbTimingClockMessages / (double) NB_TIMING_MSG_PER_BEAT) + (1.0/(double) NB_TIMING_MSG_PER_BEAT), m_clockId, m_nbTimingClockMessages == NB_TIMING_MSG_PER_BEAT, false);

					m_nbTimingClockMessages++;

					// BPM is measured once 24 clock intervals have passed since the first stored
					// timestamp.
					if (m_nbTimingClockMessages > NB_TIMING_MSG_PER_BEAT)
					{
						int delta = a.Timestamp - m_firstTimingMessageTimeStamp;

						if (delta > 0)
						{
							// 24 Clock events are sent per beat, so delta is the duration of one beat in milliseconds
							m_bpm = (int) (60000.0 / delta + 0.5);
							m_manager.setBPM(m_bpm, m_clockId, this);
						}

						// The boundary tick starts the next window as tick 1, so each later window
						// again spans 24 intervals.
						m_firstTimingMessageTimeStamp = a.Timestamp;
						m_nbTimingClockMessages = 1;
					}

					m_lastTimingMessageTimeStamp = a.Timestamp;
				}
				else if (a.MidiEvent.CommandCode == MidiCommandCode.StartSequence) // Clock Start
				{
					m_nbTimingClockMessages = 0;
					m_manager.setBeatPosition(0, m_clockId, false, true);
				}
				else if (a.MidiEvent.CommandCode == MidiCommandCode.StopSequence) // Clock Stop
				{
					m_nbTimingClockMessages = 0;
					m_bpm = 0;
					m_manager.setBPM(m_bpm, m_clockId, this);
					m_manager.setBeatPosition(0, m_clockId, false, false);
					// Stopping the clock also releases every note on all 16 channels.
					sendAllNotesOffOnAllChannels();
				}
				else if (a.MidiEvent.CommandCode == MidiCommandCode.MetaEvent) // Reset
				{
					sendAllNotesOffOnAllChannels();
					sendAllControlsOffOnAllChannels();
				}
			}
			else  // Custom event (using raw message)
			{
				// Messages without a parsed event are read from the packed raw value: status in
				// the low byte, first data byte in the next.
				int statusByte = (a.RawMessage & 0xFF);
				int dataByte1 = ((a.RawMessage >> 8) & 0xFF);

				if (statusByte == 0xF1)  // MIDI Timecode
				{
					// The high nibble selects the quarter-frame piece and the low nibble carries
					// its four bits.
					int nibble = dataByte1 >> 4;
					int nibbleValue = dataByte1 & 0xF;

					switch (nibble)
					{
						case 0:
							m_mtc.FramesLow = nibbleValue;
							break;

						case 1:
							m_mtc.FramesHi = nibbleValue;
							break;

						case 2:
							m_mtc.SecondsLow = nibbleValue;
							break;

						case 3:
							m_mtc.SecondsHi = nibbleValue;
							break;

						case 4:
							m_mtc.MinutesLow = nibbleValue;
							break;

						case 5:
							m_mtc.MinutesHi = nibbleValue;
							break;

						case 6:
							m_mtc.HoursLow = nibbleValue;
							break;

						case 7:
							// Bits 1 and 2 of the last piece give the frame rate (0 gives 24, 1
							// gives 25, 2 or 3 give 30), and bit 0 is the top hours bit.
							int rate = (nibbleValue >> 1) & 0x3;

							m_mtc.FPS = 25;
							if (rate == 0) m_mtc.FPS = 24;
							if (rate == 1)
								m_mtc.FPS = 25;
							else if (rate == 2 || rate == 3)
								m_mtc.FPS = 30;

							m_mtc.HoursHi = nibbleValue & 0x1;

							// A time is published only when all eight pieces have arrived since
							// the last reset; the pieces are cleared either way.
							if (m_mtc.IsValid)
							{
								m_timeMs = m_mtc.TimeMs;

								if (m_timeMs > 0)
								{
									// account for the 2-frame encoding latency
									m_timeMs += (int) ((2.0 / m_mtc.FPS) * 1000.0);
								}

								m_manager.setTimeCode(m_timeMs, m_clockId, this);
							}
							m_mtc.reset();
							break;
					}
				}
			}

			// Any message that was received, whatever its type, clears a previous receive error.
			Status.clearError();
		}

		private void sendAllNotesOffOnAllChannels()
		{
			// Channels are numbered 0 to 15 here, matching the 0-based channels sent for single
			// events.
			for (int i=0; i<16; i++)
			{
				m_manager.onAllNotesOff(i);
			}
		}

		private void sendAllControlsOffOnAllChannels()
		{
			for (int i = 0; i < 16; i++)
			{
				m_manager.onAllControlsOff(i);
			}
		}
	}
}
