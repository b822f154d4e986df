/*
 * Runs one background thread that waits on the native event handles of up to 62 DirectShow players
 * plus two control events. When a player's handle is signalled, the thread drains that player's
 * IMediaEvent queue and forwards each event to the player. addPlayer and removePlayer rebuild the
 * wait-handle array under lock(this). The wait thread holds that same lock while blocked, so they
 * first set the reset event to wake it and make it let go. The first addPlayer starts the thread,
 * and stop ends it through the end event.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Win32.SafeHandles;
using System.Threading;

using DirectShowLib;

namespace TalmeZa.Model.Media
{
    public class MediaEventHandler
    {
        private class EventConsumer
        {
            public IMediaEvent mediaEvent;
            public DXEventHandler player;
            public IntPtr hEvent;
            public ManualResetEvent eventObj;
        }

        #region Public members

        /// <summary>
        /// WaitHandle.WaitAny accepts at most 64 handles, so 62 players plus the NB_SYSTEM_EVENTS
        /// control events fill it exactly.
        /// </summary>
        public const int MAX_PLAYERS = 62;
        private const int END_EVENT_INDEX = 1; // Must be >=0 and < WaitHandles.Length - MAX_PLAYERS
        private const int RESET_EVENT_INDEX = 0; // Must be >=0 and < WaitHandles.Length - MAX_PLAYERS

        #endregion

        #region Private members
        
        private ManualResetEvent m_resetEvent = new ManualResetEvent(false);
        private ManualResetEvent m_endEvent = new ManualResetEvent(false);
        private List<EventConsumer> m_consumers = new List<EventConsumer>();
        /// <summary>
        /// Index 0 holds the reset event and index 1 the end event. Each index k from 2 up holds
        /// m_consumers[k - 2]. The whole array is rebuilt on every add or remove.
        /// </summary>
        private WaitHandle[] m_waitHandles;
        private Thread m_thread;
        /// <summary>
        /// Serialises add and remove, so two callers cannot interleave the Set and Reset of
        /// m_resetEvent and leave it reset while one of them still waits for lock(this).
        /// </summary>
        private object m_resetEventLock = new object();

        private const int NB_SYSTEM_EVENTS = 2;

        #endregion

        #region Constructor
        public MediaEventHandler()
        {
            updateWaitHandles();
        }
        #endregion

        #region Public methods
        public void addPlayer(DXEventHandler player, IMediaEvent mediaEvent, IntPtr hEvent)
        {
            // The reset event stays set for the whole critical section. If the thread loops back
            // into WaitAny before this call takes lock(this), it wakes again at once and yields.
            lock (m_resetEventLock)
            {
                Debug.WriteLine("Adding player: Sending reset event");
                m_resetEvent.Set();
                lock (this)
                {
                    EventConsumer c = new EventConsumer();
                    c.player = player;
                    c.mediaEvent = mediaEvent;
                    c.hEvent = hEvent;
                    c.eventObj = new ManualResetEvent(false);
                    // Wraps the player's native event handle without taking ownership (ownsHandle
                    // false), so disposing this wrapper does not close it.
                    c.eventObj.SafeWaitHandle = new SafeWaitHandle(hEvent, false);
                    m_consumers.Add(c);
                    updateWaitHandles();
                    if (m_thread == null)
                    {
                        startThread();
                    }
                }
                m_resetEvent.Reset();
            }
        }

        public void removePlayer(DXEventHandler player)
        {
            lock (m_resetEventLock)
            {
                Debug.WriteLine("Removing player: Sending reset event");
                m_resetEvent.Set();
                lock (this)
                {
                    EventConsumer c = m_consumers.FirstOrDefault(x => x.player == player);
                    if (c != null)
                    {
                        m_consumers.Remove(c);
                    }
                    updateWaitHandles();
                }
                m_resetEvent.Reset();
            }
        }

        public void stop()
        {
            stopThread();
        }
        #endregion

        #region Private methods
        private void startThread()
        {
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
                // Waits at most five seconds. The thread is a background thread, so if it has not
                // ended it does not keep the process alive.
                m_thread.Join(5000);
                m_thread = null;
            }
        }

        private void updateWaitHandles()
        {
            m_waitHandles = new WaitHandle[m_consumers.Count + MediaEventHandler.NB_SYSTEM_EVENTS];
            m_waitHandles[RESET_EVENT_INDEX] = m_resetEvent;
            m_waitHandles[END_EVENT_INDEX] = m_endEvent;
            int i = MediaEventHandler.NB_SYSTEM_EVENTS;
            foreach (EventConsumer c in m_consumers)
            {
                m_waitHandles[i] = c.eventObj;
                i++;
            }
        }

        private void EventWait()
        {
            while (true)
            {
                int ret;
                lock (this)
                {
                    // lock(this) is held while blocked here, which is why writers must signal the
                    // reset event before they can get the lock.
                    ret = WaitHandle.WaitAny(m_waitHandles);
                    if (ret == END_EVENT_INDEX)
                    {
                        Debug.WriteLine("MediaEventHandler: Ending");
                        break;
                    }
                    else if (ret != RESET_EVENT_INDEX)
                    {
                        // WaitAny returns the lowest signalled index, so handles after it are
                        // polled with WaitOne(0) and drained in the same pass. For example, if
                        // players at indexes 3 and 5 are both signalled, ret is 3 and index 5 is
                        // handled at i = 5.
                        for (int i = ret; i < m_consumers.Count + MediaEventHandler.NB_SYSTEM_EVENTS; i++)
                        {
                            EventConsumer c = m_consumers[i - MediaEventHandler.NB_SYSTEM_EVENTS];
                            IMediaEvent mediaEvent = c.mediaEvent;
                            if (i == ret || c.eventObj.WaitOne(0))
                            {
                                // The handle is reset before draining, so an event queued during
                                // handleEvent signals it again for the next wait.
                                c.eventObj.Reset();
                                handleEvent(mediaEvent, c);
                            }
                        }
                    }
                }
                if (ret == RESET_EVENT_INDEX)
                {
                    Debug.WriteLine("MediaEventHandler: Resetting");
                    // Sleeping outside the lock gives the waiting add or remove call time to take
                    // lock(this) and rebuild the array.
                    Thread.Sleep(50);
                    continue; // re-check after players added or removed
                }

            }
        }

        private void handleEvent(IMediaEvent mediaEvent, EventConsumer consumer)
        {
            int hr;
            IntPtr P1, P2;
            EventCode ev;
            DXEventHandler player = consumer.player;
            // A timeout of 0 makes GetEvent return a failure HRESULT instead of blocking once the
            // queue is empty, which ends the loop below.
            hr = mediaEvent.GetEvent(out ev, out P1, out P2, 0);
            while (hr >= 0)
            {
                // The listed codes go to the player's error handler; every other event goes to
                // handleDXEvent.
                if (ev == EventCode.ErrorStPlaying ||
                    ev == EventCode.StErrStPlaying ||
                    ev == EventCode.StErrStopped ||
                    ev == EventCode.PleaseReOpen ||
                    ev == EventCode.ErrorAbort ||
                    ev == EventCode.ErrorAbortEx ||
                    (int)ev == 811)
                {
                    player.handleDXErrorEvent(ev);
                }
                else
                {
                    player.handleDXEvent(ev);
                }
                // Each fetched event's parameters are freed before the next GetEvent call.
                hr = mediaEvent.FreeEventParams(ev, P1, P2);
                hr = mediaEvent.GetEvent(out ev, out P1, out P2, 0);
            }

        }
        #endregion
    }
}
