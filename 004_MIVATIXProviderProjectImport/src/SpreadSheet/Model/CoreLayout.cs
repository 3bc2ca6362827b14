/*
 * Places recipient-block cores from a layout sheet. Each entry's Value must be the Id of a core in
 * the block, and no two entries may carry the same value. The matching core takes a zero-based
 * Column and Row from the entry. If it has a sector name, it joins that sector and the entry
 * widens the sector's bounds. The entry is then added to the base layout.
 */
using System.Linq;

namespace MIVATIX.Provider.Project.Import.SpreadSheet.Model
{
    public class CoreLayout : BlockLayout
    {
      
        /// <summary>
        /// The type argument is ignored; the base always receives LayoutType.Core.
        /// </summary>
        public CoreLayout(Block block, LayoutType type) :base(block, LayoutType.Core)
        {
            
        }

        public override void AddEntry(LayoutEntry entry)
        {
            // Duplicate values are rejected first, so one core is never placed twice.
            if (Entries.Any((LayoutEntry e) => e.Value.Equals(entry.Value)))
            {
                throw new SpreadSheetValidationException(
                string.Format("There is already core layout value read from the recipient block: {0} layout sheet with value {1}!", Block.Id, entry.Value));
            }
            // The Id is compared as its decimal string, so an entry "7" matches Id 7, but "007" or
            // " 7" does not.
            if (!Block.Cores.Any((Core sample) => sample.Id.ToString().Equals(entry.Value)))
            {
                throw new SpreadSheetValidationException(
                string.Format("Recipient block: \"{1}\" layout has invalid Unique MIVATIX Sample Id value: \"{0}\" ! There is no sample on the lookup sheet which has Unique MIVATIX Sample Id: \"{0}\" and recipient block id: \"{1}\""
                , entry.Value, Block.Id));
            }
            Core core = Block.Cores.Single((Core sample) => sample.Id.ToString().Equals(entry.Value));
            // Entries are one-based and core positions zero-based: entry column 3, row 1 gives
            // Column 2, Row 0.
            core.Column = entry.Column-1;
            core.Row = entry.Row -1;
            // A core with no sector name appears only in the base entry list.
            if(!string.IsNullOrEmpty(core.SectorName))
            {
                if(!sectors.ContainsKey(core.SectorName))
                {
                    Sector s = new Sector();
                    s.Id = core.SectorName;
                    sectors.Add(s.Id, s);
                }
                sectors[core.SectorName].Cores.Add(core);
                sectors[core.SectorName].AddEntry(entry);
            }
            base.AddEntry(entry);
        }

        public override string GetSheetName()
        {
            return Block.Id;
        }

        public override string GetSheetNameMaster()
        {
            // Core layouts have no master sheet name; any call throws.
            throw new System.NotSupportedException();
        }
    }
}
