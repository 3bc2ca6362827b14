/*
 * Static helpers over GemBox worksheets. Sheet names match after trimming and lower-casing.
 * FindOrCreateSheet adds a missing sheet, then looks it up again to return it. FindCellValue scans
 * a row for a header text while advancing a column counter the caller supplies. The two Collect
 * methods walk from a start cell along a row or down a column. They record an AttributeHeader for
 * each cell until the first empty one.
 */
using GemBox.Spreadsheet;
using System.Collections.Generic;

namespace MIVATIX.Provider.Project.Import.SpreadSheet
{
    public class SpreadSheetUtils
    {
        public static bool FindSheet(string sheetName, out ExcelWorksheet sheet, ExcelFile file)
        {
            // "  Lookup " and "lookup" both normalize to "lookup", so either finds the sheet.
            string normalizedSearchSheetName = sheetName.Trim().ToLower();
            foreach (ExcelWorksheet item in file.Worksheets)
            {
                if (item.Name.Trim().ToLower().Equals(normalizedSearchSheetName))
                {
                    sheet = item;
                    return true;
                }
            }
            sheet = null;
            return false;
        }

        public static void FindOrCreateSheet(string sheetName, out ExcelWorksheet sheet, ExcelFile file)
        {
            if (!FindSheet(sheetName, out sheet, file))
            {
                file.Worksheets.Add(sheetName);
                // The new sheet is taken from a second FindSheet rather than from Add, so sheet is
                // set on both paths.
                FindSheet(sheetName, out sheet, file);
            }
        }

        /// <summary>
        /// columnIndex goes up once for each cell that does not match, null cells included. Start
        /// it at 0 to get the matching cell's index: in cells "A", "B", "C", searching " b "
        /// returns true with columnIndex 1. On false it has grown by the number of cells scanned.
        /// </summary>
        public static bool FindCellValue(ExcelRow row, string value, ref int columnIndex)
        {
            foreach (var item in row.Cells)
            {                
                if (item.Value != null && value.Trim().ToLower().Equals(item.Value.ToString().Trim().ToLower()))
                {
                    return true;
                }
                columnIndex = columnIndex + 1;
            }
            return false;
        }

        public static void GetValue(out object value, int rowIndex, int columnIndex, ExcelWorksheet sheet)
        {
            value = sheet.Rows[rowIndex].Cells[columnIndex].Value;
        }

        /// <summary>
        /// Null or empty text means no value; a cell holding only spaces still counts.
        /// </summary>
        public static bool HasValue(object value)
        {
            if (value == null)
                return false;
            if (string.IsNullOrEmpty(value.ToString()))
                return false;
            return true;
        }

        public static void CollectHorizontalHeaders(int startIndex, int onRowIndex, Dictionary<string, AttributeHeader> headers, ExcelWorksheet sheet)
        {
            int i = startIndex;
            object value = null;
            GetValue(out value, onRowIndex, i, sheet);
            // The first empty cell ends the scan, so headers after a gap are never collected.
            while (HasValue(value))
            {
                AttributeHeader header = new AttributeHeader(i, value.ToString());
                // Dictionary.Add throws if two headers produce the same Id.
                headers.Add(header.Id, header);
                i++;
                GetValue(out value, onRowIndex, i, sheet);
            }
        }

        public static void CollectVerticalHeaders(int startIndex, int onColumnIndex, Dictionary<string, AttributeHeader> headers, ExcelWorksheet sheet)
        {
            int i = startIndex;
            object value = null;
            GetValue(out value, i, onColumnIndex, sheet);
            // The same test as HasValue, written inline.
            while (value != null && !string.IsNullOrEmpty(value.ToString()))
            {
                AttributeHeader header = new AttributeHeader(i, value.ToString());
                headers.Add(header.Id, header);
                i++;
                GetValue(out value, i, onColumnIndex, sheet);
            }
        }

    }
}
