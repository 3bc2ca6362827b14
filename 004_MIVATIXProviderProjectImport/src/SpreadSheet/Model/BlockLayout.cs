/*
 * Base for block layouts. It collects the entries read from a layout sheet, keeps the largest
 * column and row seen as Width and Height, and records the distinct column and row keys in
 * first-seen order. CoreLayout and DonorLayout override AddEntry to check each entry against the
 * block's cores and group it into sectors, and only then call this AddEntry.
 */
using System.Collections.Generic;
using System.Linq;

namespace MIVATIX.Provider.Project.Import.SpreadSheet.Model
{
    public enum LayoutType
    {
        Core,
        Donor
    }

    public abstract class BlockLayout
    {
        public List<LayoutEntry> Entries;

        private List<string> ColumnKeys;
        private List<string> RowKeys;
        /// <summary>
        /// Sectors keyed by sector name; only the subclasses fill it, as they place cores.
        /// </summary>
        public Dictionary<string ,Sector> sectors;
        public abstract string GetSheetName();

        public abstract string GetSheetNameMaster();

        public Block Block
        {
            get;
            set;
        }
        public LayoutType Type
        {
            get;
            private set;
        }
        public int Width
        {
            get;
            set;
        }
        public int Height
        {
            get;
            set;
        }
        public BlockLayout(Block block,LayoutType type)
        {
            Block = block;
            Entries = new List<LayoutEntry>();
            sectors = new Dictionary<string, Sector>();
            Width = 0;
            Height = 0;
            Type = type ;
            ColumnKeys = new List<string>();
            RowKeys = new List<string>();
        }

        /// <summary>
        /// Width and Height start at 0 and only grow, so they hold the largest Column and Row of
        /// any entry, in the entries' own numbering: entries at columns 2 and 5 give Width 5.
        /// </summary>
        public virtual void AddEntry(LayoutEntry entry)
        {
            Entries.Add(entry);
            if (entry.Column > Width)
                Width = entry.Column;
            if (entry.Row > Height)
                Height = entry.Row;
            // Contains is a linear scan, so each key is stored once, in the order it was first
            // seen.
            if (!ColumnKeys.Contains(entry.ColumnKey))
                ColumnKeys.Add(entry.ColumnKey);
            if (!RowKeys.Contains(entry.RowKey))
                RowKeys.Add(entry.RowKey);
        }
    }
}
