/*
 * Runs MediaZone transform evaluation on a fixed pool of background threads, each with its own
 * zone list and a pair of auto-reset events. evaluateAsync waits for the previous batch, deals the
 * zones round-robin into the lists and wakes only the threads that got zones. Each woken thread
 * calls evaluateTransforms on its zones and signals done. waitUntilTransformsFinished blocks on
 * that batch, and stop sets a shared manual event that ends the thread loops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace TalmeZa.Model.Media
{
    public class MediaZoneTransformsExecutor
    {
        private List<Thread> m_threads =  new List<Thread>();        
        /// <summary>
        /// Index i in this list and in both event arrays belongs to the same thread.
        /// </summary>
        private List<List<MediaZone>> m_threadMediaZones = new List<List<MediaZone>>();
        private AutoResetEvent[] m_doneEvents;
        private AutoResetEvent[] m_waitEvents;
        private ManualResetEvent m_exitEvent;
        /// <summary>
        /// Done events of the batch in flight; empty when none is pending.
        /// </summary>
        private WaitHandle[] m_currentlyExecutingDoneHandles = new WaitHandle[0];

        public MediaZoneTransformsExecutor()
        {
            int numThreads = (int)Constants.restrainValue(Environment.ProcessorCount - 1, 1.0, 5.0); //use all processor except (approximately) one that is used for the render and main threads
            this.m_exitEvent = new ManualResetEvent(false);
            this.m_doneEvents = new AutoResetEvent[numThreads];
            this.m_waitEvents = new AutoResetEvent[numThreads];
            for (int i = 0; i < numThreads; ++i)
            {
                AutoResetEvent doneEvent = new AutoResetEvent(false);
                m_doneEvents[i] = doneEvent;
                AutoResetEvent waitEvent = new AutoResetEvent(false);
                m_waitEvents[i] = waitEvent;
                List<MediaZone> mediaZones = new List<MediaZone>();
                m_threadMediaZones.Add(mediaZones);
                // Each thread captures its own list and events; evaluateAsync refills the lists
                // only after the previous batch has finished.
                Thread newThread = new Thread(() => { processThread(mediaZones, waitEvent, doneEvent, this.m_exitEvent); });
                newThread.IsBackground = true;
                newThread.Priority = ThreadPriority.Highest;
                newThread.Start();
                m_threads.Add(newThread);
            }
        }

        public void waitUntilTransformsFinished()
        {
            if (this.m_currentlyExecutingDoneHandles.Length > 0)
            {
                // Gives up after 5000 ms and keeps the handles, so the next call waits on them
                // again.
                if (WaitHandle.WaitAll(this.m_currentlyExecutingDoneHandles, 5000))
                {
                    this.m_currentlyExecutingDoneHandles = new WaitHandle[0];
                }
            }
        }

        public void evaluateAsync(List<MediaZone> mediaZones)
        {
            if (mediaZones.Count > 0)
            {
                if (this.m_currentlyExecutingDoneHandles.Length > 0)
                {
                    // Waits with no timeout, so a list is not cleared while its thread still
                    // iterates it.
                    WaitHandle.WaitAll(this.m_currentlyExecutingDoneHandles);
                    this.m_currentlyExecutingDoneHandles = new WaitHandle[0];
                }
                foreach (var threadViewBoxes in this.m_threadMediaZones)
                {
                    threadViewBoxes.Clear();
                }
                for (int i = 0; i < mediaZones.Count; ++i)
                {
                    // Example: 7 zones over 3 threads gives lists of 3, 2 and 2.
                    this.m_threadMediaZones[i % this.m_threadMediaZones.Count].Add(mediaZones[i]);
                }
                List<WaitHandle> doneHandles = new List<WaitHandle>();
                for (int i = 0; i < this.m_threadMediaZones.Count; ++i)
                {
                    if (this.m_threadMediaZones[i].Count > 0)
                    {
                        this.m_waitEvents[i].Set();
                        doneHandles.Add(this.m_doneEvents[i]);
                    }
                }
                this.m_currentlyExecutingDoneHandles = doneHandles.ToArray();
            }
        }

        public void stop()
        {
            m_exitEvent.Set();
        }

        private void processThread(List<MediaZone> mediaZones, EventWaitHandle waitEvent, AutoResetEvent doneEvent, EventWaitHandle exitEvent)
        {
            WaitHandle[] waitHandles = new WaitHandle[] { waitEvent, exitEvent };
            // Index 0 means work; when both events are set, WaitAny reports index 0, so pending
            // work runs before exit is seen.
            while (0 == WaitHandle.WaitAny(waitHandles))
            {
                foreach (var mediaZone in mediaZones)
                {
                    mediaZone.evaluateTransforms();
                }
                // Set after the whole list is done, which is what the caller's WaitAll waits for.
                doneEvent.Set();
            }
        }
    }
}
