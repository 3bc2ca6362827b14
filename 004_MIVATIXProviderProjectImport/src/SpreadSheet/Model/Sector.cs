/*
 * A named group of cores within a layout, plus the rectangle their entries cover. Bounds start
 * inverted, with Left and Top at int.MaxValue and Right and Bottom at int.MinValue. That way the
 * first AddEntry sets all four. Width and Height are inclusive spans of zero-based cells.
 */
using System.Collections.Generic;

namespace MIVATIX.Provider.Project.Import.SpreadSheet.Model
{
    public class Sector: TableRegion
    {
        public List<Core> Cores;
        public string Id
        {
            get;
            set;
        }

        /// <summary>
        /// Inclusive span: entries at columns 3 and 5 give Left 2, Right 4, Width 3.
        /// </summary>
        public int Width
        {
            get
            {
                return Right + 1 - Left;
            }
        }
        public int Height
        {
            get
            {
                return Bottom+1 - Top;
            }
        }
        public Sector()
        {
            Cores = new List<Core>();
            this.Left = int.MaxValue;
            this.Right = int.MinValue;
            this.Top = int.MaxValue;
            this.Bottom = int.MinValue;
        }
        /// <summary>
        /// Converts the entry's one-based Column and Row to zero-based before widening the bounds.
        /// </summary>
        public void AddEntry(LayoutEntry entry)
        {
            Entries.Add(entry);
            if ((entry.Column-1) < Left)
                Left = entry.Column-1;
            if ((entry.Column -1) > Right)
                Right = entry.Column -1;
            if ((entry.Row - 1) < Top)
                Top = entry.Row - 1;
            if ((entry.Row - 1) > Bottom)
                Bottom = entry.Row - 1;
        }
    }
}
