/*
 * Arithmetic for a virtualized tile grid made of equal-height rows. It works out how many tiles
 * fit across, how many rows they make and the total height. It also gives the valid scroll offset,
 * which rows and items are in view, and the offset that brings an item into view. Methods taking
 * sizes treat NaN, infinite, zero or negative values as unusable and return a fixed fallback
 * instead of dividing by them.
 */
using System;
namespace ELM.View.Controls;
public static class TileLayoutMath
{
	/// <summary>
	/// A contiguous run of item indexes. Any count of zero or less is empty, and an empty range
	/// reports LastIndex -1.
	/// </summary>
	public readonly struct ItemRange : IEquatable<ItemRange>
	{
		public int FirstIndex { get; }

		public int Count { get; }

		public int LastIndex
		{
			get
			{
				if (Count <= 0)
				{
					return -1;
				}
				return FirstIndex + Count - 1;
			}
		}

		public bool IsEmpty => Count <= 0;

		public static ItemRange Empty => new ItemRange(0, 0);

		public ItemRange(int firstIndex, int count)
		{
			FirstIndex = firstIndex;
			Count = count;
		}

		public bool Equals(ItemRange other)
		{
			if (FirstIndex == other.FirstIndex)
			{
				return Count == other.Count;
			}
			return false;
		}

		public override bool Equals(object obj)
		{
			if (obj is ItemRange)
			{
				ItemRange other = (ItemRange)obj;
				return Equals(other);
			}
			return false;
		}

		public override int GetHashCode()
		{
			return FirstIndex * 397 ^ Count;
		}

		public override string ToString()
		{
			if (!IsEmpty)
			{
				return $"[{FirstIndex}..{LastIndex}]";
			}
			return "[]";
		}
	}

	public static int itemsPerRow(double availableWidth, double itemWidth)
	{
		if (!isUsable(itemWidth) || itemWidth <= 0.0)
		{
			return 1;
		}
		if (!isUsable(availableWidth) || availableWidth <= 0.0)
		{
			return 1;
		}
		// Example: 500 wide with 120-wide tiles gives floor(4.17) = 4 per row. Tiles wider than
		// the space still get 1 per row.
		int fitting = (int)Math.Floor(availableWidth / itemWidth);
		return Math.Max(1, fitting);
	}

	public static int rowCount(int itemCount, int itemsPerRow)
	{
		if (itemCount <= 0)
		{
			return 0;
		}
		int perRow = Math.Max(1, itemsPerRow);
		// Ceiling division, counting a partial last row: 10 items at 4 per row gives (10 + 3) / 4
		// = 3 rows.
		return (itemCount + perRow - 1) / perRow;
	}

	public static double extentHeight(int rowCount, double rowHeight)
	{
		if (rowCount <= 0)
		{
			return 0.0;
		}
		if (!isUsable(rowHeight) || rowHeight <= 0.0)
		{
			return 0.0;
		}
		return (double)rowCount * rowHeight;
	}

	public static double clampVerticalOffset(double verticalOffset, int rowCount, double rowHeight, double viewportHeight)
	{
		if (!isUsable(verticalOffset) || verticalOffset <= 0.0)
		{
			return 0.0;
		}
		double extent = extentHeight(rowCount, rowHeight);
		double viewport = ((isUsable(viewportHeight) && viewportHeight > 0.0) ? viewportHeight : 0.0);
		// Example: 5 rows of 100 give a 500 extent; with a 320 viewport the maximum offset is 180,
		// so 250 becomes 180. A viewport taller than the extent allows only 0.
		double maxOffset = Math.Max(0.0, extent - viewport);
		return Math.Min(verticalOffset, maxOffset);
	}

	public static int firstVisibleRow(double verticalOffset, double rowHeight, int rowCount)
	{
		if (rowCount <= 0)
		{
			return -1;
		}
		if (!isUsable(rowHeight) || rowHeight <= 0.0)
		{
			return 0;
		}
		if (!isUsable(verticalOffset) || verticalOffset <= 0.0)
		{
			return 0;
		}
		// Example: offset 250 with rows 100 high gives row 2, capped at the last row.
		int row = (int)Math.Floor(verticalOffset / rowHeight);
		return Math.Min(Math.Max(0, row), rowCount - 1);
	}

	public static int lastVisibleRow(double verticalOffset, double viewportHeight, double rowHeight, int rowCount)
	{
		if (rowCount <= 0)
		{
			return -1;
		}
		int firstRow = firstVisibleRow(verticalOffset, rowHeight, rowCount);
		if (!isUsable(rowHeight) || rowHeight <= 0.0)
		{
			return rowCount - 1;
		}
		if (!isUsable(viewportHeight) || viewportHeight <= 0.0)
		{
			return firstRow;
		}
		double offset = ((isUsable(verticalOffset) && verticalOffset > 0.0) ? verticalOffset : 0.0);
		// Limits the offset to the top of the last row, so a stale large offset still yields a
		// visible row.
		double clampedOffset = Math.Min(offset, Math.Max(0.0, (double)(rowCount - 1) * rowHeight));
		// Example: offset 250, viewport 320, rows 100 high gives ceil(5.7) - 1 = 5, capped to 4
		// when there are 5 rows. With offset 0 and viewport 300 it gives 2, so a row starting
		// exactly at the bottom edge is excluded.
		int lastRow = (int)Math.Ceiling((clampedOffset + viewportHeight) / rowHeight) - 1;
		return Math.Min(Math.Max(firstRow, lastRow), rowCount - 1);
	}

	public static ItemRange visibleItemRange(int itemCount, int itemsPerRow, double verticalOffset, double viewportHeight, double rowHeight)
	{
		int perRow = Math.Max(1, itemsPerRow);
		int rows = rowCount(itemCount, perRow);
		if (rows <= 0)
		{
			return ItemRange.Empty;
		}
		int firstRow = firstVisibleRow(verticalOffset, rowHeight, rows);
		int lastRow = lastVisibleRow(verticalOffset, viewportHeight, rowHeight, rows);
		if (firstRow < 0 || lastRow < firstRow)
		{
			return ItemRange.Empty;
		}
		int firstItem = firstRow * perRow;
		// The last visible row may be partial. Example: 10 items at 4 per row across rows 1 to 2
		// gives min(9, 11) = 9, so the range is [4..9] with count 6.
		int lastItem = Math.Min(itemCount - 1, lastRow * perRow + perRow - 1);
		if (firstItem > lastItem)
		{
			return ItemRange.Empty;
		}
		return new ItemRange(firstItem, lastItem - firstItem + 1);
	}

	public static int rowOfItem(int itemIndex, int itemsPerRow, int itemCount)
	{
		if (itemIndex < 0 || itemIndex >= itemCount)
		{
			return -1;
		}
		// Returns -1 for any index outside 0 to itemCount - 1.
		return itemIndex / Math.Max(1, itemsPerRow);
	}

	public static double offsetToShowItem(int itemIndex, int itemsPerRow, int itemCount, double rowHeight, double viewportHeight)
	{
		int row = rowOfItem(itemIndex, itemsPerRow, itemCount);
		if (row < 0 || !isUsable(rowHeight) || rowHeight <= 0.0)
		{
			return 0.0;
		}
		double rowTop = (double)row * rowHeight;
		int rows = rowCount(itemCount, itemsPerRow);
		double viewport = ((isUsable(viewportHeight) && viewportHeight > 0.0) ? viewportHeight : 0.0);
		// Puts the item's row at the top of the viewport. Rows near the end yield the maximum
		// offset instead, so the view is not scrolled past the content.
		return clampVerticalOffset(rowTop, rows, rowHeight, viewport);
	}

	private static bool isUsable(double value)
	{
		if (!double.IsNaN(value))
		{
			return !double.IsInfinity(value);
		}
		return false;
	}
}
