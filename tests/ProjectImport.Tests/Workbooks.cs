/*
 * Turns a sheet dictionary, sheet name to rows of cells, into xls, xlsx or ods bytes for the
 * importer tests: NPOI writes the Excel formats and the ods content is built as XML text. Project
 * gives the valid workbook that tests copy and edit before writing, and WithoutPatternTypeNone
 * rewrites an xlsx already written. Red is matched by reference, so only that object marks a red
 * empty cell.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Text;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using MIVATIX.Provider.Project.Import.Model;

namespace ProjectImport.Tests
{
    /// <summary>
    /// Writes small workbooks: each sheet is rows of cells, a cell being null (empty), a double, a
    /// string, or Red (an empty cell with a red fill).
    /// </summary>
    public static class Workbooks
    {
        /// <summary>
        /// A bare object compared by reference, so no real cell value can ever equal it.
        /// </summary>
        public static readonly object Red = new object();

        /// <summary>
        /// Two recipient blocks: R1 with cores 1 and 2 in sector S1 on a 2 x 2 grid, R2 with core 3
        /// in sector S2; cores 1 and 3 come from donor D1, core 2 from D2.
        /// </summary>
        public static Dictionary<string, object[][]> Project() => new Dictionary<string, object[][]>
        {
            ["Lookup"] = new[]
            {
                new object[] { "Unique MIVATIX sample ID", "MIVATIX Block ID", "MIVATIX Block Name", "Donor Block ID", "Sectors", "Donor Core Height", "Annotation Color", "Diagnosis" },
                new object[] { 1.0, "R1", "Recipient one", "D1", "S1", "2.5 mm", Red, "Carcinoma" },
                new object[] { 2.0, "R1", "Recipient one", "D2", "S1", "1 mm", null, "Normal" },
                new object[] { 3.0, "R2", null, "D1", "S2", "2.5 mm", null, "Carcinoma" },
            },
            ["R1"] = new[] { new object[] { null, 1.0, 2.0 }, new object[] { "A", 1.0, null }, new object[] { "B", null, 2.0 } },
            ["R1_Donor"] = new[] { new object[] { null, 1.0, 2.0 }, new object[] { "A", "D1", null }, new object[] { "B", null, "D2" } },
            ["R2"] = new[] { new object[] { null, 1.0 }, new object[] { "A", 3.0 } },
            ["R2_Donor"] = new[] { new object[] { null, 1.0 }, new object[] { "A", "D1" } },
        };

        /// <summary>
        /// LIBRE_CALCULATOR goes to Ods, EXCEL_XLS to HSSFWorkbook and any other Format value to
        /// XSSFWorkbook, so an unknown value is written as xlsx.
        /// </summary>
        public static byte[] Write(Dictionary<string, object[][]> sheets, Format format)
        {
            if (format == Format.LIBRE_CALCULATOR)
                return Ods(sheets);
            IWorkbook workbook = format == Format.EXCEL_XLS ? new HSSFWorkbook() : (IWorkbook)new XSSFWorkbook();
            // One style, a solid foreground fill in indexed red, is shared by every Red cell of
            // the workbook.
            ICellStyle red = workbook.CreateCellStyle();
            red.FillForegroundColor = IndexedColors.Red.Index;
            red.FillPattern = FillPattern.SolidForeground;
            foreach (var sheet in sheets)
            {
                ISheet target = workbook.CreateSheet(sheet.Key);
                for (int r = 0; r < sheet.Value.Length; r++)
                {
                    IRow row = target.CreateRow(r);
                    for (int c = 0; c < sheet.Value[r].Length; c++)
                    {
                        object value = sheet.Value[r][c];
                        // Null cells are not created, leaving a gap in the row, while Ods writes
                        // an empty cell in their place.
                        if (value == null)
                            continue;
                        ICell cell = row.CreateCell(c);
                        // A Red cell gets the fill but no value.
                        if (value == Red)
                            cell.CellStyle = red;
                        else if (value is double number)
                            cell.SetCellValue(number);
                        else
                            cell.SetCellValue((string)value);
                    }
                }
            }
            // ToArray still returns the bytes if Write has closed the stream.
            var stream = new MemoryStream();
            workbook.Write(stream);
            return stream.ToArray();
        }

        /// <summary>
        /// The xlsx with its empty fill written as common spreadsheet writers do: &lt;patternFill/&gt;,
        /// without patternType.
        /// </summary>
        public static byte[] WithoutPatternTypeNone(byte[] xlsx)
        {
            // The bytes go into a growable MemoryStream because Update mode needs a readable,
            // writable and seekable stream, and the rewritten archive may change size.
            var stream = new MemoryStream();
            stream.Write(xlsx, 0, xlsx.Length);
            // leaveOpen keeps the stream usable; disposing the archive writes the changes into it,
            // which must happen before ToArray.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Update, true))
            {
                ZipArchiveEntry entry = zip.GetEntry("xl/styles.xml");
                string styles;
                using (var reader = new StreamReader(entry.Open()))
                    styles = reader.ReadToEnd().Replace(" patternType=\"none\"", "");
                // Deleting and recreating the entry replaces its whole content; writing the
                // shorter text into the old entry's stream would leave the old tail behind.
                entry.Delete();
                using (var writer = new StreamWriter(zip.CreateEntry("xl/styles.xml").Open()))
                    writer.Write(styles);
            }
            return stream.ToArray();
        }

        /// <summary>
        /// content.xml only, ending, as office programs write it, with a long run of repeated empty
        /// rows and cells.
        /// </summary>
        private static byte[] Ods(Dictionary<string, object[][]> sheets)
        {
            // Style ce1 is the red background used for Red cells.
            var xml = new StringBuilder("<office:document-content xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" xmlns:style=\"urn:oasis:names:tc:opendocument:xmlns:style:1.0\" xmlns:table=\"urn:oasis:names:tc:opendocument:xmlns:table:1.0\" xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\" xmlns:fo=\"urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0\">"
                + "<office:automatic-styles><style:style style:name=\"ce1\" style:family=\"table-cell\"><style:table-cell-properties fo:background-color=\"#ff0000\"/></style:style></office:automatic-styles><office:body><office:spreadsheet>");
            foreach (var sheet in sheets)
            {
                // Sheet names and strings are XML-escaped; numbers use the invariant culture in
                // office:value, while the shown text:p uses the current culture.
                xml.Append("<table:table table:name=\"").Append(SecurityElement.Escape(sheet.Key)).Append("\">");
                foreach (object[] row in sheet.Value)
                {
                    xml.Append("<table:table-row>");
                    foreach (object value in row)
                    {
                        // Null becomes an empty cell so later cells keep their columns, Red
                        // becomes a text-less cell with style ce1, and numbers and strings carry
                        // their value type.
                        if (value == null)
                            xml.Append("<table:table-cell/>");
                        else if (value == Red)
                            xml.Append("<table:table-cell table:style-name=\"ce1\"/>");
                        else if (value is double number)
                            xml.Append("<table:table-cell office:value-type=\"float\" office:value=\"").Append(number.ToString(CultureInfo.InvariantCulture)).Append("\"><text:p>").Append(number).Append("</text:p></table:table-cell>");
                        else
                            xml.Append("<table:table-cell office:value-type=\"string\"><text:p>").Append(SecurityElement.Escape((string)value)).Append("</text:p></table:table-cell>");
                    }
                    // Each row ends with a run of 1000 repeated empty cells.
                    xml.Append("<table:table-cell table:number-columns-repeated=\"1000\"/></table:table-row>");
                }
                // Each table ends with 1048000 repeated rows of 1024 empty cells, over 1.07
                // billion cells if a reader expanded every repeat.
                xml.Append("<table:table-row table:number-rows-repeated=\"1048000\"><table:table-cell table:number-columns-repeated=\"1024\"/></table:table-row></table:table>");
            }
            xml.Append("</office:spreadsheet></office:body></office:document-content>");
            var stream = new MemoryStream();
            // The writer is disposed before the archive, so content.xml is flushed before the zip
            // directory is written, both before ToArray.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(zip.CreateEntry("content.xml").Open()))
                writer.Write(xml.ToString());
            return stream.ToArray();
        }
    }
}
