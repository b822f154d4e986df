/*
 * Writes CSV files through CsvHelper using the invariant culture. The callback overload owns the
 * writer's lifetime. The header-and-rows overload builds such a callback, which writes an optional
 * header record and then one record per row, turning each cell into text with RenderCell.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using CsvHelper;

namespace ELM.Model.Export {
    public static class CsvExport {
        /// <summary>
        /// Writes a CSV file in UTF-8 with a byte order mark.
        ///
        /// The writer is created and disposed here, so the file is complete when this returns.
        /// </summary>
        public static void Write(string path, Action<CsvWriter> writeBody) {
            if (path == null)
                throw new ArgumentNullException(nameof(path));
            if (writeBody == null)
                throw new ArgumentNullException(nameof(writeBody));
            // Passing false overwrites any existing file rather than appending, and
            // UTF8Encoding(true) emits the byte order mark.
            using (var writer = new StreamWriter(path, false, new UTF8Encoding(true)))
            using (var csv = new CsvWriter(writer, CultureInfo.InvariantCulture)) {
                writeBody(csv);
            }
        }

        public static void Write(string path,
                          IEnumerable<string> headers,
                          IEnumerable<IEnumerable<object>> rows) {
            Write(path, csv => {
                // Null headers write no header record at all, so the first row becomes the file's
                // first line.
                if (headers != null) {
                    foreach (var h in headers)
                        csv.WriteField(h);
                    csv.NextRecord();
                }
                if (rows != null) {
                    foreach (var r in rows) {
                        // A null row still reaches NextRecord and becomes an empty line, keeping
                        // the row count equal to the number of entries.
                        if (r != null)
                            foreach (var c in r)
                                csv.WriteField(RenderCell(c));
                        csv.NextRecord();
                    }
                }
            });
        }

        private static string RenderCell(object cell) {
            // Null cells become empty fields.
            if (cell == null) return "";
            // Numbers and dates are formatted with the invariant culture, so 1.5 is always written
            // as "1.5" whatever the machine's culture.
            if (cell is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return cell.ToString();
        }
    }
}
