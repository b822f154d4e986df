/*
 * Applies one performer's 12-channel DMX block to a StagesGroupPerformer. evaluate reads the
 * channels in order from address: active mode, 16-bit opacity, red, green, blue, speed, sequence,
 * step, transition-time mode, transition time and strobe. Nothing is applied when DMX is not being
 * received or the active channel is below 246. The returned tuple says whether values were applied
 * and whether playback was started or seeked.
 */
using ELM.Model.Sequences;
using System;
using System.Windows.Media;

namespace ELM.Model.Input
{
	public class PerformerDMXRemote
	{
		public const int NbDMXChannels = 12;
		/// <summary>
		/// On the active channel, 251 and up activates, 246 to 250 deactivates and lower values
		/// release. The transition-mode channel only checks 251.
		/// </summary>
		public const int OverrideModeMult = 246;
		public const int OverrideModeAbsolute = 251;
		public const int Active = OverrideModeAbsolute;
		public const int Inactive = OverrideModeMult;

		public PerformerDMXRemote()
		{
		}

		public static (bool valueChanged, bool eventTriggered) evaluate(StagesGroupPerformer performer, DMXUniversesBuffer inputBuffer, int universe, int address, bool isReceivingDMX, InputManager.EDMXValueMode valueMode)
		{
			var triggeredEvent = false;

			// Active
			var activeState = inputBuffer.value(universe, address++);
			if (isReceivingDMX)
			{
				if (activeState >= OverrideModeAbsolute)
					performer.IsActive = true;
				else if (activeState >= OverrideModeMult)
					performer.IsActive = false;
				else
				{
					// Below 246, the performer is deactivated only when its remote-control
					// priority is 10, and the remaining channels are ignored.
					releaseActiveIfDmxControlled(performer);
					return (false, false);
				}
			}
			else
			{
				return (false, false);
			}

			// Opacity
			var opacity = bytesToDouble(inputBuffer.value(universe, address), inputBuffer.value(universe, address + 1));
			address += 2;
			performer.OpacityMultiplier = opacity;

			// Color filter
			var r = inputBuffer.value(universe, address++);
			var g = inputBuffer.value(universe, address++);
			var b = inputBuffer.value(universe, address++);
			performer.ColorFilter = Color.FromRgb(r, g, b);

			// Speed
			var speed = speedFromDMX(inputBuffer.value(universe, address++), valueMode);
			performer.SpeedMultiplier = speed;

			// Seek to sequence
			var seqNb = (int)inputBuffer.value(universe, address++);
			if (valueMode == InputManager.EDMXValueMode.raw)
				seqNb = inputBuffer.value(universe, address - 1);
			else
				seqNb = (int)Math.Round(inputBuffer.value(universe, address - 1) * (100.0 / 255));

			var stepNb = (int)inputBuffer.value(universe, address++);
			if (valueMode == InputManager.EDMXValueMode.raw)
				stepNb = inputBuffer.value(universe, address - 1);
			else
				stepNb = (int)Math.Round(inputBuffer.value(universe, address - 1) * (100.0 / 255));

			if (seqNb > 0)
			{
				var sequences = performer.Group.StagesSequences.Sequences;
				// A number beyond the list, or a sequence with no steps, gives nbSteps 0, which
				// leaves playback as it is.
				var nbSteps = (seqNb - 1) < sequences.Length ? sequences[seqNb - 1].Steps.Count : 0;
				if (nbSteps > 0)
				{
					if (stepNb == 0)
					{
						// Only play, let it autogo
						performer.setAutoGo(true);
						if (seqNb <= sequences.Length)
						{
							if (!performer.SequencePlayer.IsPlaying || performer.SequencePlayer.Sequence.Id != seqNb - 1)
							{
								triggeredEvent = true;
								performer.play(sequences[seqNb - 1]);
							}
						}
					}
					else
					{
						performer.setAutoGo(false);
						if (seqNb <= sequences.Length)
						{
							if (!performer.SequencePlayer.IsPlaying || performer.SequencePlayer.Sequence.Id != seqNb - 1)
							{
								triggeredEvent = true;
								performer.play(sequences[seqNb - 1]);
							}
							// Seek to step
							var seekStepId = (stepNb - 1) % nbSteps;
							if (performer.SequencePlayer.CurStepId != seekStepId)
							{
								triggeredEvent = true;
								performer.SequencePlayer.seekStep(seekStepId);
							}
						}
					}
				}
			}
			else
			{
				// Sequence 0 stops any sequence that is playing.
				if (performer.SequencePlayer.IsPlaying)
					performer.SequencePlayer.stop();
			}

			// Transition time override
			var overrideTransitionTime = inputBuffer.value(universe, address++);
			// 0 - 255 mapped to 0 - 20000 ms
			var transitionTimeMs = (int)((double)inputBuffer.value(universe, address++) / 255 * 20000);

			// Example: time channel 128 gives (int)(128/255*20000) = 10039 ms. This is used only
			// when the mode channel is 251 or more; otherwise the override is cleared.
			if (overrideTransitionTime >= OverrideModeAbsolute)
				performer.TransitionTimeMsOverride = transitionTimeMs;
			else
				performer.TransitionTimeMsOverride = null;

			// Strobe
			var onDurationVal = inputBuffer.value(universe, address++);
			// Zero turns strobing off. Other values are inverted as 255 - value before scaling to
			// the on-duration.
			if (onDurationVal > 0)
			{
				// 40ms (25 Hz) min to 1000ms max (1 Hz)
				performer.StrobeOnDurationMs = (int)Constants.scale(255 - onDurationVal, 0, 255, 40, 1000);
				performer.Strobing = true;
			}
			else
			{
				performer.Strobing = false;
			}

			return (true, triggeredEvent);
		}

		private static void releaseActiveIfDmxControlled(StagesGroupPerformer performer)
		{
			if (performer.RemotelyControlledPriority == 10)
				performer.IsActive = false;
		}

		/// <summary>
		/// a is the high byte, so the result spans 0 to 1.
		/// </summary>
		private static double bytesToDouble(byte a, byte b)
		{
			return ((a << 8) + b) / 65535.0;
		}

		/// <summary>
		/// Example: DMX 125 gives 5.0 in raw mode and about 4.81 otherwise.
		/// </summary>
		private static double speedFromDMX(byte dmx, InputManager.EDMXValueMode a)
		{
			// Raw mode reaches 10 at DMX 250 (255 gives 10.2). The other mode gives about 9.8
			// at 255.
			var factor = a == InputManager.EDMXValueMode.raw ? dmx / 250.0 : dmx / 260.0;
			var speed = factor * 10.0;
			return speed;
		}
	}
}
