/*
 * Produces a beat clock for sequences from one of three sources: a MIDI clock chosen by id, OS2L
 * beat messages, or a tempo that is tapped, set or synced and then run off stopwatches. Choosing a
 * MIDI clock turns OS2L off, and enabling OS2L clears the MIDI clock, so at most one external
 * source is active. For external sources, manager events count beats in m_nbGeneratedBeatsOffset
 * and copy the manager's BPM. For the internal source, tap, setTempo and syncWith set m_bpm and
 * queue a beat number. evaluteIsBeat is polled and compares counters to report whether a new beat
 * happened and its zero-based index. setManager must run before MidiClockId, IsUsingOS2L or
 * Dispose touch the managers.
 */
using System;
using System.Diagnostics;
using ELM.Model.Midi;
using ELM.Model.OS2L;

namespace ELM.Model.Sequences
{
    public class TapTempoProvider : IDisposable
    {
        public event EventHandler<double> BPMChanged;

        /// <summary>
        /// A pending beat count applied on the next evaluteIsBeat poll; null when nothing is
        /// queued.
        /// </summary>
        private int? m_resetNbGeneratedBeats;
        private MidiManager m_midiManager;
        private OS2LManager m_OS2LManager;
        private bool m_isUsingO2SL;
        /// <summary>
        /// Beats already reported by evaluteIsBeat; m_nbGeneratedBeatsOffset is the external beat
        /// count, or the base added to elapsed beats in internal mode.
        /// </summary>
        private int m_nbGeneratedBeats;
        private int m_nbGeneratedBeatsOffset;
        private int m_nbTaps;
        private int m_midiClockId = -1;
        /// <summary>
        /// Taps more than 2000 ms after the previous tap start a new average; an average spanning
        /// 500 ms or less yields no tempo.
        /// </summary>
        private long m_tapTimeoutMs = 2000;
        private long m_tapMinIntervalMs = 500;
        /// <summary>
        /// Times the current tap average from its first tap; m_runWatch times beats from the last
        /// tempo base and also signals that the provider is running.
        /// </summary>
        private Stopwatch m_tapWatch = new Stopwatch();
        private Stopwatch m_runWatch = new Stopwatch();
        private Stopwatch m_lastBeatWatch = new Stopwatch();
        private Stopwatch m_lastTapWatch = new Stopwatch();
        private double m_bpm = 60.0;
        private bool m_isWaitingForFirstTempo = true;

        public void setManager(MidiManager manager, OS2LManager OS2LManager)
        {
            m_midiManager = manager;
            m_midiManager.OnClockBeat += M_midiManager_OnClockBeat;
            m_midiManager.OnClockStartSequence += M_midiManager_OnClockStartSequence;

            m_OS2LManager = OS2LManager;
            m_OS2LManager.OnBeat += M_OS2LManager_OnBeat;
            m_OS2LManager.OnBPMChanged += M_OS2LManager_OnBPMChanged;
            m_OS2LManager.OnBeatStartSequence += M_OS2LManager_OnBeatStartSequence;
        }

        /// <summary>
        /// Ignored unless it comes from the selected clock; zeroing both counters makes the next
        /// clock beat (offset 1 &gt; 0) report index 0.
        /// </summary>
        private void M_midiManager_OnClockStartSequence(object sender, int a)
        {
            if (MidiClockId != a)
            {
                return;
            }
            m_nbGeneratedBeatsOffset = 0;
            m_nbGeneratedBeats = 0;
            if (IsRunning && m_bpm != m_midiManager.getBPM(MidiClockId))
            {
                m_bpm = m_midiManager.getBPM(MidiClockId);
                m_isWaitingForFirstTempo = m_bpm == 0;
                BPMChanged?.Invoke(this, BPM);
            }
        }

        /// <summary>
        /// Each beat from the selected clock adds one; evaluteIsBeat turns the increase into a
        /// reported beat.
        /// </summary>
        private void M_midiManager_OnClockBeat(object sender, int a)
        {
            if (MidiClockId != a)
            {
                return;
            }
            m_nbGeneratedBeatsOffset++;

            if (IsRunning && m_bpm != m_midiManager.getBPM(MidiClockId))
            {
                m_bpm = m_midiManager.getBPM(MidiClockId);
                m_isWaitingForFirstTempo = m_bpm == 0;
                BPMChanged?.Invoke(this, BPM);
            }
        }

        /// <summary>
        /// Same reset as the MIDI start, gated on OS2L mode instead of a clock id.
        /// </summary>
        private void M_OS2LManager_OnBeatStartSequence(object sender, EventArgs a)
        {
            if (!IsUsingOS2L) return;
            m_nbGeneratedBeatsOffset = 0;
            m_nbGeneratedBeats = 0;
            if (IsRunning && m_bpm != m_OS2LManager.BPM)
            {
                m_bpm = m_OS2LManager.BPM;
                m_isWaitingForFirstTempo = m_bpm == 0;
                BPMChanged?.Invoke(this, BPM);
            }
        }

        private void M_OS2LManager_OnBPMChanged(object sender, double a)
        {
            // BPM updates are picked up on the next beat; nothing to do here.
        }

        private void M_OS2LManager_OnBeat(object sender, EventArgs a)
        {
            if (!IsUsingOS2L) return;
            m_nbGeneratedBeatsOffset++;

            if (IsRunning && m_bpm != m_OS2LManager.BPM)
            {
                m_bpm = m_OS2LManager.BPM;
                m_isWaitingForFirstTempo = m_bpm == 0;
                BPMChanged?.Invoke(this, BPM);
            }
        }

        public bool IsUsingOS2L
        {
            get { return m_isUsingO2SL; }
            // Turning OS2L on clears the MIDI clock, whose setter stops the provider. Turning it
            // off stops directly. Either way listeners get the new BPM.
            set
            {
                if (m_isUsingO2SL == value) return;

                if (value)
                {
                    if (MidiClockId != -1)    // midi clock selection has the priority
                    {
                        MidiClockId = -1;
                    }
                }
                m_isUsingO2SL = value;

                if (m_isUsingO2SL)
                {
                    // A manager BPM of 0 is treated as no tempo yet.
                    m_bpm = m_OS2LManager.BPM;
                    m_isWaitingForFirstTempo = m_bpm == 0;
                }
                else
                {
                    stop();
                }
                BPMChanged?.Invoke(this, BPM);
            }
        }

        public int MidiClockId
        {
            get { return m_midiClockId; }
            // Assigned only after the branch runs, so IsUsingOS2L=false and stop() still see the
            // previous id.
            set
            {
                if (m_midiClockId == value) return;

                if (value != -1)      // if MIDI Clock is selected, we get BPM from Midi Clock
                {
                    IsUsingOS2L = false;
                    m_bpm = m_midiManager.getBPM(value);
                    m_isWaitingForFirstTempo = m_bpm == 0;
                }
                else                  // in the case of BPM system, we stop the provider and wait new setTemp() call
                {
                    stop();
                }
                m_midiClockId = value;
                BPMChanged?.Invoke(this, BPM);
            }
        }

        /// <summary>
        /// Ignored with a MIDI clock but not in OS2L mode. The value is clamped to 0.001..300. The
        /// queued count of 1 makes the next poll report beat index 0 at once and counts from there.
        /// </summary>
        public void setTempo(double bpm)
        {
            if (MidiClockId != -1)
            {
                return;
            }
            m_bpm = Constants.restrainValue(bpm, 0.001, 300.0);
            m_resetNbGeneratedBeats = 1;
            m_runWatch.Restart();
            m_isWaitingForFirstTempo = false;
            BPMChanged?.Invoke(this, BPM);
        }

        public bool IsWaitingForFirstTempo
        {
            get
            {
                return m_isWaitingForFirstTempo;
            }
        }

        // Copy another provider's BPM and current beat phase (reset-aware) so
        // both providers advance in lockstep.
        public void syncWith(TapTempoProvider other)
        {
            // Reads the other provider's private fields: a pending count it has not yet applied
            // wins over its reported count, so both resume on the same beat number from now.
            if (MidiClockId != -1 || IsUsingOS2L)
            {
                return;
            }
            m_bpm = other.BPM;
            if (other.m_resetNbGeneratedBeats.HasValue)
            {
                m_resetNbGeneratedBeats = other.m_resetNbGeneratedBeats;
            }
            else
            {
                m_resetNbGeneratedBeats = other.m_nbGeneratedBeats;
            }
            m_runWatch.Restart();
            m_isWaitingForFirstTempo = false;
            BPMChanged?.Invoke(this, BPM);
        }

        public void tap()
        {
            // With an external source the first tap only starts running with beat 1 queued; later
            // taps fall through and do nothing.
            if (MidiClockId != -1)
            {
                if (!m_runWatch.IsRunning)
                {
                    m_runWatch.Restart();
                    m_bpm = m_midiManager.getBPM(MidiClockId);
                    m_resetNbGeneratedBeats = 1;

                    BPMChanged?.Invoke(this, BPM);
                    return;
                }
            }
            else if (IsUsingOS2L)
            {
                if (!m_runWatch.IsRunning)
                {
                    m_runWatch.Restart();
                    m_bpm = m_OS2LManager.BPM;
                    m_resetNbGeneratedBeats = 1;

                    BPMChanged?.Invoke(this, BPM);
                    return;
                }
            }
            else
            {
                // compute arithmetic way the tempo by averaging a set of taps INSTEAD OF a complex method around Kallman filter or something more complex like it :)

                long lastTapTime = m_tapWatch.ElapsedMilliseconds;
                // A first tap, or one after the 2000 ms timeout, starts a new average. It also
                // queues beat 1 and restarts the run clock, so a beat fires on the tap at the
                // current tempo.
                if (!m_tapWatch.IsRunning || m_lastTapWatch.ElapsedMilliseconds > m_tapTimeoutMs)
                {
                    m_resetNbGeneratedBeats = 1;
                    m_runWatch.Restart();
                    m_tapWatch.Restart();
                    m_nbTaps = 0;
                    lastTapTime = 0;
                }
                m_lastTapWatch.Restart();
                m_nbTaps++;

                // Tempo is taps-1 intervals over the span since the first tap, clamped to 20..240:
                // taps at 0, 600, 1200 and 1800 ms give 3*60000/1800 = 100 BPM.
                if (lastTapTime > m_tapMinIntervalMs && m_nbTaps >= 2)
                {
                    double newBPM = Constants.restrainValue((m_nbTaps - 1) * 60000.0 / lastTapTime, 20.0, 240.0);

                    // A slow deliberate re-tap that diverges sharply from the running
                    // tempo means the user changed song / time signature, so start the
                    // average over rather than fighting it with stale taps.
                    bool restartAverage = (!m_isWaitingForFirstTempo && lastTapTime > 3000
                                           && Math.Abs(newBPM - m_bpm) > 3.0);

                    m_bpm = newBPM;

                    m_runWatch.Restart();
                    // Beat numbering follows the tap count: after four taps the next poll reports
                    // index 3.
                    m_resetNbGeneratedBeats = m_nbTaps;
                    if (restartAverage)
                    {
                        m_tapWatch.Restart();
                        // This tap becomes the first of the new average, with the timing reset to
                        // it.
                        m_nbTaps = 1;
                    }
                    if (m_isWaitingForFirstTempo)
                    {
                        m_isWaitingForFirstTempo = false;
                    }
                    BPMChanged?.Invoke(this, BPM);
                }
            }
        }

        public void stop()
        {
            // Clearing the tap watch first means IsRunning then reflects only the run watch, so
            // the event fires only when the run watch was going.
            m_tapWatch.Reset();
            m_isWaitingForFirstTempo = true;

            if (IsRunning)
            {
                m_runWatch.Reset();
                BPMChanged?.Invoke(this, BPM);
            }
        }

        public double BPM
        {
            get
            {
                return m_bpm;
            }
        }

        public bool IsRunning
        {
            get
            {
                return m_runWatch.IsRunning || m_tapWatch.IsRunning;
            }
        }

        /// <summary>
        /// Returns true when a new beat is due and sets beatNumber to its zero-based index. Several
        /// external beats arriving between polls collapse into one report.
        /// </summary>
        public bool evaluteIsBeat(out int beatNumber)
        {
            beatNumber = 0;

            if (MidiClockId != -1 || IsUsingOS2L)      // if there is a MIDI clock or OS2L mode enabled, the device tells us what to do
            {
                if (m_runWatch.IsRunning)
                {
                    bool isBeat = m_nbGeneratedBeatsOffset > m_nbGeneratedBeats;
                    m_nbGeneratedBeats = m_nbGeneratedBeatsOffset;
                    beatNumber = m_nbGeneratedBeats - 1;
                    return isBeat;
                }
                else
                {
                    return false;
                }
            }
            else                                // there is no outsite clock, it's ourself which have to call the next beat !
            {
                if (m_resetNbGeneratedBeats.HasValue)
                {
                    m_nbGeneratedBeats = m_resetNbGeneratedBeats.Value;
                    m_nbGeneratedBeatsOffset = m_nbGeneratedBeats;
                    m_resetNbGeneratedBeats = null;
                    beatNumber = m_nbGeneratedBeats - 1;

                    // in tapMode, if a beat is recent then we don't generate a new beat, it's a tap
                    if (m_lastBeatWatch.IsRunning && m_lastBeatWatch.ElapsedMilliseconds < 100)
                    {
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }

                if (!m_runWatch.IsRunning)
                    return false;

                // Whole beats elapsed plus the base: at 120 BPM, base 4 and 1250 ms gives 2 + 4 =
                // 6 > 4, so index 5 is reported. The first new beat comes 500 ms after the base.
                int newNbBeats = (int)(m_runWatch.ElapsedMilliseconds / (60000.0) * (m_bpm)) + m_nbGeneratedBeatsOffset;
                if (newNbBeats > m_nbGeneratedBeats)
                {
                    m_nbGeneratedBeats = newNbBeats;
                    beatNumber = m_nbGeneratedBeats - 1;
                    m_lastBeatWatch.Restart();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Assumes setManager ran; it unhooks every handler that setManager attached.
        /// </summary>
        public void Dispose()
        {
            m_midiManager.OnClockBeat -= M_midiManager_OnClockBeat;
            m_midiManager.OnClockStartSequence -= M_midiManager_OnClockStartSequence;

            m_OS2LManager.OnBeat -= M_OS2LManager_OnBeat;
            m_OS2LManager.OnBPMChanged -= M_OS2LManager_OnBPMChanged;
            m_OS2LManager.OnBeatStartSequence -= M_OS2LManager_OnBeatStartSequence;
        }
    }
}
