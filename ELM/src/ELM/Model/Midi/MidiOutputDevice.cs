/*
 * Wraps one NAudio MIDI output port: setup reads its name and id, setting Enabled opens or closes
 * the port, and send forwards raw messages while counting them. refresh turns the count since the
 * previous refresh into an activity flag, so IsActive reports recent traffic. Opening and closing
 * take a lock, and send reads the device field once, so a port closed meanwhile is skipped.
 */
using NAudio.Midi;
using System.Globalization;


namespace ELM.Model.Midi;


public class MidiOutputDevice(int midiDeviceIndex, MidiManager manager) : MidiDevice(midiDeviceIndex, manager)
{
	private object m_deviceLock = new();
	private NAudio.Midi.MidiOut? m_device = null;
	private bool m_isEnabled = false;
	private int m_messagesSentCounter = 0;
	private bool m_isActive = false;



	//--------------------------
	//  Implementation of MidiDevice
	//--------------------------

	public override void setup()
	{
		try
		{
			var deviceInfo = NAudio.Midi.MidiOut.DeviceInfo(m_midiDeviceIndex);

			m_name = deviceInfo.ProductName;

			// The id joins product id and name without a separator, e.g. 12 and "Synth" give
			// "12Synth".
			m_id = deviceInfo.ProductId.ToString(CultureInfo.InvariantCulture) + deviceInfo.ProductName;

		}
		catch (Exception ex)
		{
			Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.cosmetic, "OUT DEVIE INIT FAILED", ex);
		}
	}

	public override void refresh()
	{
		m_isActive = m_messagesSentCounter > 0;
		m_messagesSentCounter = 0;
	}

	public override bool IsConnected
	{
		get
		{
			return m_device != null;
		}
	}


	public override bool IsActive
	{
		get
		{
			// Also counts messages sent since the last refresh, so the first send shows as active
			// at once.
			return m_isActive || m_messagesSentCounter > 0;
		}
	}


	public override bool Enabled
	{
		get { return m_isEnabled; }
		set
		{
			if (m_isEnabled == value) return;

			// The flag becomes true only when connect succeeds; the change event is fired either
			// way.
			if (value) // activate?
			{
				if (connect())
					m_isEnabled = true;
			}
			else // deactivate
			{
				disconnect();
				m_isEnabled = false;
			}
			
			fireEnabledChange();
		}
	}


	public override void send(NAudio.Midi.MidiMessage message)
	{
		var device = m_device; // keep a copy for thread safety
		if (device != null)
		{
			try
			{
				device.Send(message.RawData);
				Status.clearError();
				m_messagesSentCounter++;
			}
			catch (Exception ex)
			{
				Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.cosmetic, "Failed sending MIDI data to device " + Name, ex);
			}
		}
	}


	public override void remove()
	{
		disconnect();
		Status.clear();
	}


	//--------------------------
	//  Internals
	//--------------------------

	private bool connect()
	{
		try
		{
			lock (m_deviceLock)
			{
				// An already open port counts as success, so enabling twice opens it once.
				if (m_device != null)
					return true;

				Status.clear();
				m_device = new NAudio.Midi.MidiOut(m_midiDeviceIndex);

				m_device.Reset();
				return true;
			}

		}
		catch (NAudio.MmException mex)
		{
			string msg = "Failed connecting to MIDI device " + Name;
			if (mex.Result == NAudio.MmResult.AlreadyAllocated)
				msg += " -- Already allocated by another application!";
			Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.cosmetic, msg, mex);

			return false;
		}
		catch (Exception ex)
		{
			Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.cosmetic, "Failed connecting to MIDI device " + Name, ex);
			return false;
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

				disconnectEvents();

				// The field is cleared before Close so a concurrent send already sees no device.
				var savedDevice = m_device;
				m_device = null;
				m_isActive = false;
				m_messagesSentCounter = 0;
				savedDevice.Close();
				Status.clear();
			}
		}
		catch (Exception ex)
		{
			Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.cosmetic, "Failed disconnecting MIDI device " + Name, ex);
		}
	}


	private void disconnectEvents()
	{
	}
}
