/*
 * Receives OSC packets on a UDP port and applies them to stages, stage groups, media slots,
 * console settings and bindings. The receiver callback only queues each packet under m_lockObject;
 * evaluate drains that queue under the same lock, so the packets are handled on the thread that
 * calls evaluate and not on the network thread. processPacket unwraps bundles, lowercases the
 * address and splits it on '/', checks the first segment against Prefix, and dispatches on the
 * second segment to a handler for that area. Each handler reads further segments, clamps numeric
 * arguments and writes properties; recognised, ignored and failed messages are reported through
 * the MessageLog event. start must run before anything is processed, because evaluate returns at
 * once while there is no receiver.
 */
using ELM.Model.Binding;
using ELM.Model.Media;
using ELM.Model.Sequences;
using ELM.Model.Output;
using OSC.NET;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using ELM.ViewModel.Stage;
using ELM.View;
using System.Windows.Media;

namespace ELM.Model.Input;

/// <summary>
/// A class for handling the received OSC messages
/// </summary>
public class OSCInputManager
{
	/// <summary>
	/// Compared with OrdinalIgnoreCase against the first address segment, so "/ELM/stages/..."
	/// matches the default even though the address is also lowercased first.
	/// </summary>
	public string Prefix { get; set; } = "elm";

	/// <summary>
	/// Default for both the listening port and the feedback port.
	/// </summary>
	public const int DEFAULT_PORT = 9001;

	private int m_port = DEFAULT_PORT;

	/// <summary>
	/// Kept here as well as on the receiver so start can apply it again to each new receiver.
	/// </summary>
	private int m_feedbackPort = DEFAULT_PORT;

	private bool m_sendFeedback;

	/// <summary>
	/// Filled by receiver_PacketReceived and drained by evaluate; every access happens under
	/// m_lockObject.
	/// </summary>
	private List<OSCPacket> m_packetsReceived = new List<OSCPacket>();

	/// <summary>
	/// Guards the packet queue and m_receiver. start calls stop while already holding it, which
	/// works because C# lock is reentrant on the same thread.
	/// </summary>
	private object m_lockObject = new object();

	private Console m_console;
	private MediaManager m_mediaManager;

	private OSCReceiver? m_receiver;

	private SubsystemStatus m_status = new();
	/// <summary>
	/// Restarted each time evaluate finds queued packets; it drives the isReceiving flag.
	/// </summary>
	private Stopwatch m_lastReceiveTime = new();

	/// <summary>
	/// Only stores its dependencies; no socket is opened until start is called.
	/// </summary>
	public OSCInputManager(Console console, MediaManager mediaManager, int port = DEFAULT_PORT)
	{
		m_console = console;
		m_mediaManager = mediaManager;

		m_port = port;
	}

	public int Port
	{
		get => m_port;
		// A changed value closes and reopens the receiver through restart, which also starts a
		// manager that was never started. Assigning the same value does nothing.
		set
		{
			if (m_port == value)
				return;

			m_port = value;
			restart();
		}
	}

	public bool SendFeedback
	{
		get => m_sendFeedback;
		// Stored even while there is no receiver, so the next start still applies it.
		set
		{
			m_sendFeedback = value;
			if (m_receiver != null)
				m_receiver.SendFeedback = value;
		}
	}

	public int FeedbackPort
	{
		get => m_feedbackPort;
		set
		{
			m_feedbackPort = value;
			if (m_receiver != null)
				m_receiver.FeedbackPort = value;
		}
	}

	public event EventHandler<string>? MessageLog;

	public void logMessageWithError(OSCMessage msg, string error)
	{
		// The null check skips building the string when nobody listens to MessageLog.
		if (MessageLog != null)
			logMessage(string.Format(CultureInfo.InvariantCulture, "Error with message '{0}', {1}", formatMessageString(msg), error));
	}

	public void logMessage(OSCMessage msg)
	{
		if (MessageLog != null)
			logMessage(formatMessageString(msg));
	}

	public void logMessage(string msg)
	{
		// Each line gets a local time stamp in "HH:mm:ss" format and a tab in front of it.
		MessageLog?.Invoke(this, DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "\t" + msg);
	}

	public void logIgnoredMessage(OSCMessage msg)
	{
		if (MessageLog != null)
			logMessage(string.Format(CultureInfo.InvariantCulture, "Message '{0}' ignored", formatMessageString(msg)));
	}


	/// <summary>
	/// Shows at most three numbers with three decimals, e.g. "/elm/x" with 0.5 gives "/elm/x with a
	/// number (0.500)". With more numbers, the count printed is NbValidNumbers - 3, the numbers
	/// beyond the three shown.
	/// </summary>
	protected string formatMessageString(OSCMessage msg)
	{
		if (msg.NbValidNumbers == 0)
			return msg.Address + " with no number";

		if (msg.NbValidNumbers == 1)
			return string.Format(CultureInfo.InvariantCulture, "{0} with a number ({1:F3})", msg.Address, msg.numbers[0]);

		if (msg.NbValidNumbers == 2)
			return string.Format(CultureInfo.InvariantCulture, "{0} with 2 numbers ({1:F3} {2:F3})", msg.Address, msg.numbers[0], msg.numbers[1]);

		if (msg.NbValidNumbers == 3)
			return string.Format(CultureInfo.InvariantCulture, "{0} with 3 numbers ({1:F3} {2:F3} {3:F3})", msg.Address, msg.numbers[0], msg.numbers[1], msg.numbers[2]);

		return string.Format(CultureInfo.InvariantCulture, "{0} with {4} numbers ({1:F3} {2:F3} {3:F3}, ...)", msg.Address, msg.numbers[0], msg.numbers[1], msg.numbers[2], msg.NbValidNumbers - 3);
	}

	/// <summary>
	/// Closes any existing receiver first, so it can be called repeatedly. It then binds on all
	/// local interfaces at Port.
	/// </summary>
	public void start()
	{
		lock (m_lockObject)
		{
			try
			{
				stop();

				IPEndPoint ipLocalEndPoint = new IPEndPoint(IPAddress.Any, Port);

				m_receiver = new OSCReceiver(ipLocalEndPoint);
				m_receiver.PacketReceived += receiver_PacketReceived;
				m_receiver.StartReceive();
				// Feedback settings are copied to the receiver because the receiver does not exist
				// when those properties are set before start.
				m_receiver.FeedbackPort = FeedbackPort;
				m_receiver.SendFeedback = SendFeedback;

				Status.clearError();
			}
			catch (SocketException ex)
			{
				// Socket failures are turned into a status event by OutputManager's helper; any
				// other exception becomes a generic status error that keeps the exception.
				Status.Error = OutputManager.NetworkExceptionToErrorStatus(ex);
			}
			catch (Exception ex)
			{
				Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.DMXOutputError, "Error while opening OSC input port", ex);
			}
		}
	}

	/// <summary>
	/// Unsubscribing happens before Close so no packet from this receiver is queued afterwards.
	/// Status is cleared even when there was no receiver.
	/// </summary>
	public void stop()
	{
		lock (m_lockObject)
		{
			if (m_receiver != null)
			{
				try
				{
					m_receiver.PacketReceived -= receiver_PacketReceived;
					m_receiver.Close();
					m_receiver = null;
				}
				catch
				{
				}
			}
			Status.clear();
		}
	}

	/// <summary>
	/// Port's setter uses this to apply a new port.
	/// </summary>
	public void restart()
	{
		stop();
		start();
	}

	public SubsystemStatus Status => m_status;

	/// <param name="isReceiving">True if receiving received OSC messages in the last seconds (GUI feedback)</param>
	public void evaluate(IReadOnlyList<Stage> stages, IReadOnlyList<StagesGroup> groups, out bool isReceiving)
	{
		// Stays false when there is no receiver, because of the early return below.
		isReceiving = false;

		lock (m_lockObject)
		{
			if (m_receiver == null)
				return;

			// The stopwatch is restarted before processing, so a batch that throws still counts as
			// received.
			if (m_packetsReceived.Count > 0)
				m_lastReceiveTime.Restart();

			// An exception stops the rest of this batch; the queue is still cleared below, so the
			// remaining packets are dropped.
			try
			{
				foreach (OSCPacket packet in m_packetsReceived)
				{
					processPacket(packet, stages, groups);
				}
				Status.clearErrorOnce(60);
			}
			catch (Exception ex)
			{
				Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.DMXOutputError, "Exception while processing OSC packet", ex);
			}

			m_packetsReceived.Clear();
		}

		// Read outside the lock. It stays false until the first packet arrives, because the
		// stopwatch has not started yet, and then stays true for 3000 ms after the last evaluate
		// that found packets.
		isReceiving = m_lastReceiveTime.IsRunning && (m_lastReceiveTime.ElapsedMilliseconds < 3000);
	}

	private void processPacket(OSCPacket packet, IReadOnlyList<Stage> stages, IReadOnlyList<StagesGroup> groups)
	{
		// Bundle elements are cast to OSCPacket and handled in order, and nested bundles are
		// unwrapped the same way.
		if (packet.IsBundle())
		{
			IReadOnlyList<object> packets = packet.Values;
			for (int i = 0; i < packets.Count; ++i)
			{
				processPacket((OSCPacket)packets[i], stages, groups);
			}
			return;
		}

		OSCMessage? msg = packet as OSCMessage;
		if (msg == null)
			return;

		try
		{
			// Lowercasing makes every later segment comparison case-insensitive. Removing empty
			// entries makes "//elm//stages" split the same way as "/elm/stages".
			string[] slices = msg.Address.ToLowerInvariant().Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

			if (slices.Length == 0 || !string.Equals(slices[0], Prefix, StringComparison.OrdinalIgnoreCase))
			{
				logIgnoredMessage(msg);
				return;
			}

			bool handled = false;

			// An address made of the prefix alone is reported as ignored.
			if (slices.Length > 1)
			{
				handled = true;
				if (slices[1] == "stages")
					processStagesPacket(msg, stages, slices);
				else if (slices[1] == "groups")
					processGroupsPacket(msg, groups, slices);
				else if (slices[1] == "media")
					processMediaPacket(msg, slices);
				else if (slices[1] == "settings")
					processSettingsPacket(msg, slices);
				else if (slices[1] == "bindings")
					processBindingPacket(msg, slices);
				else
					handled = false;
			}

			// handled only means the area segment was recognised. A handler may log its own error
			// as well, so one message can produce two log lines.
			if (handled)
				logMessage(msg);
			else
				logIgnoredMessage(msg);
		}
		catch (Exception ex)
		{
			// Handler exceptions are logged here and do not reach evaluate's catch.
			logMessageWithError(msg, ex.Message);
		}
	}

	/// <summary>
	/// Expects /prefix/media/slots/&lt;n&gt;/controls/&lt;param&gt;[/norm] with a 1-based slot,
	/// e.g. "/elm/media/slots/1/controls/opacity 0.5" sets the raw value on slot 0. Addresses with
	/// fewer than six segments are dropped without a log entry.
	/// </summary>
	private void processMediaPacket(OSCMessage msg, string[] slices)
	{
		if (slices.Length < 6) return;

		if (slices[2] == "slots")
		{
			string indexStr = slices[3];
			// A non-numeric or out-of-range slot, including 0, is logged as out of bounds.
			if (int.TryParse(indexStr, out int index) && index >= 1 && index <= m_mediaManager.NbSlots)
			{
				MediaSlot slot = m_mediaManager.getSlot(index - 1);
				if (slices[4] == "controls" && msg.numbers.Count > 0)
				{
					string parameterName = slices[5];
					// The parameter name arrives lowercased. A slot with no source, a source that
					// cannot be controlled remotely, or an unknown parameter is skipped without a
					// log entry.
					IBindableTarget? target = slot.Source?.RemotelyControllable?.findTarget(parameterName);

					if (target != null)
					{
						double value = msg.numbers.First();

						// Check if the Client explicitly requested a normalized value (e.g. /media/slots/1/controls/opacity/norm 0.5)
						if (slices.Length > 6 && slices[6] == "norm")
						{
							target.SetNormalized(value);
						}
						else
						{
							// Default to Raw if no explicit notation is provided
							target.SetRaw(value);
						}
					}
				}
			}
			else
				logMessageWithError(msg, "Input media slot index " + indexStr + " out of bounds");
		}
	}

	/// <summary>
	/// Expects /prefix/bindings/&lt;id&gt;[/norm] followed by at least one number. The id is
	/// already lowercased when it reaches the registry.
	/// </summary>
	private void processBindingPacket(OSCMessage msg, string[] slices)
	{
		if (slices.Length < 3 || msg.numbers.Count == 0)
			return;

		// Without a console, input manager or registry, the message is dropped without a log
		// entry.
		BindingRegistry? registry = m_console?.InputManager?.BindingRegistry;
		if (registry == null)
			return;

		string addressId = slices[2];
		double value = msg.numbers.First();

		if (slices.Length > 3 && slices[3] == "norm")
		{
			// Normalized mode requested /bindings/myButton/norm 1
			if (!registry.routeNormalized(addressId, value))
				logMessageWithError(msg, "Binding Address '" + addressId + "' is not registered with the console.");
		}
		else
		{
			// Raw mode passes the value unchanged (e.g. /bindings/myStepper 120)
			if (!registry.routeRaw(addressId, value))
				logMessageWithError(msg, "Binding Address '" + addressId + "' is not registered with the console.");
		}
	}

	private void processSettingsPacket(OSCMessage msg, string[] slices)
	{
		if (slices.Length < 3 || msg.numbers.Count == 0)
			return;

		// Only the first number is used. The flags below are on for any value above zero, so 0.5
		// enables and 0 or a negative value disables; the master values are passed through
		// unclamped.
		float value = msg.numbers.First();
		switch (slices[2])
		{
			case "mastervalue":
				m_console.MasterOpacity = value;
				break;
			case "masterspeed":
				m_console.MasterSpeed = value;
				break;
			case "dmxoutputactive":
				m_console.IsDMXOutputActive = value > 0;
				break;
			case "scheduleractive":
				m_console.SequenceManager.IsSchedulerActive = value > 0;
				break;
			default:
				logMessageWithError(msg, "Input settings parameter " + slices[2] + " does not exist");
				break;
		}
	}

	/// <summary>
	/// The stage segment may contain '*' wildcards and is matched case-insensitively, e.g. "front*"
	/// selects "Front Left". Stages with a RemotelyControlledPriority above REMOTE_PRIORITY_OSC are
	/// left out.
	/// </summary>
	private void processStagesPacket(OSCMessage msg, IReadOnlyList<Stage> stages, string[] slices)
	{
		if (slices.Length < 4)
			return;

		string stageName = slices[2];

		List<Stage> selectedStages;
		if (stageName.Contains('*', StringComparison.Ordinal))
		{
			string regexString = WildCardToRegular(stageName);
			selectedStages = stages.Where(a => Regex.IsMatch(a.Name, regexString, RegexOptions.IgnoreCase)).ToList();
		}
		else
		{
			selectedStages = stages.Where(a => string.Equals(a.Name, stageName, StringComparison.OrdinalIgnoreCase)).ToList();
		}
		selectedStages = selectedStages.FindAll(m => m.RemotelyControlledPriority <= Stage.REMOTE_PRIORITY_OSC);
		// The error is logged, but processing goes on with the empty selection.
		if (selectedStages.Count == 0)
			logMessageWithError(msg, "Input stage name " + stageName + " does not exist");

		string paramClass = slices[3];
		if (paramClass == "live")
			processLivePacket(msg, selectedStages, slices);
		else if (paramClass == "merger")
		{
			// A number is a 1-based index into StageViewModel.MergeModes, e.g. 2 selects
			// MergeModes[1]. A string is used only when there are no numbers, and it is parsed
			// case-insensitively as an enum name.
			if (msg.numbers.Count > 0)
			{
				int index = (int)msg.numbers.First() - 1;
				if (index >= 0 && index < StageViewModel.MergeModes.Length)
				{
					StageMerger.EMergeMode mergeMode = (StageMerger.EMergeMode)StageViewModel.MergeModes[index];
					selectedStages.ForEach(a => a.MergeMode = mergeMode);
				}
				else
					logMessageWithError(msg, "Stage merge mode value out of bounds [1; " + StageViewModel.MergeModes.Length + "]");
			}
			else if (msg.Values.Any() && msg.Values.First() is string)
			{
				string? mergeModeName = msg.Values.First() as string;
				if (Enum.TryParse(mergeModeName, true, out StageMerger.EMergeMode mergeMode))
					selectedStages.ForEach(a => a.MergeMode = mergeMode);
				else
					logMessageWithError(msg, "Stage merge mode name " + mergeModeName + " does not exist");
			}
		}
		else
			logMessageWithError(msg, "Input stage parameter group " + paramClass + " does not exist");
	}

	/// <summary>
	/// slices[4] names the parameter; "media" needs a zone in slices[5] and an action in slices[6].
	/// isInput marks media changes that must also take remote control of the stages.
	/// </summary>
	private void processLivePacket(OSCMessage msg, List<Stage> stages, string[] slices)
	{
		if (slices.Length < 5)
			return;

		string paramName = slices[4];
		bool isInput = false;
		if (paramName == "media") // each media layer is controlled independently, but outputs can share medias
		{
			if (slices.Length < 6)
				return;

			paramName = slices[5];
			if (msg.numbers.Count > 0)
			{
				float firstNumber = msg.numbers.First();
				if (paramName == "zone1")
				{
					if (slices.Length < 7)
						return;

					paramName = slices[6];
					if (paramName == "assign")
					{
						int mediaIndex = (int)firstNumber - 1;
						// An index outside the slot range, including 0, clears the zone's media.
						stages.ForEach(a => a.MediaZone1.Media = mediaIndex >= 0 && mediaIndex < m_mediaManager.NbSlots ? m_mediaManager.getSlot(mediaIndex) : null);
						isInput = true;
					}
					else if (paramName == "speed")
					{
						stages.ForEach(a => a.SpeedMediaZone1 = Constants.restrainValue(firstNumber, 0, 10));
						isInput = true;
					}
				}
				else if (paramName == "zone2")
				{
					if (slices.Length < 7)
						return;

					paramName = slices[6];
					if (paramName == "assign")
					{
						int mediaIndex = (int)firstNumber - 1;
						stages.ForEach(a => a.MediaZone2.Media = mediaIndex >= 0 && mediaIndex < m_mediaManager.NbSlots ? m_mediaManager.getSlot(mediaIndex) : null);
						isInput = true;
					}
					else if (paramName == "speed")
					{
						stages.ForEach(a => a.SpeedMediaZone2 = Constants.restrainValue(firstNumber, 0, 10));
						isInput = true;
					}
				}
				else if (paramName == "fadeposition")
					stages.ForEach(a => a.FadePosition = Constants.restrainValue(firstNumber, 0, 1));
			}
		}
		else if (msg.numbers.Count > 0)
		{
			float firstNumber = msg.numbers.First();
			switch (paramName)
			{
				case "opacity":
					stages.ForEach(a => a.Opacity = Constants.restrainValue(firstNumber, 0, 1));
					break;
				case "speed":
					stages.ForEach(a => a.Speed = Constants.restrainValue(firstNumber, 0, 10));
					break;
				case "target_k":
					stages.ForEach(a => a.TargetCCT = firstNumber <= 0 ? 0 : firstNumber);
					break;
				case "fadetime":
					// Seconds are clamped to 0..9999 and converted to milliseconds, e.g. 1.5 gives
					// 1500.
					stages.ForEach(a => a.CrossfadeMs = (int)(Constants.restrainValue(firstNumber, 0, 9999) * 1000));
					break;
				case "r":
					// The channel value is scaled from 0..1 to a byte, e.g. 0.5 gives 127 because
					// the cast truncates 127.5; the other two channels are kept.
					stages.ForEach(a => a.ColorFilter = Color.FromRgb((byte)(firstNumber * 255), a.ColorFilter.G, a.ColorFilter.B));
					break;
				case "g":
					stages.ForEach(a => a.ColorFilter = Color.FromRgb(a.ColorFilter.R, (byte)(firstNumber * 255), a.ColorFilter.B));
					break;
				case "b":
					stages.ForEach(a => a.ColorFilter = Color.FromRgb(a.ColorFilter.R, a.ColorFilter.G, (byte)(firstNumber * 255)));
					break;
				case "mixfx":
					// This index is 0-based, unlike the media indexes, and is checked against the
					// first selected stage's MixEffects count.
					int index = (int)firstNumber;
					if (index < 0 || index >= stages.First().MixEffects.Count)
						return;

					stages.ForEach(a => a.MixEffect = a.MixEffects[index]);
					break;
				case "media": // notation to retrigger one zone with an absolute media index
					// Out-of-range numbers, including 0, pass null to playMedia.
					int mediaIndex = (int)firstNumber - 1;
					MediaSlot? media = null;
					if (mediaIndex >= 0 && mediaIndex < m_mediaManager.NbSlots)
						media = m_mediaManager.getSlot(mediaIndex);
					stages.ForEach(a => a.playMedia(media));
					isInput = true;
					break;
				case "cff_colorfilterff_all":
					// With fewer than three numbers, the method returns without a log entry.
					if (msg.numbers.Count < 3)
						return;
					Color color = Color.FromRgb((byte)(msg.numbers[0] * 255), (byte)(msg.numbers[1] * 255), (byte)(msg.numbers[2] * 255));
					stages.ForEach(a => a.ColorFilter = color);
					break;
				case "remotelycontrolled": // notation for capturing and releasing control of the stage
					// Any non-zero value takes control at OSC priority; 0 releases it.
					bool active = firstNumber != 0;
					stages.ForEach(a => a.setIsRemotelyControlled(active, Stage.REMOTE_PRIORITY_OSC));
					break;
				case "audiomix":
					bool isAudioMixed = firstNumber != 0;
					stages.ForEach(a => a.IsAudioMixEnabled = isAudioMixed);
					break;
				default:
					logMessageWithError(msg, "Input stage playback parameter " + paramName + " does not exist");
					break;
			}
		}
		// Media assignments and media playback also take control at OSC priority, after the values
		// have been applied.
		if (isInput)
			stages.ForEach(a => { a.setIsRemotelyControlled(true, Stage.REMOTE_PRIORITY_OSC); });
	}

	/// <summary>
	/// Expects /prefix/groups/&lt;name&gt;/&lt;class&gt;/&lt;param&gt;. Groups are found by exact
	/// case-insensitive name, without wildcards, and the first match wins.
	/// </summary>
	private void processGroupsPacket(OSCMessage msg, IReadOnlyList<StagesGroup> groups, string[] slices)
	{
		if (slices.Length < 5)
			return;

		string groupName = slices[2];
		StagesGroup? group = groups.FirstOrDefault(a => a.Name.Equals(groupName, StringComparison.OrdinalIgnoreCase));
		if (group == null)
		{
			logMessageWithError(msg, "Input stage group " + groupName + " does not exist");
			return;
		}
		StagesGroupPerformer performer = group.Performer;
		string paramClass = slices[3];
		if (paramClass == "live")
		{
			string paramName = slices[4];
			// The message is dropped without a log entry when the performer is controlled remotely
			// at a priority above 5.
			if (performer.IsRemotelyControlled && performer.RemotelyControlledPriority > 5)
				return;

			if (msg.numbers.Count > 0)
			{
				float firstNumber = msg.numbers.First();

				switch (paramName)
				{
					case "active":
						{
							// Control is taken only on an off-to-on change and released only on an
							// on-to-off change; sending the same state again changes only
							// IsActive.
							bool wasActive = performer.IsActive;
							performer.IsActive = firstNumber != 0;

							if (!wasActive && performer.IsActive)
								performer.setIsRemotelyControlled(true, Stage.REMOTE_PRIORITY_OSC);

							if (!performer.IsActive && wasActive)
								performer.setIsRemotelyControlled(false, Stage.REMOTE_PRIORITY_OSC);
						}
						break;
					case "fadetime":
						performer.OverrideValueTransitionTimeMs = (int)(Constants.restrainValue(firstNumber, 0, 9999) * 1000);
						break;
					case "opacity":
						performer.setOpacityMultiplierWithFade(Constants.restrainValue(firstNumber, 0, 1));
						break;
					case "blackout":
						performer.Blackout = firstNumber != 0;
						break;
					case "bumpon":
						if (firstNumber != 0)
							performer.bumpOpacity();
						break;
					case "strobe":
						performer.Strobing = firstNumber != 0;
						break;
					case "strobeonduration":
						performer.StrobeOnDurationMs = (int)(Constants.restrainValue(firstNumber, 0, 10) * 1000);
						break;
					case "speed":
						performer.setSpeedMultiplierWithFade(Constants.restrainValue(firstNumber, 0, 10));
						break;
					case "freeze":
						performer.Freeze = firstNumber != 0;
						break;
					case "bumpspd":
						if (firstNumber != 0)
							performer.bumpSpeed();
						break;
					case "taptempo":
						performer.stopTapTempo();
						break;
					case "settempo":
						performer.setTempo(firstNumber, false);
						break;
					case "taptempodivider":
						// Accepts 1 to 128; the fraction is truncated, e.g. 4.9 gives 4.
						if (firstNumber >= 1 && firstNumber < 129)
							performer.TapTempoDivider = (int)firstNumber;
						break;
					case "autogo":
						performer.setAutoGo(firstNumber != 0);
						break;
					case "playmode":
						// Accepts values 0 to 6 after truncation, e.g. 3.7 selects mode 3.
						if (firstNumber >= 0 && (int)(firstNumber) < 7)
							performer.SequencePlayMode = (StagesGroupPerformer.ESequencePlayMode)(int)firstNumber;
						break;
					case "playerplay":
						{
							// With one number, the 1-based sequence is played, or playback stops
							// if the number is out of range. With a second, 1-based step number,
							// e.g. "playerplay 2 3" plays sequences[1] at step index 2. It only
							// seeks when the player's Sequence.Id equals the zero-based index.
							int sequenceIndex = (int)firstNumber;
							int? stepIndex = msg.numbers.Count > 1 ? (int)(msg.numbers[1]) : null;
							StagesSequence[] sequences = performer.Group.StagesSequences.Sequences;
							if (stepIndex == null) // the sequence index is gven 
							{
								if (sequenceIndex > 0 && sequenceIndex <= sequences.Length)
									performer.play(sequences[sequenceIndex - 1]);
								else if (performer.SequencePlayer.IsPlaying)
									performer.SequencePlayer.stop();
							}
							else
							{
								if (performer.SequencePlayer.IsPlaying && performer.SequencePlayer.Sequence.Id == sequenceIndex - 1)
									performer.SequencePlayer.seekStep((int)stepIndex - 1);
								else if (sequenceIndex > 0 && sequenceIndex <= sequences.Length)
								{
									performer.play(sequences[sequenceIndex - 1]);
 									performer.SequencePlayer.seekStep((int)stepIndex - 1);
								}
								else
									logMessageWithError(msg, "Input sequence index " + sequenceIndex + " out of bounds");
							}
						}
						break;
					case "cff_colorfilterff_all":
						if (msg.numbers.Count < 3)
							return;
						Color color = System.Windows.Media.Color.FromRgb((byte)(msg.numbers[0] * 255), (byte)(msg.numbers[1] * 255), (byte)(msg.numbers[2] * 255));
						performer.setColorFilterOverrideWithFade(color);
						break;
					case "r":
						performer.setColorFilterOverrideWithFade(System.Windows.Media.Color.FromRgb((byte)(firstNumber * 255), performer.ColorFilter.G, performer.ColorFilter.B));
						break;
					case "g":
						performer.setColorFilterOverrideWithFade(System.Windows.Media.Color.FromRgb(performer.ColorFilter.R, (byte)(firstNumber * 255), performer.ColorFilter.B));
						break;
					case "b":
						performer.setColorFilterOverrideWithFade(System.Windows.Media.Color.FromRgb(performer.ColorFilter.R, performer.ColorFilter.G, (byte)(firstNumber * 255)));
						break;
					case "tap":
						performer.tap();
						break;
					case "go":
						performer.go();
						break;
					case "back":
						performer.back();
						break;
					default:
						logMessageWithError(msg, "Input stage group playback parameter " + paramName + " does not exist");
						break;
				}
			}
			else // if No number is provided, then its interpretted as a bump to the on
			{
				switch (paramName)
				{
					case "bumpon":
						performer.bumpOpacity();
						break;
					case "bumpspd":
						performer.bumpSpeed();
						break;
					case "tap":
						performer.tap();
						break;
					case "go":
						performer.go();
						break;
					case "back":
						performer.back();
						break;
					case "taptempo":
						performer.setAutoGo(true);
						break;
					default:
						logMessageWithError(msg, "Input stage group playback parameter " + paramName + " does not exist");
						break;
				}
			}
			// Returning here keeps the "sequences" check below from logging a "live" message as
			// unknown.
			return;
		}

		// Only /prefix/groups/<name>/sequences/<n>/trigger/active followed by a number has an
		// effect; other shapes under "sequences" end without a log entry.
		if (paramClass == "sequences")
		{
			string sequenceParamIndex = slices[4];
			if (slices.Length < 6)
				return;
			string paramName = slices[5];
			int sequenceIndex = 0;
			if (int.TryParse(sequenceParamIndex, out sequenceIndex))
			{
				StagesSequence[] sequences = performer.Group.StagesSequences.Sequences;
				if (sequenceIndex > 0 && sequenceIndex <= sequences.Length)
				{
					StagesSequence sequence = sequences[sequenceIndex - 1];
					if (paramName == "trigger")
					{
						if (slices.Length < 7)
							return;
						if (slices[6] == "active" && msg.numbers.Count > 0)
						{
							float firstNumber = msg.numbers.First();
							sequence.ScheduleTrigger.IsEnabled = firstNumber != 0;
							return;
						}
					}
				}
			}
		}
		else
			logMessageWithError(msg, "Input stage group playback parameter " + paramClass + " does not exist");
	}

	/// <summary>
	/// Converts a wildcard to a regex, adapted from:
	/// https://stackoverflow.com/questions/6907148/using-wildcard-in-net-regular-expressions
	/// </summary>
	private static string WildCardToRegular(string value)
	{
		// Every other regex character is escaped and the pattern is anchored, e.g. "front*"
		// becomes "^front.*$".
		return "^" + Regex.Escape(value).Replace("\\*", ".*", StringComparison.Ordinal) + "$";
	}

	/// <summary>
	/// Runs on the receiver's thread and only queues the packet; evaluate does the processing
	/// later.
	/// </summary>
	private void receiver_PacketReceived(OSCPacket packet)
	{
		lock (m_lockObject)
		{
			m_packetsReceived.Add(packet);
		}
	}
}
