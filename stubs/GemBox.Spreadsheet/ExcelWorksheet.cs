// Stand-in for GemBox.Spreadsheet's workbook model (worksheets, rows, cells, cell fill), holding
// only the members that 004_MIVATIXProviderProjectImport calls. Rows and cells are made on first
// use, so those past the data read as empty (Value null).
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

namespace GemBox.Spreadsheet
{
    public enum FillPatternStyle
    {
        None,
        Solid
    }

    public class FillPattern
    {
        public FillPatternStyle PatternStyle { get; set; }
        public Color PatternForegroundColor { get; set; }
    }

    public class CellStyle
    {
        public FillPattern FillPattern { get; } = new FillPattern();
    }

    public class ExcelCell
    {
        public object Value { get; set; }
        public CellStyle Style { get; } = new CellStyle();
    }

    /// <summary>
    /// Enumerates the cells from column 0 up to the last one made, so an enumeration index is the
    /// column index.
    /// </summary>
    public class ExcelCellCollection : IEnumerable<ExcelCell>
    {
        private readonly List<ExcelCell> cells = new List<ExcelCell>();

        public ExcelCell this[int index]
        {
            get
            {
                while (cells.Count <= index)
                    cells.Add(new ExcelCell());
                return cells[index];
            }
        }

        public IEnumerator<ExcelCell> GetEnumerator() => cells.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ExcelRow
    {
        public ExcelCellCollection Cells { get; } = new ExcelCellCollection();
    }

    public class ExcelRowCollection
    {
        private readonly List<ExcelRow> rows = new List<ExcelRow>();

        public ExcelRow this[int index]
        {
            get
            {
                while (rows.Count <= index)
                    rows.Add(new ExcelRow());
                return rows[index];
            }
        }
    }

    public class ExcelWorksheet
    {
        public ExcelWorksheet(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public ExcelRowCollection Rows { get; } = new ExcelRowCollection();
    }

    public class ExcelWorksheetCollection : IEnumerable<ExcelWorksheet>
    {
        private readonly List<ExcelWorksheet> sheets = new List<ExcelWorksheet>();

        public ExcelWorksheet Add(string name)
        {
            var sheet = new ExcelWorksheet(name);
            sheets.Add(sheet);
            return sheet;
        }

        public IEnumerator<ExcelWorksheet> GetEnumerator() => sheets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
