/*
 * Contract for a disposable render backend: a kind, Start, Evaluate over stages into a StageMerger
 * with phase stats, and Write from a merger to an OutputManager.
 */
using System;
using System.Collections.Generic;

namespace ELM.Model.Rendering
{
    internal interface IRenderBackend : IDisposable
    {
        RenderBackendKind Kind { get; }
        void Start();
        void Evaluate(IReadOnlyList<Stage> stages, StageMerger merger, ELM.Model.Diagnostics.EnginePhaseStats stats, float globalGain = 1f);

        void Write(StageMerger merger, ELM.Model.Output.OutputManager output, float globalGain);
    }
}
