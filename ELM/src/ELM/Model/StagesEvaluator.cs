using ELM.Model.Output;
using ELM.Model.Rendering;
using System;
using System.Collections.Generic;
using System.Threading;

namespace ELM.Model
{
    /// <summary>
    /// Background worker that evaluates stages off the caller's thread.
    /// Work is handed over through fields plus the workToDoEvent signal;
    /// the loop waits on either workToDoEvent or the endEvent. Completion
    /// is signalled through doneEvent or, when pooled, a shared
    /// CountdownEvent.
    /// </summary>
    public class StagesEvaluator
    {
        public StagesEvaluator(OutputManager outputManager)
        {
            m_outputManager = outputManager;
        }

        /// <summary>
        /// Pool form: many evaluators share one completion latch, which each
        /// signals once per finished round instead of setting doneEvent.
        /// </summary>
        internal StagesEvaluator(OutputManager outputManager, CountdownEvent done)
            : this(outputManager)
        {
            m_poolDone = done;
        }

        // null: doneEvent path; set: one signal per finished round (pooled).
        private readonly CountdownEvent m_poolDone;

        /// <summary>
        /// Set when the last handed-over round is done (unpooled form).
        /// </summary>
        public WaitHandle DoneWaitHandle => m_doneEvent;

        public void start()
        {
            m_thread = new Thread(doWork) { IsBackground = true };
            m_thread.Priority = ThreadPriority.Highest;
            m_thread.Name = "Stages";
            m_thread.Start();
        }

        public void stop()
        {
            m_end = true;
            m_endEvent.Set();
            // Waits at most 400 ms. The thread is a background thread, so a round still running
            // does not keep the process alive.
            m_thread.Join(400);
        }

        public List<Stage> Stages => m_stages;

        public SubsystemStatus Status => m_status;

        /// <summary>
        /// One round sampling the owned stages, without a batch.
        /// </summary>
        public void evaluate()
        {
            evaluate(null);
        }

        /// <summary>
        /// One round sampling the owned stages, then the batch's work.
        /// With no stages and no batch the round is done at once.
        /// </summary>
        internal void evaluate(StageWorkBatch batch)
        {
            m_batch = batch;
            m_sampleStages = true;

            // Nothing to do, so completion is signalled inline on the caller's thread; on the
            // pooled path this still counts one latch signal. doneEvent is not reset first, so it
            // stays set.
            if (m_stages.Count == 0 && batch == null)
            {
                signalDone();
                return;
            }

            // Reset happens before the worker is woken, so waiters cannot see the previous round's
            // completion.
            if (m_poolDone == null)
                m_doneEvent.Reset();
            // AutoResetEvent does not count, so two handoffs before the worker wakes collapse into
            // one round with the latest fields and a single done signal.
            m_workToDoEvent.Set();
        }

        /// <summary>
        /// One round sampling the stages claimed from the shared queue,
        /// then the batch's work.
        /// </summary>
        internal void evaluate(StageSampleQueue queue, StageWorkBatch batch)
        {
            // These fields are plain fields that the worker reads after the event wakes it; a new
            // handoff before the round finishes overwrites them.
            m_batch = batch;
            m_queue = queue;
            m_sampleStages = true;
            if (m_poolDone == null)
                m_doneEvent.Reset();
            m_workToDoEvent.Set();
        }

        /// <summary>
        /// One round running only the batch's work; no stage is sampled.
        /// </summary>
        internal void work(StageWorkBatch batch)
        {
            m_batch = batch;
            m_sampleStages = false;
            if (m_poolDone == null)
                m_doneEvent.Reset();
            m_workToDoEvent.Set();
        }

        /// <summary>
        /// Marks a round done: doneEvent, or the latch on the pooled path.
        /// </summary>
        private void signalDone()
        {
            if (m_poolDone != null)
                m_poolDone.Signal();
            else
                m_doneEvent.Set();
        }

        private void doWork()
        {
            var events = new WaitHandle[] { m_workToDoEvent, m_endEvent };

            while (!m_end)
            {
                // Index 1 is endEvent. It is manual-reset, so once set the wait returns at once
                // and the loop exits through m_end.
                var signaledIndex = WaitHandle.WaitAny(events);
                if (signaledIndex != 0)
                    continue;

                // the queue is one-shot per handoff; without one the owned
                // stages are sampled
                var queue = m_queue;
                // Cleared here, so a later evaluate() without a queue samples the owned stages
                // instead of reusing this one.
                m_queue = null;

                if (m_sampleStages && queue != null)
                    sampleClaimed(queue);
                else if (m_sampleStages && m_stages.Count > 0)
                {
                    // An error stops the sweep and is recorded.
                    try
                    {
                        // The first throwing stage skips the rest of the owned stages; Error holds
                        // that exception until a clean sweep clears it.
                        foreach (var stage in m_stages)
                        {
                            stage.evaluateStrips(m_outputManager);
                        }

                        Status.clearError();
                    }
                    catch (Exception ex)
                    {
                        Status.Error = new SubsystemStatus.Event(
                            SubsystemStatus.EventClass.Error,
                            "Stage couldn't be evaluated.",
                            ex);
                    }
                }

                var publishingBatch = m_batch;
                // Taken and cleared before Work runs, so a batch runs at most once per handoff. An
                // exception from Work is not caught and ends the worker thread without signalling
                // done.
                m_batch = null;
                if (publishingBatch != null)
                    publishingBatch.Work();

                // Signalled even when evaluation recorded an error, so waiters are never left
                // blocked by a failing stage.
                signalDone();
            }
        }

        /// <summary>
        /// Claims and evaluates stages from the queue until it runs dry; a
        /// failing stage records its error and the rest are still evaluated.
        /// </summary>
        private void sampleClaimed(StageSampleQueue queue)
        {
            var failed = false;
            // Several pooled evaluators may claim from the same queue, and each stage is evaluated
            // by whichever one claims it.
            for (var stage = queue.TryClaim(); stage != null; stage = queue.TryClaim())
            {
                try
                {
                    stage.evaluateStrips(m_outputManager);
                }
                catch (Exception ex)
                {
                    failed = true;
                    Status.Error = new SubsystemStatus.Event(
                        SubsystemStatus.EventClass.Error,
                        "Stage couldn't be evaluated.",
                        ex);
                }
            }

            // Only clears when this evaluator's own claims all succeeded; another evaluator may
            // still set Error for the same round.
            if (!failed)
                Status.clearError();
        }

        private Thread m_thread;
        private StageWorkBatch m_batch;
        private volatile bool m_end;
        private ManualResetEvent m_doneEvent = new ManualResetEvent(false);
        private SubsystemStatus m_status = new SubsystemStatus();
        private List<Stage> m_stages = new List<Stage>();
        private AutoResetEvent m_workToDoEvent = new AutoResetEvent(false);
        private ManualResetEvent m_endEvent = new ManualResetEvent(false);
        private StageSampleQueue m_queue;
        private bool m_sampleStages;
        private readonly Output.OutputManager m_outputManager;
    }
}
