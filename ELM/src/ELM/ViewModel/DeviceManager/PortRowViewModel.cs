using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using ELM.Model.Devices.DeviceManager;

namespace ELM.ViewModel.DeviceManager;

/// <summary>
/// One row in the Device Manager port config grid - one port the user
/// can edit.
///
/// Each row holds a dynamic dictionary of per-port-state values keyed by
/// ConfigField.Id. Grid cells bind to that dictionary via a string
/// indexer (<see cref="this[string]"/>). <see cref="WriteTo"/> flushes
/// the dictionary into a per-port-state map.
/// </summary>
public sealed class PortRowViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// One shared args instance is enough: Binding.IndexerName ("Item[]") tells WPF every indexer
    /// binding on this row is stale, so any cell change refreshes all cells.
    /// </summary>
    private static readonly PropertyChangedEventArgs IndexerChanged = new(Binding.IndexerName);

    private readonly IReadOnlyList<ConfigField> m_fields;
    /// <summary>
    /// Ordinal: field ids match case-sensitively, so "Baud" and "baud" are separate entries.
    /// </summary>
    private readonly Dictionary<string, string> m_vals = new(StringComparer.Ordinal);

    public PortRowViewModel(int portNumber, IReadOnlyList<ConfigField> fields)
    {
        PortNumber = portNumber;
        // A null field list gives a row with no fields; the indexer then returns "" for any id.
        m_fields = fields ?? Array.Empty<ConfigField>();
        foreach (var f in m_fields)
            m_vals[f.Id] = f.Default ?? "";
    }

    /// <summary>Port number, as shown to the user.</summary>
    public int PortNumber { get; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Per-port-state value by ConfigField.Id. Always non-null; fields
    /// the dictionary doesn't yet hold return empty string. Cell editors
    /// read and write through this indexer.
    /// </summary>
    public string this[string id]
    {
        get => m_vals.TryGetValue(id, out string? v) ? v : "";
        set
        {
            string? next = value ?? "";
            // Skipping equal values avoids a refresh of every cell; null is compared as empty
            // string, so setting null over "" raises nothing.
            if (m_vals.TryGetValue(id, out string? cur) && cur == next) return;
            m_vals[id] = next;
            PropertyChanged?.Invoke(this, IndexerChanged);
        }
    }

    /// <summary>
    /// Populate the row from a per-port-state dictionary. Fields missing
    /// from the dictionary fall back to their ConfigField.Default.
    /// </summary>
    public void LoadFrom(IReadOnlyDictionary<string, string>? portState)
    {
        // Goes through the indexer, not m_vals, so each changed field raises PropertyChanged; a
        // null portState resets every field to its default.
        foreach (var f in m_fields)
            this[f.Id] = (portState != null && portState.TryGetValue(f.Id, out string? v))
                         ? v : (f.Default ?? "");
    }

    /// <summary>
    /// Flush the row's dictionary back into the per-port-state map.
    /// Only the fields the descriptor declared are written; other entries
    /// in the destination are left untouched rather than clobbered.
    /// </summary>
    public void WriteTo(IDictionary<string, string> portState)
    {
        foreach (var f in m_fields)
            portState[f.Id] = this[f.Id];
    }
}
