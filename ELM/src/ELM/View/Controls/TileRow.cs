/*
 * Holds one display row of tiles: a fixed group key and an item list. Its row index and
 * first-in-group flag can be set only within the assembly, and changing either raises
 * PropertyChanged.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
namespace ELM.View.Controls;
public sealed class TileRow : INotifyPropertyChanged
{
	private int m_rowIndex;

	private bool m_isFirstInGroup;

	public object GroupKey { get; }

	public ObservableCollection<object> Items { get; }

	public int RowIndex
	{
		get
		{
			return m_rowIndex;
		}
		internal set
		{
			set(ref m_rowIndex, value, "RowIndex");
		}
	}

	public bool IsFirstInGroup
	{
		get
		{
			return m_isFirstInGroup;
		}
		internal set
		{
			set(ref m_isFirstInGroup, value, "IsFirstInGroup");
		}
	}

	public event PropertyChangedEventHandler PropertyChanged;

	public TileRow(object groupKey)
	{
		GroupKey = groupKey;
		Items = new ObservableCollection<object>();
	}

	/// <summary>
	/// Uses object.Equals, so assigning the current value raises no notification. The event name is
	/// the caller's property name.
	/// </summary>
	private void set<T>(ref T storage, T value, [CallerMemberName] string name = null)
	{
		if (!object.Equals(storage, value))
		{
			storage = value;
			this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}
	}

	public override string ToString()
	{
		// A null group key is shown as "(ungrouped)".
		return $"[row {m_rowIndex}] group={GroupKey ?? "(ungrouped)"}, items={Items.Count}";
	}
}
