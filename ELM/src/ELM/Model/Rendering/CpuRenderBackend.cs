using System;
using System.Collections.Generic;
using System.Diagnostics;
using ELM.Model.Diagnostics;
using ELM.Model.Output;

namespace ELM.Model.Rendering
{
    /// <summary>
    /// Renders on the CPU: the per-stage work runs on persistent evaluator threads and is merged by a stage merger
    /// operating on the output.
    /// </summary>
    internal sealed class CpuRenderBackend : IRenderBackend, IDisposable, IStageWorkRunner
    {
        /// <summary>
        /// The most evaluator threads a backend starts; the requested count is clamped to it.
        /// </summary>
        public const int MaxEvaluators = 256;

        private readonly OutputManager m_output;
        private readonly SubsystemStatus m_parentStatus;
        private readonly int m_evaluatorCount;

        private bool m_started;
        private bool m_sampling;

        private readonly List<StagesEvaluator> m_evaluators = new List<StagesEvaluator>();

        /// <summary>
        /// Counts down as each evaluator finishes its current batch, so the feed thread can wait for a whole sample to complete.
        /// </summary>
        private readonly System.Threading.CountdownEvent m_done = new System.Threading.CountdownEvent(0);

        /// <summary>
        /// The sort keys of the current stages, size and index packed in one long. Kept across samples so a
        /// steady configuration doesn't reallocate.
        /// </summary>
        private long[] m_order = Array.Empty<long>();

        /// <summary>
        /// The stages in run order, largest first, as the shared sample queue claims them.
        /// </summary>
        private Stage[] m_claimOrder = Array.Empty<Stage>();

        /// <summary>
        /// The number of entries of <see cref="m_claimOrder"/> the previous sample filled, so the entries a
        /// smaller sample leaves behind are cleared.
        /// </summary>
        private int m_claimCount;

        private readonly StageSampleQueue m_sampleQueue = new StageSampleQueue();

        /// <summary>
        /// One core is left for the feed thread, which also does work; on one or two cores the
        /// clamp gives one evaluator and the serial path.
        /// </summary>
        public CpuRenderBackend(OutputManager output, SubsystemStatus parentStatus)
            : this(output, parentStatus, Environment.ProcessorCount - 1)
        {
        }

        /// <summary>
        /// Evaluator count taken literally, so the parallel path is testable on any machine.
        /// </summary>
        internal CpuRenderBackend(OutputManager output, SubsystemStatus parentStatus, int evaluatorThreads)
        {
            m_output = output;
            m_parentStatus = parentStatus;
            // Clamped to 1..MaxEvaluators; a count of 1 starts no threads at all, because Start
            // spawns them only above 1.
            m_evaluatorCount = (int)Constants.restrainValue(evaluatorThreads, 1, MaxEvaluators);
        }

        public RenderBackendKind Kind
        {
            get { return RenderBackendKind.Cpu; }
        }

        public int EvaluatorCount
        {
            get { return m_evaluators.Count; }
        }

        internal OutputManager Output
        {
            get { return m_output; }
        }

        public void Start()
        {
            if (m_started)
                return;
            m_started = true;

            // With a single evaluator the feed thread does the whole job itself, saving a hand-off
            // every sample.
            if (m_evaluatorCount > 1)
            {
                for (int i = 0; i < m_evaluatorCount; i++)
                {
                    var evaluator = new StagesEvaluator(m_output, m_done);
                    evaluator.Status.Parent = m_parentStatus;
                    evaluator.start();
                    m_evaluators.Add(evaluator);
                }

                // The countdown is set to 1, waited on for a millisecond, then signalled, so it
                // ends at zero and the first real Reset starts from a set state.
                m_done.Reset(1);
                m_done.Wait(1);
                m_done.Signal();
            }
        }

        /// <summary>
        /// Saturation is not used here; merging happens after every stage of the sample has
        /// finished.
        /// </summary>
        public void Evaluate(IReadOnlyList<Stage> stages, StageMerger merger, EnginePhaseStats? stats, float outputSaturation = 1)
        {
            BeginSample(stages);
            EndSample();
            stats?.Mark(EnginePhase.Sample, Stopwatch.GetTimestamp());
            merger.mergeStages(stages, this);
            stats?.Mark(EnginePhase.Merge, Stopwatch.GetTimestamp());
        }

        internal void BeginSample(IReadOnlyList<Stage> stages, StageWorkBatch? second = null)
        {
            bool distributes = second != null && second.Count > 0;
            // A single stage with no second batch runs faster on the feed thread than through a
            // hand-off.
            if (m_evaluators.Count > 0 && (stages.Count > 1 || distributes))
            {
                // Bigger stages first, because the evaluators claim stages in order as they fall idle; whatever is left at the end is all small.
                int count = stages.Count;
                if (m_order.Length < count) { m_order = new long[count]; }
                if (m_claimOrder.Length < count) { m_claimOrder = new Stage[count]; }

                // Negative LED counts are clamped at zero.
                // One packed key per stage, sorted once, instead of scanning the full set for every claim of the run.
                for (int i = 0; i < count; i++)
                    m_order[i] = ((long)(Int32.MaxValue - Math.Max(0, stages[i].NbLeds)) << 32) | (uint)i;
                Array.Sort(m_order, 0, count);
                for (int rank = 0; rank < count; rank++)
                    m_claimOrder[rank] = stages[(int)(m_order[rank] & 0xffffffffL)];

                // Entries past this sample's count are cleared, so no stale stage stays referenced.
                if (m_claimCount > count) { Array.Clear(m_claimOrder, count, m_claimCount - count); }
                m_claimCount = count;

                // With a second batch every evaluator takes part; otherwise no more evaluators than stages.
                m_sampleQueue.Reset(m_claimOrder, count);
                // The countdown must match the evaluators started exactly, or EndSample waits
                // forever or returns early.
                int workers = distributes ? m_evaluators.Count : Math.Min(m_evaluators.Count, count);
                m_done.Reset(workers);
                for (int i = 0; i < workers; i++)
                    m_evaluators[i].evaluate(m_sampleQueue, distributes ? second : null);
                // Set only on the threaded path, so EndSample waits only when evaluators were
                // actually started.
                m_sampling = true;
            }
            else
            {
                for (int i = 0; i < stages.Count; i++)
                    stages[i].evaluateStrips(m_output);
                if (distributes)
                    second!.Work();
            }
        }

        internal void EndSample()
        {
            if (!m_sampling)
                return;
            m_sampling = false;
            // Blocks until each started evaluator signals once.
            m_done.Wait();
        }

        public void Write(StageMerger merger, OutputManager output, float outputSaturation)
        {
            merger.evaluate(output, outputSaturation, this);
        }

        public int Workers
        {
            // Counts the feed thread too, since Run has it work alongside the evaluators.
            get { return m_evaluators.Count + 1; }
        }

        public void Run(StageWorkBatch batch)
        {
            // One item is left to the feed thread, so a batch of n items uses at most n - 1
            // helpers.
            int helpers = Math.Min(m_evaluators.Count, batch.Count - 1);
            // While a sample is running the evaluators are busy and the countdown is in use, so
            // the batch runs on the calling thread.
            if (helpers <= 0 || m_sampling)
            {
                batch.Work();
                return;
            }

            m_done.Reset(helpers);
            for (int i = 0; i < helpers; i++)
                m_evaluators[i].work(batch);
            // The feed thread claims items too, and waits only after its own share runs dry.
            batch.Work();
            m_done.Wait();
        }

        public void Dispose()
        {
            // Stopping does not reset m_started, so a disposed backend is not started again.
            foreach (StagesEvaluator evaluator in m_evaluators)
            {
                evaluator.stop();
            }
            m_evaluators.Clear();
        }
    }
}
