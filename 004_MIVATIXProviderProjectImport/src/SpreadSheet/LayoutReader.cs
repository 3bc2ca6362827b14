/*
 * Reads a block's layout sheet into a BlockLayout. ReadLayout finds the sheet by the layout's name
 * and collects header labels along the first row and down the first column. ReadLayoutEntries then
 * visits every row-header and column-header pair and adds a LayoutEntry for each non-empty cell.
 * Entries carry the header texts and a 1-based grid position from the Cursor, which advances for
 * every visited pair, empty or not. One reader can serve several layouts in turn, because
 * ReadLayout resets the cursor and both header maps first.
 */
using GemBox.Spreadsheet;
using System;
using System.Collections.Generic;
using System.Linq;
using MIVATIX.Provider.Project.Import.SpreadSheet.Model;

namespace MIVATIX.Provider.Project.Import.SpreadSheet
{
    public class LayoutReader
    {
        private ExcelFile file;
        private ExcelWorksheet layoutSheet;

        private const int horizontalHeaderRowIndex = 0;
        private const int verticalHeaderColumnIndex = 0;
        private Cursor cursor;
        public Dictionary<string, AttributeHeader> horizontalHeaders;
        public Dictionary<string, AttributeHeader> verticalHeaders;

        public LayoutReader(ExcelFile file)
        {
            this.file = file;
            this.horizontalHeaders = new Dictionary<string, AttributeHeader>();
            this.verticalHeaders = new Dictionary<string, AttributeHeader>();
        }

        public void ReadLayout(BlockLayout layout)
        {
            cursor = new Cursor();
            horizontalHeaders.Clear();
            verticalHeaders.Clear();

            // When its own sheet is missing, a donor layout falls back to the master sheet name,
            // while any other layout type fails right away.
            SpreadSheetUtils.FindSheet(layout.GetSheetName(), out layoutSheet, file);

            if (layoutSheet == null && layout.Type == LayoutType.Donor)
            {
                SpreadSheetUtils.FindSheet(layout.GetSheetNameMaster(), out layoutSheet, file);
            }

            if (layoutSheet == null)
            {
                throw new Exception(String.Format("Cannot find block layout sheet for block: {0}", layout.Block.Id.ToString()));
            }

            // The horizontal headers are read along row 0 and the vertical headers down column 0.
            SpreadSheetUtils.CollectHorizontalHeaders(1, horizontalHeaderRowIndex, horizontalHeaders , layoutSheet);
            SpreadSheetUtils.CollectVerticalHeaders(1, verticalHeaderColumnIndex, verticalHeaders, layoutSheet);
            ReadLayoutEntries(layout);
        }

        public void ReadLayoutEntries(BlockLayout layout)
        {
            foreach (AttributeHeader vAttribute in verticalHeaders.Values)
            {
                foreach (AttributeHeader hAttribute in horizontalHeaders.Values)
                {
                    object value;
                    // The vertical header's index is passed as the row and the horizontal header's
                    // index as the column of the cell.
                    SpreadSheetUtils.GetValue(out value, vAttribute.Index, hAttribute.Index, layoutSheet);
                    if (SpreadSheetUtils.HasValue(value))
                    {
                        string trimmed = value.ToString().Trim();
                        LayoutEntry layoutEntry = new LayoutEntry();
                        layoutEntry.ColumnKey = hAttribute.Id;
                        layoutEntry.RowKey = vAttribute.Id;
                        // Column and Row are positions counted by the cursor, not sheet indices:
                        // the second visited column header always gives Column 2, whichever sheet
                        // column it sits in.
                        layoutEntry.Column = cursor.Column;
                        layoutEntry.Row = cursor.Row;
                        layoutEntry.Value = trimmed;
                        layout.AddEntry(layoutEntry);
                    }
                    // Steps even for empty cells so that positions stay aligned with the header
                    // grid.
                    cursor.StepColumn();
                }
                cursor.StepRow();
            }
        }
    }
}
