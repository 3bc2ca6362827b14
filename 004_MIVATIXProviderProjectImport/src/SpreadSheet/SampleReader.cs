/*
 * Reads core records row by row from the Lookup sheet, whose first row holds the column headers.
 * The constructor finds the sheet and caches the header positions. ReadAttribute then returns the
 * current row's value for a schema attribute, finding and caching any header not yet known.
 * CollectDynamicAttributes gathers the values under headers outside the static schema. Callers
 * read a row's attributes and call EndReadElement to move on, and AtEnd turns true once the
 * current row has no non-null cell. Reading starts at row index 1, just below the header row.
 */
using GemBox.Spreadsheet;
using System;
using System.Collections.Generic;
using System.Linq;
using MIVATIX.Provider.Project.Import.SpreadSheet.Model;

namespace MIVATIX.Provider.Project.Import.SpreadSheet
{
    public class SampleReader : IDocumentReader<Model.Core>
    {
        private ExcelFile file;
        private const string lookUpSheetName = "Lookup";
        private ExcelWorksheet lookUpSheet;

        private const int headerRowIndex = 0;
        private Dictionary<string, AttributeHeader> headers;
        private Boolean initialized;

        private int readingRowIndex = 1;

        public SampleReader(ExcelFile file)
        {
            this.file = file;
            headers = new Dictionary<string, AttributeHeader>();
            Initialize();
        }

        public void BeginReadElement()
        {
            if(!initialized)
            {
                Initialize();
            }
        }

        /// <summary>
        /// Throws SpreadSheetValidationException when no sheet named Lookup exists; otherwise it
        /// fills headers from the header row.
        /// </summary>
        private void Initialize()
        {
            SpreadSheetUtils.FindSheet(lookUpSheetName, out lookUpSheet, file);
            if(lookUpSheet == null)
            {
                throw new SpreadSheetValidationException("Cannot find lookup sheet in the file!");
            }

            SpreadSheetUtils.CollectHorizontalHeaders(1, headerRowIndex, headers, lookUpSheet);
            initialized = true;
        }

        public string ReadAttribute(CoreAttribute attribute)
        {
            // Only Required attributes need a value in every row, while RequiredHeader attributes
            // need just the column header and may have empty cells.
            bool isMandatoryAttribute = attribute.Type == AttributeType.Required;
            // The cache key is the trimmed, lower-case attribute key, so keys that differ only in
            // case or surrounding spaces share one entry.
            string key = attribute.Key.Trim().ToLower();
            if (!headers.ContainsKey(key))
            {

                int foundIndex = 0;

                // A header missing from the cache is searched for in the header row, and
                // foundIndex receives its column index.
                if (!SpreadSheetUtils.FindCellValue(lookUpSheet.Rows[headerRowIndex], key, ref foundIndex))
                {
                    if (attribute.Type == AttributeType.Required || attribute.Type == AttributeType.RequiredHeader)
                    {
                        throw new SpreadSheetValidationException(String.Format("Cannot find required column header {0}", attribute.Key));
                    }
                    else
                    {
                        return null;
                    }

                }

                AttributeHeader newHeader = new AttributeHeader(foundIndex, key);
                // Caching the found header lets later rows skip the search.
                headers.Add(newHeader.Id, newHeader);
                // Annotation color is read from the cell's fill rather than its value, so a
                // colored empty cell still yields a color.
                if (attribute.Key == SampleSchema.AnnotationColor.Key)
                {
                    ExcelCell cell = lookUpSheet.Rows[readingRowIndex].Cells[headers[key].Index];
                    return GetColorHex(cell);
                }
                object value = lookUpSheet.Rows[readingRowIndex].Cells[headers[key].Index].Value;
                if (value != null)
                {
                    return value.ToString();
                }
                else
                {
                    if (isMandatoryAttribute)
                    {
                        // The reported row is the 0-based sheet index, where index 1 is the first
                        // data row under the header.
                        throw new SpreadSheetValidationException(String.Format("Cannot find required {0} value at row {1}", attribute.Key, readingRowIndex));
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            // The cached path applies the same color and value handling as above, without the
            // header search.
            if(attribute.Key == SampleSchema.AnnotationColor.Key)
            {
                ExcelCell cell = lookUpSheet.Rows[readingRowIndex].Cells[headers[key].Index];
                return GetColorHex(cell);
            }
            object val = lookUpSheet.Rows[readingRowIndex].Cells[headers[key].Index].Value;
            if (val != null)
                {
                    return val.ToString();
                }
                else
                {
                    if (isMandatoryAttribute)
                    {
                        throw new SpreadSheetValidationException(String.Format("Cannot find required {0} value at row {1}", attribute.Key, readingRowIndex));
                    }
                    else
                    {
                        return null;
                    }
                }
        }

        public bool EndReadElement()
        {
            // Advances to the next sheet row; the return value is always false.
            readingRowIndex++;
            return false;
        }

        public bool AtEnd
        {
            get
            {
                // True once every cell of the current row is null, so an empty row ends reading
                // even if data follows it.
                return !HasMoreDataRow();
            }
        }

        /// <summary>
        /// this method gets Hex values of Annotation Color from excel.
        /// </summary>
        /// <param name="cell">cell in which color is stored.</param>
        private string GetColorHex(ExcelCell cell)
        {
            // Only a patterned fill carries a color. Its foreground ARGB value is formatted as 8
            // hex digits with alpha first, for example FFFF0000 for opaque red. A cell with no
            // fill pattern yields null.
            if (cell.Style.FillPattern.PatternStyle != FillPatternStyle.None)
            {
                int color = cell.Style.FillPattern.PatternForegroundColor.ToArgb();
                return color.ToString("X8");
            }
            return null;
        }

        private bool HasMoreDataRow()
        {
            foreach (ExcelCell cell in lookUpSheet.Rows[readingRowIndex].Cells)
            {
                if (cell.Value != null)
                {
                    return true;
                }
            }
            return false;
        }

        public bool ReadTableValue(LayoutEntry entry)
        {
            throw new NotSupportedException();
        }

        internal void CollectDynamicAttributes(List<DynamicAttribute> list, Dictionary<string, CoreAttribute> staticAttributes)
        {
            // Headers whose trimmed, lower-case id is not a static schema key become dynamic
            // attributes when the current row has a value under them, and the original header id
            // is kept as the attribute key.
            foreach (AttributeHeader header in this.headers.Values)
            {
                if (!staticAttributes.ContainsKey(header.Id.Trim().ToLower()))
                {
                    object value = null;
                    SpreadSheetUtils.GetValue(out value, readingRowIndex, header.Index, lookUpSheet);
                    if (SpreadSheetUtils.HasValue(value))
                    {
                        list.Add(new DynamicAttribute(header.Id, value.ToString()));
                    }
                }
            }
        }
    }
}
