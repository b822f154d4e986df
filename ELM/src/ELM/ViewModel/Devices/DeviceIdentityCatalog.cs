/*
 * Holds fixed tables of manufacturer ids with display labels and of model names, and derives a
 * label-only list from the manufacturer table whenever it is read.
 */
using System.Collections.Generic;

namespace ELM.ViewModel.Devices
{
    public static class DeviceIdentityCatalog
    {
        /// <summary>
        /// Each id is paired with its label in one tuple, so the derived label list follows this
        /// order.
        /// </summary>
        public static readonly (ushort Id, string Label)[] Manufacturers =
        {
            (0x4150, "Freeman"),
            (0x4258, "GLP"),
            (0x4321, "mrmt"),
            (0x44AA, "musion")
        };

        public static readonly string[] Models = { "Unknown", "ELM-38B","ELM-38D", "ELM-58B", "ELM-58D" };

        public static IReadOnlyList<string> ManufacturerLabels
        {
            get
            {
                // Each read builds a fresh list, sized to the table, so changing the returned list
                // never alters Manufacturers.
                var labels = new List<string>(Manufacturers.Length);
                foreach (var manufacturer in Manufacturers)
                    labels.Add(manufacturer.Label);
                return labels;
            }
        }
    }
}
