namespace ELM.Command;

using System;
using System.Collections.Generic;
using ELM.Model;
using ELM.Model.Media;

/// <summary>
/// Undo/redo for selecting a stage's base media. Execute captures the active layer stack
/// and the stage's chosen slot override before applying the selection, and undo restores
/// them.
/// </summary>
public class SelectBaseMediaCommand : Command
{
    public SelectBaseMediaCommand(ELM.Model.Stage stage, MediaSlot slot, MediaManager manager, object evalLock,
        bool keepLayers, Action<MediaSlot> setBase)
    {
        m_stage = stage;
        m_slot = slot;
        m_manager = manager;
        m_evalLock = evalLock;
        m_keepLayers = keepLayers;
        m_setBase = setBase;
    }

    /// <summary>
    /// Returns false only for a null stage, so every other selection is recorded even if nothing
    /// changed.
    /// </summary>
    public bool execute()
    {
        if (m_stage == null)
        {
            return false;
        }
        withLock(() =>
        {
            // Capture what the selection changes so undo can restore it.
            m_before = m_stage.describeLayerStack();
            m_beforeChosen = m_stage.CurrentMediaSlotOverride;
            // Calls the unlocked variant because the lock is already held here.
            applyUnlocked();
        });
        return true;
    }

    public void redo()
    {
        // withLock then apply locks twice; lock in C# is reentrant, so this does not deadlock.
        withLock(apply);
    }

    public void undo()
    {
        withLock(() =>
        {
            // Nothing was captured, so execute never ran and there is nothing to restore.
            if (m_before == null)
            {
                return;
            }
            // A preload did not change the layer stack, so only the base route and chosen slot go
            // back.
            if (m_wasPreload)
            {
                // The selection only preloaded the base: put the previous base route back.
                reassertBaseRoute();
                m_stage.CurrentMediaSlotOverride = m_beforeChosen;
            }
            else
            {
                // Put the previous layer stack, base route and chosen slot back.
                m_stage.restoreLayerStack(m_before, m_manager);
                // Runs after restoring the stack so the base route matches the captured base
                // layer.
                reassertBaseRoute();
                m_stage.CurrentMediaSlotOverride = m_beforeChosen;
            }
        });
    }

    /// <summary>
    /// Sets the base of the captured stack back through <c>m_setBase</c>, or none when the
    /// captured stack has no base layer.
    /// </summary>
    void reassertBaseRoute()
    {
        if (m_setBase == null || m_before == null)
        {
            return;
        }
        foreach (var layer in m_before)
        {
            if (layer.IsBase)
            {
                // The first base layer wins; an unknown slot id or null manager sets null as the
                // base.
                m_setBase(m_manager?.getSlotOrNull(layer.SlotId));
                return;
            }
        }
        m_setBase(null);
    }

    void apply()
    {
        withLock(applyUnlocked);
    }

    /// <summary>
    /// Applies the selection; shared by execute and redo.
    /// </summary>
    void applyUnlocked()
    {
        // Reset on every apply so undo follows the branch the latest apply took.
        m_wasPreload = false;
        // Preloading happens only when layers may be replaced and deck A is off air.
        if (!m_keepLayers && m_stage.IsDeckAOffAir)
        {
            // Output off air: preload the slot as the base without touching the layer stack.
            m_wasPreload = true;
            m_setBase?.Invoke(m_slot);
            m_stage.CurrentMediaSlotOverride = null;
            return;
        }
        if (!m_keepLayers && m_slot?.Source is CompositeMediaSource composite)
        {
            // A composite slot replaces the layer stack with its own layers.
            m_stage.restoreLayerStack(composite.Layers, m_manager);
            // The slot override is kept only for composite slots; the other branches clear it.
            m_stage.CurrentMediaSlotOverride = m_slot;
            return;
        }
        if (!m_keepLayers)
        {
            m_stage.clearLayers();
        }
        m_setBase?.Invoke(m_slot);
        m_stage.CurrentMediaSlotOverride = null;
    }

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

    public string Name => m_keepLayers ? "Layer background select" : "Select";

    readonly ELM.Model.Stage m_stage;
    readonly MediaSlot m_slot;
    readonly MediaManager m_manager;
    readonly object m_evalLock;
    readonly bool m_keepLayers;
    readonly Action<MediaSlot> m_setBase;
    IReadOnlyList<CompositeMediaSource.LayerInfo> m_before;
    MediaSlot m_beforeChosen;
    bool m_wasPreload;
}
