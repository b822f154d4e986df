using System.Collections.Generic;

namespace ELM.Model.Devices;

/// <summary>
/// Bounded selection for monitor surfaces: cap at a maximum count, with pinned
/// devices seated first, then lowest-UID-wins to fill the remainder
/// (deterministic, no rotation).
/// </summary>
public static class MonitoredDeviceSelector
{
    public static List<Device> Select(IReadOnlyList<Device> devices, int max, ISet<string> pinnedUids)
    {
        if (devices == null)
        {
            return [];
        }

        var n = devices.Count;

        // Unbounded, or all fit: every device, in roster order.
        if (max < 0 || n <= max)
        {
            // When the input is already a List the caller's instance is returned, not a copy.
            return devices as List<Device> ?? [.. devices];
        }

        // Reached only when there are devices to drop, so zero capacity means nothing is shown.
        if (max == 0)
        {
            return [];
        }

        var hasPins = pinnedUids is { Count: > 0 };
        List<Device> pinned = hasPins ? [] : null;
        var rest = new List<Device>(hasPins ? n : n);
        for (var i = 0; i < n; i++)
        {
            var device = devices[i];
            if (device == null)
            {
                continue;
            }

            // Pins match on the UID's string form, so pinnedUids must hold strings in that same
            // format.
            if (hasPins && pinnedUids.Contains(device.Uid.ToString()))
            {
                pinned.Add(device);
            }
            else
            {
                rest.Add(device);
            }
        }

        // More pinned than capacity → lowest-UID among the pins.
        if (hasPins && pinned.Count >= max)
        {
            // With pins at or over capacity, unpinned devices are ignored entirely.
            return LowestByUid(pinned, max);
        }

        var selected = new List<Device>(max);
        if (hasPins)
        {
            // Pins keep roster order and come first; only the remainder is UID-sorted.
            selected.AddRange(pinned);
        }

        var fill = max - selected.Count;
        if (fill > 0)
        {
            selected.AddRange(LowestByUid(rest, fill));
        }

        return selected;
    }

    /// <summary>
    /// The <paramref name="count"/> lowest-UID entries, ascending, via a bounded
    /// <c>PriorityQueue</c> keyed on the inverted UID. O(n log k).
    /// </summary>
    private static List<Device> LowestByUid(List<Device> items, int count)
    {
        if (count >= items.Count)
        {
            // Returns the input unsorted and uncopied when everything fits.
            return items; // caller has no need to sort.
        }

        // Max-heap of size count: evict the highest while draining the input.
        var heap = new PriorityQueue<Device, ulong>(count + 1);
        for (var i = 0; i < items.Count; i++)
        {
            var d = items[i];
            // Inverting makes the smallest priority the largest UID, so EnqueueDequeue evicts the
            // highest UID and keeps the count lowest; e.g. UIDs 5,9,2 with count 2 keep 2 and 5.
            var priority = ulong.MaxValue - d.Uid.Value; // invert: Dequeue yields the highest UID.
            if (heap.Count < count)
            {
                heap.Enqueue(d, priority);
            }
            else
            {
                heap.EnqueueDequeue(d, priority);
            }
        }

        // Drain gives descending; reverse into ascending.
        var result = new List<Device>(heap.Count);
        while (heap.Count > 0)
        {
            result.Add(heap.Dequeue());
        }

        // Dequeue yields the highest remaining UID first, so the list is reversed to ascend.
        result.Reverse();
        return result;
    }
}
