// Part of the GemBox.Spreadsheet stand-in: a small OpenDocument spreadsheet reader over the
// file's content.xml (tables, rows and cells with their repeat counts, values, and each cell's
// background colour from its automatic style).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace GemBox.Spreadsheet
{
    internal static class OdsReader
    {
        private static readonly XNamespace Office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
        private static readonly XNamespace Style = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";
        private static readonly XNamespace Table = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
        private static readonly XNamespace Text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
        private static readonly XNamespace Fo = "urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0";

        public static void Load(Stream stream, ExcelWorksheetCollection worksheets)
        {
            XDocument content;
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read, true))
            using (Stream entry = zip.GetEntry("content.xml").Open())
            {
                content = XDocument.Load(entry);
            }

            var fills = new Dictionary<string, Color>();
            foreach (XElement style in content.Descendants(Style + "style"))
            {
                string background = (string)style.Element(Style + "table-cell-properties")?.Attribute(Fo + "background-color");
                if (background != null && background.StartsWith("#"))
                    fills[(string)style.Attribute(Style + "name")] = Color.FromArgb(255, Color.FromArgb(Convert.ToInt32(background.Substring(1), 16)));
            }

            foreach (XElement table in content.Descendants(Table + "table"))
            {
                ExcelWorksheet sheet = worksheets.Add((string)table.Attribute(Table + "name"));
                int r = 0;
                foreach (XElement row in table.Descendants(Table + "table-row"))
                {
                    int rows = (int?)row.Attribute(Table + "number-rows-repeated") ?? 1;
                    // Cells with a value or a fill, by column; empty runs only move the column on.
                    var cells = new List<KeyValuePair<int, XElement>>();
                    int c = 0;
                    foreach (XElement cell in row.Elements().Where(e => e.Name == Table + "table-cell" || e.Name == Table + "covered-table-cell"))
                    {
                        int columns = (int?)cell.Attribute(Table + "number-columns-repeated") ?? 1;
                        if (ValueOf(cell) != null || fills.ContainsKey((string)cell.Attribute(Table + "style-name") ?? ""))
                        {
                            for (int i = 0; i < columns; i++)
                                cells.Add(new KeyValuePair<int, XElement>(c + i, cell));
                        }
                        c += columns;
                    }
                    for (int i = 0; i < rows && cells.Count > 0; i++)
                    {
                        foreach (KeyValuePair<int, XElement> cell in cells)
                        {
                            ExcelCell target = sheet.Rows[r + i].Cells[cell.Key];
                            target.Value = ValueOf(cell.Value);
                            if (fills.TryGetValue((string)cell.Value.Attribute(Table + "style-name") ?? "", out Color fill))
                            {
                                target.Style.FillPattern.PatternStyle = FillPatternStyle.Solid;
                                target.Style.FillPattern.PatternForegroundColor = fill;
                            }
                        }
                    }
                    r += rows;
                }
            }
        }

        private static object ValueOf(XElement cell)
        {
            switch ((string)cell.Attribute(Office + "value-type"))
            {
                case null:
                    return null;
                case "float":
                case "percentage":
                case "currency":
                    return double.Parse((string)cell.Attribute(Office + "value"), CultureInfo.InvariantCulture);
                case "boolean":
                    return (bool)cell.Attribute(Office + "boolean-value");
                case "date":
                    return DateTime.Parse((string)cell.Attribute(Office + "date-value"), CultureInfo.InvariantCulture);
                default:
                    return string.Join("\n", cell.Elements(Text + "p").Select(p => p.Value));
            }
        }
    }
}
