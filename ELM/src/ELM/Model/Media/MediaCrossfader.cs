using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using ELM.View;

namespace ELM.Model.Media {
	public class MediaCrossfader {

		/** The two zones to crossfade. */
		private MediaZone[] m_zones;

		/** For early force end */
		private bool m_forceEndCrossfadeRequested = false;

		/** From 0, primary, to 1, secondary. */
		private double m_position = 0;
		private readonly MediaZone m_mediaZone2;
		public MediaZone ZoneBeingActivated => m_mediaZone2;

		/** Avoid issues with closures passing references. */
		private object m_lockObject = new object();

		private int m_crossfadeMs = 2000;
		/** 0 = no crossfade, just a cut. When user sets this, no time passes between moments. Good for testing. */
		public int CrossfadeMs {
			get => m_crossfadeMs;
			set => m_crossfadeMs = value;
		}

		private Stopwatch m_crossfadeWatch = new Stopwatch();
		/** Injected in unit tests so advances are deterministic; null uses Stopwatch + DateTime.Now. */
		internal Func<long> TestClockMs { get; set; }
		private long m_testClockStartMs;

		/// <summary>
		/// The test clock start is taken with the watch restart so both report elapsed time from
		/// the same moment.
		/// </summary>
		private void restartWatch() {
			m_crossfadeWatch.Restart();
			if (TestClockMs != null)
				m_testClockStartMs = TestClockMs();
		}

		private long elapsedMs()
			=> TestClockMs == null
				? m_crossfadeWatch.ElapsedMilliseconds
				: TestClockMs() - m_testClockStartMs;

		private bool m_isCrossfading = false;
		public bool IsCrossfading => m_isCrossfading;

		/** Set when prev clip had is visible (opacity 1) and we fade in the source that precedes it in the timeline. */
		private bool m_showsReverseFadeForward;

		/** From 0 = primary, to 1 = secondary. */
		private double m_crossfadeTargetPosition;
		public double CrossfadeTargetPosition => m_crossfadeTargetPosition;

		/** Time added to the watch, carried over from the part of the fade already covered. */
		private double m_timeOffsetMs;

		private MediaCrossfader.TransitionEffect m_effect = new CrossfadeEffect {
			FadeMode = CrossfadeEffect.EFadeMode.cross
		};
		public TransitionEffect Effect {
			get => m_effect;
			set {
				if (m_effect == value || value == null)
					return;
				lock (m_lockObject) {
					var wasEffect = m_effect;
					m_effect = value;
					// Resets the old effect's transforms so the new effect starts from plain
					// zones; at the ends, opacities are reset to match the position.
					if (m_mediaZone2 != null && m_mediaZone1 != null) {
						wasEffect.end(m_mediaZone1, m_mediaZone2);
						if (m_position == 0) {
							m_mediaZone2.Opacity = 0;
							m_mediaZone1.Opacity = 1;
						} else if (m_position == 1) {
							m_mediaZone2.Opacity = 1;
							m_mediaZone1.Opacity = 0;
						} else if (!m_isCrossfading) {
							// Mid-clip (not user crossfading): keep mix direction vs playhead.
							seek(m_position);
						}
					}
				}
			}
		}

		private double m_manualPosition = Double.MinValue;

		private readonly MediaZone m_mediaZone1;

		private int m_lastCrossfadeMs = 2000;

		public MediaCrossfader(MediaZone media1, MediaZone media2) {
			m_zones = new MediaZone[] {media1, media2};
			m_mediaZone1 = media1;
			m_mediaZone2 = media2;
		}

		public void forceEnd() {
			lock (m_lockObject) {
				// Intentionally crappy - not nice to treat like a delayed queueless call like this, but do work later instead.
				// Callers expect to see the immediate result of the request.
				m_manualPosition = Double.MinValue;

				m_forceEndCrossfadeRequested = true;
			}
		}

		public PositionTransformer.ETransform PositionTransform { get; set; }

		public void play(MediaSlot media) {
			lock (m_lockObject) {
				// Disregard duplicate calls.
				if (m_isCrossfading && (m_mediaZone2.Media == media && m_crossfadeTargetPosition == 1 ||
				                        m_mediaZone1.Media == media && m_crossfadeTargetPosition == 0)) {
					return;
				}

				// If that source is already playing there's nothing to crossfade
				if (m_mediaZone2.Media == media && m_position == 1 || m_mediaZone1.Media == media && m_position == 0) {
					return;
				}

				var replacingKeyframeMedia = m_zones.FirstOrDefault(a => a.Media == media);

				var targetOldZone = m_mediaZone1;
				var targetZone = m_mediaZone2;

				if (replacingKeyframeMedia == null) {
					// Always crossfade from the higher visible zone (goes to caller above in most situations) to a top hidden
					// zone zone.

					// Memorize midfade coming in - once it becomes pure old, visible direction is slip, and after pure new it's forwards.
					// This is to make seeking visual feedback more meaningful - during a fade the timeline leads, else the player leads.
					var midFade = m_position > 0 && m_position < 1;

					// How much of zone2 is on top.
					var zone2Share = midFade ? visibleShareOfZone2() : 0;

					// Least opaque zone first; in a mid-fade tie of opacities, the zone with the
					// smaller visible share goes first. The first zone takes the new media when
					// fading.
					var zones = m_zones.OrderBy(a => a.Opacity).
						ThenBy(a => !midFade ? 0 : (a == m_mediaZone2 ? zone2Share : 1 - zone2Share)).ToArray();

					var oldZone = zones.First();

					// With a fade the new media goes into the least visible zone and is faded in;
					// on a cut it goes into the most opaque zone, and forceEnd then settles on
					// that zone's end of the range.
					if (m_crossfadeMs > 0) {
						var newZone = zones.Last();
						targetZone = oldZone;
					} else {
						// When the user has concluded a crossfade (not in the middle of recursion), prev showed.
						targetZone = zones.Last();
					}

					targetZone.Media = media;
				} else {
					// The media is already loaded in a zone, so the fade only returns to that zone
					// and the other becomes the outgoing one.
					targetZone = replacingKeyframeMedia;
					targetOldZone = m_zones.Except([targetZone]).First();
				}

				// When fully covered by prev, switching src must not pop to causal aspect before the fade ramps there
				if (m_crossfadeMs > 0) {
					// Zone 2 sits at position 1 and zone 1 at position 0.
					var targetPosition = m_mediaZone2 == targetZone ? 1.0 : 0;
					// Only on fade *in*: when we're already past the prev src the rule stays; after target is live again, forget.
					if (!(replacingKeyframeMedia != null && m_position > 0 && m_position < 1))
						m_showsReverseFadeForward = targetPosition == 0;
					crossfade(targetPosition);
				} else {
					// A cut sets the target and leaves the move to the next evaluate or
					// advancePosition, where endCrossfade applies it.
					m_crossfadeTargetPosition = m_mediaZone2 == targetZone ? 1.0 : 0;
					forceEnd();
				}
			}

		}

		/// <summary>
		/// With a fade, blackout fades to an empty source; without one, all zones are cleared at
		/// once and position returns to 0.
		/// </summary>
		public void blackout(bool executeFade) {
			if (executeFade)
				play(null);
			else {
				lock (m_lockObject) {
					m_isCrossfading = false;
					m_manualPosition = Double.MinValue;
					m_forceEndCrossfadeRequested = true;
					m_showsReverseFadeForward = false;

					foreach (var zone in m_zones) {
						zone.Media = null;
						zone.Opacity = 0;
					}

					// Just leave the first zone active to avoid flash issues
					if (m_mediaZone1 != null)
						m_mediaZone1.Opacity = 1;

					// Also clears the target, so a pending forceEnd settles at 0.
					m_position = m_crossfadeTargetPosition = 0;
				}
			}
		}

		/** Getter for aspect resolution; setter used internally before crossfade drains when the user
		 *  swaps src. Application code must not set — see play. */
		public bool ShowsReverseFadeForward {
			get {
				lock(m_lockObject)
					return m_showsReverseFadeForward;
			}
			set {
				lock(m_lockObject)
					m_showsReverseFadeForward = value;
			}
		}

		/** How much of the visible top layer is zone 2, for picking which should appear foreground. */
		private double visibleShareOfZone2() 
			=> m_showsReverseFadeForward
				? 1 - PositionTransformer.apply(PositionTransform, 1 - m_position)
				: PositionTransformer.apply(PositionTransform, m_position);

		/** Should be guarded by something. */
		private void clearReverseFadeForwardWhenSettled() {
			// Only at or past an end is the mix settled; mid positions keep the reverse direction.
			if (m_position <= 0 || m_position >= 1)
				m_showsReverseFadeForward = false;
		}

		/** This essentially reverses the orderings of opacities. */
		public void reverseCrossfade() => crossfade(m_crossfadeTargetPosition < 0.5 ? 1 : 0);

		public void crossfade(double targetPosition) {
			lock (m_lockObject) {
				m_isCrossfading = true;
				m_crossfadeTargetPosition = targetPosition;

				restartWatch();

				// Take passed time into account - take this length as a percentage of the request.
				m_timeOffsetMs = (1 - Math.Abs(targetPosition - m_position)) * m_crossfadeMs;
				
				// Kept so advanceCrossfadePosition can tell if CrossfadeMs was changed while this
				// fade runs.
				m_lastCrossfadeMs = m_crossfadeMs;

				// Some later calls get confused by the manual position override system unless we undo it.
				m_manualPosition = Double.MinValue;

				m_forceEndCrossfadeRequested = false;
			}
		}

		public void seek(double position) {
			lock (m_lockObject) {
				m_crossfadeTargetPosition = position;
				m_manualPosition = position;
			}
		}

		/// <summary>
		/// Results of position only guaranteed after calling <see cref="advancePosition"/> (or because you called forceEnd).
		/// </summary>
		public double Position {
			// Order matches evaluate: a pending seek wins, then a pending forced end reports its
			// target, so callers see a request before the next frame applies it.
			get {
				lock(m_lockObject) {
					if (m_manualPosition != Double.MinValue)
						return m_manualPosition;
					if (m_forceEndCrossfadeRequested)
						return m_crossfadeTargetPosition;
					return m_position;
				}
			}
		}

		/** Idempotent — safe to call repeatedly between frames; only advances on real progress. */
		public void evaluate() {
			lock (m_lockObject) {
				var positionChangedThisCall = false;

				// A seek stops any running fade and puts the position right at the sought value.
				if (m_manualPosition != Double.MinValue) {
					m_isCrossfading = false;
					m_position = m_manualPosition;

					clearReverseFadeForwardWhenSettled();
					positionChangedThisCall = true;
				} else if (m_forceEndCrossfadeRequested) {
					endCrossfade();
				} else if (m_isCrossfading) {
					positionChangedThisCall = advanceCrossfadePosition();
				}

				// Effects that report AlwaysEvaluate are redrawn even on frames where the position
				// did not change.
				if (positionChangedThisCall || m_effect.AlwaysEvaluate) {
					// A zone at exactly opacity 0 is the hidden one; effects normally keep opacity
					// above 0, so this mostly holds after end or blackout.
					var disengagedZone = m_zones.FirstOrDefault(a => a.Opacity == 0);

					if (disengagedZone != null) {
						var engagedZone = m_zones.Except([disengagedZone]).First();

						// Keep the outgoing clip in sync with the incoming clip before transforms apply.
						if (disengagedZone != null 
								&& disengagedZone.Media?.Source?.IsPlaying == false 
								&& engagedZone?.Media?.Source != null) {
							disengagedZone.Media.Source.syncTimeWith(engagedZone.Media.Source);
						}
					}

					// In reverse mode the zone roles swap and the position is mirrored, so the
					// effect still runs its forward motion from 0 to 1.
					if (m_showsReverseFadeForward) {
						// Duplicate the forward source inside/below the upcoming (backward) clip instead of bleeding past its bounds.
						m_effect.evaluate(m_mediaZone2, m_mediaZone1, PositionTransformer.apply(PositionTransform, 1 - m_position));
					} else {
						m_effect.evaluate(m_mediaZone1, m_mediaZone2, PositionTransformer.apply(PositionTransform, m_position));
					}
				}

				// Pending requests last one frame; they are cleared whether or not they were used.
				m_manualPosition = Double.MinValue;
				m_forceEndCrossfadeRequested = false;
			}
		}

		/** Useful for testing, essentially combines start and commit operations of a frame by doing them inline. */
		public void advancePosition() {
			lock(m_lockObject) {
				if (m_manualPosition != Double.MinValue) {
					m_isCrossfading = false;
					m_position = m_manualPosition;

					clearReverseFadeForwardWhenSettled();
				} else if (m_forceEndCrossfadeRequested) {
					endCrossfade();
				} else if (m_isCrossfading) {
					advanceCrossfadePosition();
				}

				// Clear misc requests
				m_manualPosition = Double.MinValue;
				m_forceEndCrossfadeRequested = false;
			}
		}

		private bool advanceCrossfadePosition() {
			var ms = elapsedMs() + m_timeOffsetMs;
			var crossfadeMs = m_crossfadeMs;
			// Read the duration once so one call works with one value even if CrossfadeMs is set
			// meanwhile.
			var positionChangedThisCall = false;

			if (crossfadeMs > 0) {
				// Don't let back click foreward - crossfade never slides backwards.
				if (m_lastCrossfadeMs != crossfadeMs && m_lastCrossfadeMs > 0) {
					// When the duration changes mid-fade, scale the covered time to keep the same
					// fraction done, e.g. 500 ms of 1000 becomes 1000 ms of 2000, so the position
					// does not jump back or forward.
					m_timeOffsetMs = ms / m_lastCrossfadeMs * crossfadeMs;
					restartWatch();
				}

				m_lastCrossfadeMs = crossfadeMs;
				ms = elapsedMs() + m_timeOffsetMs;

				var crossfadeTime = Math.Min(1, ms / crossfadeMs);

				// For short and backward crossfades we need to invert the position effect, because our crossfades are 0-1 but the reverse is more like 1-0
				m_position = m_crossfadeTargetPosition == 1 ? crossfadeTime : 1 - crossfadeTime;
				positionChangedThisCall = true;
			}

			// A zero duration ends the fade at once; reaching the duration snaps to the exact
			// target, and false is returned because endCrossfade has already placed the zones.
			if (crossfadeMs == 0 || ms >= (double)crossfadeMs) {
				endCrossfade();
				positionChangedThisCall = false;
			}

			return positionChangedThisCall;
		}

		private void endCrossfade() {
			m_position = m_crossfadeTargetPosition;

			// Keep all the state clean too.
			if (m_position == 1) {
				m_effect.end(m_mediaZone1, m_mediaZone2);
			} else if (m_position == 0) {
				m_effect.end(m_mediaZone2, m_mediaZone1);
			}

			m_crossfadeWatch.Stop();

			m_isCrossfading = false;

			// Settled, so the reverse direction no longer applies.
			m_showsReverseFadeForward = false;
		}

		public abstract class TransitionEffectBase : TransitionEffect {
			/// <summary>
			/// Only the lower bound is clamped; a value above 1 passes through.
			/// </summary>
			protected static void setZoneOpacityNotZero(MediaZone zone, double opacity) {
				// From experience, 0 causes the player to stop advancing.
				zone.Opacity = Math.Max(0.00001, opacity);
			}

			public abstract void evaluate(MediaZone oldZone, MediaZone newZone, double position);

			/// <summary>
			/// Puts every transform back to identity and leaves only the new zone visible.
			/// </summary>
			public void end(MediaZone oldZone, MediaZone newZone) {
				oldZone.Transformer.ScaleX = oldZone.Transformer.ScaleY = 1;
				newZone.Transformer.ScaleX = newZone.Transformer.ScaleY = 1;
				oldZone.Transformer.TranslateX = oldZone.Transformer.TranslateY = 0;
				newZone.Transformer.TranslateX = newZone.Transformer.TranslateY = 0;
				oldZone.Transformer.RotationDegrees = 0;
				newZone.Transformer.RotationDegrees = 0;

				newZone.Opacity = 1;
				oldZone.Opacity = 0;
			}

			/// <summary>
			/// Uses exact 0 and 1, which only end or a direct opacity set reach; the effects clamp
			/// opacity above 0.
			/// </summary>
			public bool isDone(MediaZone oldZone, MediaZone newZone)
				=> oldZone.Opacity == 0 && newZone.Opacity == 1 && !oldZone.Transformer.AnyTransforms &&
				   !newZone.Transformer.AnyTransforms;

			public virtual bool AlwaysEvaluate => false;
			public virtual EComplexity Complexity => EComplexity.moderate;
			public abstract string Id { get; }

			public override string ToString() => Localizer.T("effect::"+ Id, Id);
		}

		public enum EComplexity {
			dumb,
			crossfade,
			simple,
			moderate,
			complex
		}

		/** Must be implemented for the crossfader to update. */
		public interface TransitionEffect {
			bool isDone(MediaZone oldZone, MediaZone newZone);
			void evaluate(MediaZone oldZone, MediaZone newZone, double position);
			void end(MediaZone oldZone, MediaZone newZone);
			bool AlwaysEvaluate { get; }
			EComplexity Complexity { get; }
			string Id { get; }
		}

#region Implementations

		public class NoEffect : TransitionEffectBase {
			public override void evaluate(MediaZone oldZone, MediaZone newZone, double position) {
				// Reads the opacities without using them.
				_ = newZone.Opacity;
				_ = oldZone.Opacity;

				// A barely-ready stream can take far too long to play and make blackouts ugly.
				var positionOldHanging = position < 0.5;
				var previousZone = positionOldHanging ? oldZone : newZone;
				// If the kept zone's source is stopped or has errors, both zones are shown and the
				// kept one is set nearly transparent, so the other zone shows through.
				if (previousZone.Media?.Source?.IsPlaying == false || previousZone.Media?.Source?.Status.HasErrors == true) {
					oldZone.Opacity = newZone.Opacity = 1f;
					setZoneOpacityNotZero(previousZone, 0);
				} else {
					oldZone.Opacity = newZone.Opacity = 0;
					previousZone.Opacity = 1;
				}
			}

			public override EComplexity Complexity => EComplexity.dumb;
			public override bool AlwaysEvaluate => true;
			public override string Id => "none";
		}

		public class CrossfadeEffect : TransitionEffectBase {
			public override void evaluate(MediaZone oldZone, MediaZone newZone, double position) {
				double newZonePosition = newZone.Opacity;
				double oldZonePosition = oldZone.Opacity;

				computeAtPosition(position, out newZonePosition, out oldZonePosition);
				
				setZoneOpacityNotZero(newZone, newZonePosition);
				setZoneOpacityNotZero(oldZone, oldZonePosition);
			}

			public EFadeMode FadeMode { get; set; }

			private void computeAtPosition(double position, out double newZonePosition, out double oldZonePosition) {
				switch (FadeMode) {
					case EFadeMode.cross:
						newZonePosition = position;
						// Linear blend: at 0.25, new 0.25 and old 0.75.
						oldZonePosition = 1 - newZonePosition;
						break;
					case EFadeMode.white:
						// New reaches full at 0.5 while old stays full until 0.5, then drops: at
						// 0.75, both are 1 and 0.5.
						newZonePosition = Math.Min(position * 2f, 1);
						oldZonePosition = Math.Min((2 - position * 2f), 1);
						break;
					case EFadeMode.black:
						// Old drops to 0 by 0.5, then new rises: at 0.25 old is 0.5 and new 0; at
						// 0.75 new is 0.5.
						newZonePosition = 1 - Math.Min(((1 - position) * 2f), 1);
						oldZonePosition = 1 - Math.Min(2 - (1 - position) * 2f, 1);
						break;
					default:
						throw new Exception("Invalid fade mode.");
				}
			}

			public enum EFadeMode {
				cross,
				white,
				black
			}

			public override EComplexity Complexity => FadeMode == EFadeMode.cross ? EComplexity.crossfade : EComplexity.simple;
			public override string Id => Constants.capitalize(FadeMode.ToString()) + "";
 		}

		public class SlideEffect : TransitionEffectBase {
			public override void evaluate(MediaZone oldZone, MediaZone newZone, double position) {
				// Offset grows with position, rounded up to whole units: 0.5 on a width of 1920
				// gives 960.
				var newZoneX = position * oldZone.Transformer.Width;
				var newZoneY = position * oldZone.Transformer.Height;
				newZoneX = Math.Ceiling(newZoneX);
				newZoneY = Math.Ceiling(newZoneY);

				// Shift the old zone out and the new zone in.
				var oldZoneX = 0.0;
				var oldZoneY = 0.0;

				switch (Direction) {
					case EDirection.right:
						// The zone that is coming in sits one full width behind the one going out.
						oldZoneX = newZoneX - newZone.Transformer.Width; // Corresponding part of old zone shifted out.
						newZoneY = 0;
						break;
					case EDirection.left:
						newZoneX = -newZoneX;
						oldZoneX = newZone.Transformer.Width + newZoneX;
						newZoneY = 0;
						break;
					case EDirection.down:
						oldZoneY = newZoneY - newZone.Transformer.Height;
						newZoneX = 0;
						break;
					case EDirection.up:
						newZoneY = -newZoneY;
						oldZoneY = newZone.Transformer.Height + newZoneY;
						newZoneX = 0;
						break;
				}

				oldZone.Transformer.TranslateX = (float) (newZoneX);
				oldZone.Transformer.TranslateY = (float) (newZoneY);
				newZone.Transformer.TranslateX = (float) (oldZoneX);
				newZone.Transformer.TranslateY = (float) (oldZoneY);

				var fade = Fade;

				if (Rotate) {
					// A day's work for this one: counter-clockwise must be 'reversed', it looks like clockwise.
					var rotation = (Direction == EDirection.up || Direction == EDirection.left
						                ? (float) (position * 360)
						                : (float) (360 - position * 360));

					newZone.Transformer.RotationDegrees = oldZone.Transformer.RotationDegrees = rotation;
				}

				if (StaticReveal) {
					fade = true;
					newZone.Transformer.TranslateX = 0;
					newZone.Transformer.TranslateY = 0;
					newZone.Transformer.RotationDegrees = 0;
				}

				// Without fading both zones stay fully opaque and only the motion hides the
				// outgoing one.
				setZoneOpacityNotZero(oldZone, fade ? 1 - position : 1);
				setZoneOpacityNotZero(newZone, fade ? position : 1);
			}

			public enum EDirection {
				right,
				left,
				up,
				down
			}

			public bool Fade { get; set; }

			/** Reveal just by translation w/ total rotation if any, but no other transformations (scale/move). */
			public bool StaticReveal { get; set; }

			public bool Rotate { get; set; }
			public override EComplexity Complexity => Rotate ? EComplexity.complex : EComplexity.simple;
			public EDirection Direction { get; set; }

			public override string Id 
				=> "Slide" + Constants.capitalize(Direction.ToString()) +
				   (StaticReveal ? "Reveal" : "") +
				   (Rotate ? "Rotate" : "") +
				   (Fade ? "Fade" : "");
		}

		/** Zooms out by zooming in! More specifically, the incoming frame is zoomed away from larger to default, while
		 * the old zone is visible until it's smaller than the new one (which by definition is in transition).
		 */
		public class ZoomOutEffect : TransitionEffectBase {
			public override void evaluate(MediaZone oldZone, MediaZone newZone, double position) {
				// Maps 0..0.5 to a scale of 1..0 for the old zone and 0.5..1 to 0..-1, whose
				// absolute value grows the new zone back to 1.
				var currentZoneScale = 1 - ((position * 2));
				
				if (currentZoneScale > 0) {
					oldZone.Transformer.ScaleX = oldZone.Transformer.ScaleY = (float) currentZoneScale;

					if (Rotate)
						oldZone.Transformer.RotationDegrees = (float) (currentZoneScale * 360);

					setZoneOpacityNotZero(oldZone, Fade ? currentZoneScale : 1);
					setZoneOpacityNotZero(newZone, 0);
				} else {
					oldZone.Transformer.ScaleX = oldZone.Transformer.ScaleY = 1;
					oldZone.Transformer.RotationDegrees = 0;
					
					setZoneOpacityNotZero(oldZone, 0);

					newZone.Transformer.ScaleX = newZone.Transformer.ScaleY = (float) Math.Abs(currentZoneScale);

					if (Rotate)
						newZone.Transformer.RotationDegrees = (float) (-currentZoneScale * 360);

					setZoneOpacityNotZero(newZone, Fade ? Math.Abs(currentZoneScale) : 1);
				}
			}

			public bool Rotate { get; set; }
			public bool Fade { get; set; }
			public override EComplexity Complexity => Rotate ? EComplexity.complex : EComplexity.moderate;
			public override string Id => "ZoomOut" + (Rotate ? "Rotate" : "") + (Fade ? "Fade" : "");
		}

		public class ZoomOutFadeShortEffect : TransitionEffectBase {
			public override void evaluate(MediaZone oldZone, MediaZone newZone, double position) {
				var oldZoneScale = 1 - position;

				oldZone.Transformer.ScaleX = oldZone.Transformer.ScaleY = (float) oldZoneScale;

				if (Rotate)
					newZone.Transformer.RotationDegrees = oldZone.Transformer.RotationDegrees = (float) (position * 360);

				setZoneOpacityNotZero(oldZone, oldZoneScale);

				newZone.Transformer.ScaleX = newZone.Transformer.ScaleY = (float) position;

				setZoneOpacityNotZero(newZone, 1 - oldZone.Opacity);
			}

			public bool Rotate { get; set; }
			public override EComplexity Complexity => Rotate ? EComplexity.moderate : EComplexity.simple;
			public override string Id => "ZoomOut" + (Rotate ? "Rotate" : "") + "FadeShort";
		}

		public class ZoomInEffect : TransitionEffectBase {
			public override void evaluate(MediaZone oldZone, MediaZone newZone, double position) {
				double currentZoneScale = 1 - ((position * 2));

				if (currentZoneScale > 0) {
					// The amount it deviates from full screen (full screen is actually zoomed infinity) is multiplied... big.
					oldZone.Transformer.ScaleX = oldZone.Transformer.ScaleY =
						(float) (1 - currentZoneScale) * 5 + 1;

					if (Rotate)
						oldZone.Transformer.RotationDegrees = (float) (currentZoneScale * 360);

					setZoneOpacityNotZero(oldZone, Fade ? currentZoneScale : 1);
					setZoneOpacityNotZero(newZone, 0);
				} else {
					oldZone.Transformer.ScaleX = oldZone.Transformer.ScaleY = 1;
					oldZone.Transformer.RotationDegrees = 0;

					setZoneOpacityNotZero(oldZone, 0);

					// The new zone shrinks from 6 at 0.5 to 1 at the end.
					newZone.Transformer.ScaleX = newZone.Transformer.ScaleY = (float) (1 + currentZoneScale) * 5 + 1;

					if (Rotate)
						newZone.Transformer.RotationDegrees = (float) (-currentZoneScale * 360);

					setZoneOpacityNotZero(newZone, Fade ? Math.Abs(currentZoneScale) : 1);
				}
			}

			public bool Rotate { get; set; }
			public bool Fade { get; set; } = true;
			public override EComplexity Complexity => Rotate ? EComplexity.complex : EComplexity.moderate;
			public override string Id => "ZoomIn" + (Rotate ? "Rotate" : "");
		}

		public class ZoomInFadeEffect : TransitionEffectBase {

			public override void evaluate(MediaZone oldZone, MediaZone newZone, double position) {
				var currentZoneScale = 1 - (position * 2);

				if (currentZoneScale > 0) {
					// The amount it deviates from full screen (full screen is actually zoomed infinity) is multiplied... big.
					newZone.Transformer.ScaleX = newZone.Transformer.ScaleY =
						oldZone.Transformer.ScaleX = oldZone.Transformer.ScaleY = (float) (1 - currentZoneScale) * 5 + 1;

					if (Rotate) {
						// Because we're scaling far differently for each one, we have to factor that back into the opacities.
						newZone.Transformer.RotationDegrees =
							oldZone.Transformer.RotationDegrees = (float) (currentZoneScale * 360);
					}

					setZoneOpacityNotZero(oldZone, currentZoneScale);
					// The new zone shows the remainder of the old zone's clamped opacity, so the
					// two add up to 1.
					setZoneOpacityNotZero(newZone, 1 - oldZone.Opacity);
				} else {
					oldZone.Transformer.ScaleY = oldZone.Transformer.ScaleX = 1;
					oldZone.Transformer.RotationDegrees = 0;

					setZoneOpacityNotZero(oldZone, 0);

					newZone.Transformer.ScaleY = newZone.Transformer.ScaleX = (float) (1 + currentZoneScale) * 5 + 1;

					if (Rotate)
						newZone.Transformer.RotationDegrees = (float) (-currentZoneScale * 360);

					newZone.Opacity = 1;
				}
			}

			public bool Rotate { get; set; }
			public override EComplexity Complexity => Rotate ? EComplexity.complex : EComplexity.moderate;
			public override string Id => "ZoomIn" + (Rotate ? "Rotate" : "") + "Fade";
		}

		public class ZoomInFadeShortEffect : TransitionEffectBase {
			public override void evaluate(MediaZone oldZone, MediaZone newZone, double position) {
				var currentZoneScale = 1 - position;

				newZone.Transformer.ScaleX = newZone.Transformer.ScaleY =
					oldZone.Transformer.ScaleX = oldZone.Transformer.ScaleY = (float) (1 - currentZoneScale) * 5 + 1;
				if (Rotate)
					newZone.Transformer.RotationDegrees = oldZone.Transformer.RotationDegrees = (float) (currentZoneScale * 360);

				setZoneOpacityNotZero(oldZone, currentZoneScale);

				// Replaces the zoom set above for the new zone only, which grows from 0 to 1.
				newZone.Transformer.ScaleX = newZone.Transformer.ScaleY = (float) (1 - currentZoneScale);

				setZoneOpacityNotZero(newZone, 1 - oldZone.Opacity);
			}

			public bool Rotate { get; set; }
			public override EComplexity Complexity => Rotate ? EComplexity.moderate : EComplexity.simple;
			public override string Id => "ZoomIn" + (Rotate ? "Rotate" : "") + "FadeShort";
		}

		public class RotateEffect : TransitionEffectBase {
			public enum EDirection {
				CW,
				CCW
			}

			public override void evaluate(MediaZone oldZone, MediaZone newZone, double position) {
				setZoneOpacityNotZero(oldZone, 1 - position);
				setZoneOpacityNotZero(newZone, 1 - oldZone.Opacity);

				if (Direction == EDirection.CW)
					position = -position;
				newZone.Transformer.RotationDegrees = oldZone.Transformer.RotationDegrees = (float) (position * 360);
			}

			public override EComplexity Complexity => EComplexity.complex;

			public EDirection Direction { get; set; }

			public override string Id => "Rotate" + Constants.capitalize(Direction.ToString());
		}

		public class RotateShortEffect : TransitionEffectBase {
			public enum EDirection {
				CW,
				CCW
			}

			public override void evaluate(MediaZone oldZone, MediaZone newZone, double position) {
				setZoneOpacityNotZero(oldZone, 1 - position);
				setZoneOpacityNotZero(newZone, 1 - oldZone.Opacity);

				if (Direction == EDirection.CW)
					position = -position;
				oldZone.Transformer.RotationDegrees = (float) (position * 180);
				// The new zone keeps a half turn ahead of the old one.
				newZone.Transformer.RotationDegrees = oldZone.Transformer.RotationDegrees + 180;
			}

			public override EComplexity Complexity => EComplexity.simple;

			public EDirection Direction { get; set; }

			public override string Id => "RotateShort" + Constants.capitalize(Direction.ToString()) + "Rotate";
		}

		public class FlipEffect : TransitionEffectBase {
			public enum EDirection {
				horizontal,
				vertical
			}

			public override void evaluate(MediaZone oldZone, MediaZone newZone, double position) {
				// The old zone flattens to 0 by 0.5; then the new one opens from 0 back to 1.
				var positionChange = 1 - ((position * 2));
				var rotationDegrees = FullRotate ? (double) 360 : 180;

				if (positionChange > 0) {
					if (Direction == EDirection.horizontal) oldZone.Transformer.ScaleX = (float) positionChange;
					else oldZone.Transformer.ScaleY = (float) positionChange;
					
					if (Rotate)
						oldZone.Transformer.RotationDegrees = (float) (rotationDegrees - (positionChange * rotationDegrees));
					
					setZoneOpacityNotZero(oldZone, 1);
					setZoneOpacityNotZero(newZone, 0);
				} else {
					setZoneOpacityNotZero(oldZone, 0);

					if (Direction == EDirection.horizontal) newZone.Transformer.ScaleX = (float) -positionChange;
					else newZone.Transformer.ScaleY = (float) -positionChange;

					if (Rotate) {
						newZone.Transformer.RotationDegrees =
							(float) (rotationDegrees - (rotationDegrees * positionChange));
					}

					setZoneOpacityNotZero(newZone, 1);
				}
			}

			public bool Rotate { get; set; }
			public bool FullRotate { get; set; }
			public override EComplexity Complexity => Rotate ? EComplexity.complex : EComplexity.moderate;
			public EDirection Direction { get; set; }

			public override string Id => "Flip" + Constants.capitalize(Direction.ToString()) + (Rotate ? "Rotate" : "");
		}
#endregion
	}
}
