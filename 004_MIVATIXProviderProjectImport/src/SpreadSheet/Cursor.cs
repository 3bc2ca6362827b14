/*
 * Tracks a 1-based grid position while a layout is scanned left to right, then top to bottom.
 */
namespace MIVATIX.Provider.Project.Import.SpreadSheet
{
    public class Cursor
    {
        private int column {get; set;}
        private int row {get; set;}

        public int Column {
            get { return column; }
        }

        public int Row {
            get { return row; }
        }

        public void StepColumn()
        {
            column++;
        }

        /// <summary>
        /// Moving to a new row resets the column to 1, so positions restart at the left edge.
        /// </summary>
        public void StepRow()
        {
            row++;
            column = 1;
        }

        public Cursor()
        {
            column = 1;
            row = 1;
        }
    }
}
