/*
 * One cell of a layout sheet: its column and row keys, its text Value, and its Column and Row. The
 * layouts treat Column and Row as one-based and subtract 1 for core and sector positions.
 */
namespace MIVATIX.Provider.Project.Import.SpreadSheet.Model
{
    public class LayoutEntry
    {
        public string ColumnKey
        {
            get;
            set;
        }
        public string RowKey
        {
            get;
            set;
        }
        public string Value
        {
            get;
            set;
        }

        public int Column
        {
            get;
            set;
        }
        public int Row
        {
            get;
            set;
        }
    }
}
