/*
 * Holds one CSV importer finding: its rule, severity, title and suggestion text, affected row
 * count and row labels.
 */
using System.Collections.Generic;

namespace ELM.Model.Voxel
{
    //A CSV importer parse diagnostic.
    public sealed class VoxelCsvDiagnostic
    {
        public EVoxelCsvRule Rule;
        public EVoxelCsvSeverity Severity;
        public string Title = "";
        public string Fix = "";
        public int AffectedRows;
        public readonly List<string> Rows = new List<string>();

        /// <summary>
        /// True only for Error severity; every other severity reads as false.
        /// </summary>
        public bool IsError => Severity == EVoxelCsvSeverity.Error;
    }
}
