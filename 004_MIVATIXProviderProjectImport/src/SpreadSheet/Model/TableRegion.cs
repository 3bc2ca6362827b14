/*
 * A rectangle of table cells given by Left, Top, Right and Bottom, with the layout entries inside
 * it. All bounds start at 0; Sector replaces them with inverted bounds.
 */
using System.Collections.Generic; 
namespace MIVATIX.Provider.Project.Import.SpreadSheet.Model
{
    public class TableRegion
    {
        /// <summary>
        /// Created in the constructor, so subclasses can add to it directly.
        /// </summary>
        public List<LayoutEntry> Entries;
        public int Left
        {
            get;
            set;
        }
        public int Top
        {
            get;
            set;
        }
        public int Right
        {
            get;
            set;
        }
        public int Bottom
        {
            get;
            set;
        }
        public TableRegion()
        {
            Left = 0;
            Top = 0;
            Right = 0;
            Bottom = 0;
            Entries = new List<LayoutEntry>();
        }
    }
}
