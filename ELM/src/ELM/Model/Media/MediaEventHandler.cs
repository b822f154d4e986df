/*
 * Runs one background thread that waits on the DirectShow event handles of registered players and
 * passes each drained media event to its player. The worker holds lock(this) while it waits.
 * addPlayer and removePlayer therefore set the reset event first, which makes WaitAny return so
 * the worker releases the lock and sleeps. They then rebuild the handle array and clear the event.
 * The array keeps the reset and end events at indices 0 and 1, followed by the players' events in
 * m_consumers order. The thread starts with the first added player and ends through stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DirectShowLib;

namespace ELM.Model.Media
{
    public class MediaEventHandler
    {
        /// <summary>
        /// 62 players plus the two system events make 64 handles, the most WaitHandle.WaitAny
        /// accepts; addPlayer itself does not check this count.
        /// </summary>
        public const int MAX_PLAYERS = 62;
        /// <summary>
        /// Serializes addPlayer and removePlayer, so one caller's Reset cannot clear the reset
        /// event while another caller is still waiting for lock(this).
        /// </summary>
        private object m_resetEventLock = new object();
        private ManualResetEvent m_resetEvent = new ManualResetEvent(false);
        private ManualResetEvent m_endEvent = new ManualResetEvent(false);
        /// <summary>
        /// Entry i from NB_SYSTEM_EVENTS onward matches m_consumers[i - NB_SYSTEM_EVENTS];
        /// EventWait relies on this mapping.
        /// </summary>
        private WaitHandle[] m_waitHandles;
        private Thread m_thread;
        private const int END_EVENT_INDEX = 1;
        private const int RESET_EVENT_INDEX = 0;
        private const int NB_SYSTEM_EVENTS = 2;

        class EventConsumer
        {
            public IMediaEvent mediaEvent;
            public DXEventHandler player;
            public IntPtr hEvent;
            public ManualResetEvent eventObj;
        }
        private List<EventConsumer> m_consumers = new List<EventConsumer>();

        public MediaEventHandler()
        {
            updateWaitHandles();
        }

        public void addPlayer(DXEventHandler player, IMediaEvent mediaEvent, IntPtr hEvent)
        {
            lock (m_resetEventLock)
            {
                // Notify the thread that a reset operation is wanted
                m_resetEvent.Set();

                lock (this)
                {
                    EventConsumer c = new EventConsumer();
                    c.player = player;
                    c.mediaEvent = mediaEvent;
                    c.hEvent = hEvent;
                    c.eventObj = new ManualResetEvent(false);
                    // Points the wrapper at hEvent with ownsHandle false, so WaitAny can wait on
                    // it while hEvent stays owned by the caller.
                    c.eventObj.SafeWaitHandle = new Microsoft.Win32.SafeHandles.SafeWaitHandle(hEvent, false);
                    m_consumers.Add(c);

                    updateWaitHandles();

                    // A new thread is created on the first add, and again after stop has set
                    // m_thread to null.
                    if (m_thread == null)
                    {
                        startThread();
                    }
                }

                // Signal the thread that the reset operation is finished
                m_resetEvent.Reset();
            }
        }

        public void removePlayer(DXEventHandler player)
        {
            lock (m_resetEventLock)
            {
                // Notify the thread that a reset operation is wanted
                m_resetEvent.Set();

                lock (this)
                {
                    // A player that is not registered leaves the list unchanged, but the handle
                    // array is still rebuilt.
                    EventConsumer c = m_consumers.FirstOrDefault(u => u.player == player);
                    if (c != null)
                    {
                        m_consumers.Remove(c);
                    }
                    updateWaitHandles();
                }

                // Signal the thread that the reset operation is finished
                m_resetEvent.Reset();
            }
        }

        public void stop()
        {
            stopThread();
        }

        private void startThread()
        {
            // Both events are cleared so that an end signal left by an earlier stop does not end
            // the new thread at once.
            m_endEvent.Reset();
            m_resetEvent.Reset();
            m_thread = new Thread(EventWait);
            m_thread.IsBackground = true;
            m_thread.Name = "MediaEventHandler";
            m_thread.Start();
        }

        private void stopThread()
        {
            if (m_thread != null)
            {
                m_endEvent.Set();
                // Waits at most 5 seconds; m_thread is cleared whether or not the thread has
                // ended.
                m_thread.Join(5000);
                m_thread = null;
            }
        }

        private void updateWaitHandles()
        {
            m_waitHandles = new WaitHandle[m_consumers.Count + NB_SYSTEM_EVENTS];
            m_waitHandles[RESET_EVENT_INDEX] = m_resetEvent;
            m_waitHandles[END_EVENT_INDEX] = m_endEvent;
            int i = NB_SYSTEM_EVENTS;
            foreach (EventConsumer consumer in m_consumers)
            {
                m_waitHandles[i] = consumer.eventObj;
                i++;
            }
        }

        private void EventWait()
        {
            while (true)
            {
                int n;
                lock (this)
                {
                    // WaitAny reports the lowest signaled index, so a pending reset at index 0
                    // wins over player events, and every index below n was unsignaled.
                    n = WaitHandle.WaitAny(m_waitHandles);
                    if (n == END_EVENT_INDEX) // End event
                    {
                        break;
                    }
                    else if (n != RESET_EVENT_INDEX) // Something happened on a player
                    {
                        // Consumers after n are polled with a zero timeout, so several players
                        // signaled together are all served in one pass.
                        for (int i = n; i < m_consumers.Count + NB_SYSTEM_EVENTS; i++)
                        {
                            EventConsumer consumer = m_consumers[i - NB_SYSTEM_EVENTS];
                            IMediaEvent evt = consumer.mediaEvent;
                            if (i == n || consumer.eventObj.WaitOne(0))
                            {
                                // The event is manual-reset, so it must be cleared here or WaitAny
                                // would return it again immediately.
                                consumer.eventObj.Reset();
                                handleEvent(evt, consumer);
                            }
                        }
                    }
                }
                // Sleeping outside the lock lets the waiting addPlayer or removePlayer take
                // lock(this); if the reset event is still set at the next WaitAny, the loop sleeps
                // again.
                if (n == RESET_EVENT_INDEX) // Reset event
                {
                    Thread.Sleep(50); // Wait until addPlayer() or removePlayer() is finished
                }
            }
        }

        private void handleEvent(IMediaEvent mediaEvent, EventConsumer consumer)
        {
            var player = consumer.player;
            // A zero timeout makes GetEvent return a failure code instead of blocking when no
            // event is pending, which ends the loop; each event is freed before the next is read.
            var hr = mediaEvent.GetEvent(out EventCode ev, out IntPtr p1, out IntPtr p2, 0);
            while (hr >= 0)
            {
                if (ev == EventCode.ErrorStPlaying || ev == EventCode.StErrStPlaying || ev == EventCode.StErrStopped ||
                    ev == EventCode.PleaseReOpen || ev == EventCode.ErrorAbort || ev == EventCode.ErrorAbortEx ||
                    (int)ev == 0x32b /* EC_MEDIABREAK (not defined in DirectSHowLib library) */)
                {
                    player.handleDXErrorEvent(ev);
                }
                else
                {
                    player.handleDXEvent(ev);
                }

                hr = mediaEvent.FreeEventParams(ev, p1, p2);
                hr = mediaEvent.GetEvent(out ev, out p1, out p2, 0);
            }
        }
    }
}
