namespace ELM.Command;

using System;
using System.Collections.Generic;
using ELM.Model;
using ELM.Model.Media;

/// <summary>
/// Bake grade commit for a set of stages. Undo restores each stage's layer stack from the
/// composite source of its baked slot; redo plays each baked slot without transition and
/// clears the stage's layers.
/// </summary>
public class LayerBakeCommand : Command
{
    /// <summary>
    /// A null list becomes empty, so execute returns false and nothing is recorded.
    /// </summary>
    public LayerBakeCommand(List<(ELM.Model.Stage, MediaSlot)> baked, MediaManager manager, object evalLock)
    {
        m_baked = baked ?? new List<(ELM.Model.Stage, MediaSlot)>();
        m_manager = manager;
        m_evalLock = evalLock;
    }

    public bool execute()
    {
        // The bake itself was applied before this command ran; execute only decides whether to
        // record it.
        return m_baked.Count > 0;
    }
    
    public void undo()
    {
        withLock(() =>
        {
            // Restore each stage's layer stack from the composite source of its baked slot.
            foreach (var pair in m_baked)
            {
                var stage = pair.Item1;
                var base_ = pair.Item2;
                if (base_ == null)
                {
                    continue;
                }
                // Stages whose baked slot has no composite source are left unchanged on undo.
                if (base_.Source is CompositeMediaSource composite)
                {
                    stage.restoreLayerStack(composite.Layers, m_manager);
                }
            }
        });
    }
    
    public void redo()
    {
        withLock(() =>
        {
            // Play each baked slot without transition and clear the stage's layers.
            foreach (var pair in m_baked)
            {
                var stage = pair.Item1;
                var base_ = pair.Item2;
                if (base_ == null)
                {
                    continue;
                }
                stage.playMediaNoTransition(base_);
                stage.clearLayers();
            }
        });
    }

    /// <summary>
    /// Runs the action under the evaluation lock when one was given, otherwise directly.
    /// </summary>
    void withLock(Action a)
    {
        if (m_evalLock != null)
        {
            lock (m_evalLock)
            {
                a();
            }
        }
        else
        {
            a();
        }
    }

    public bool canMerge(Command other)
    {
        return false;
    }
    
    public void merge(Command other)
    {               
    }

    public string Name => "Bake grade";

    readonly List<(ELM.Model.Stage, MediaSlot)> m_baked;
    readonly MediaManager m_manager;
    readonly object m_evalLock;
}
