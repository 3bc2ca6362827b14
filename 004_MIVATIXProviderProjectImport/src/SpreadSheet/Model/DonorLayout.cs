/*
 * Places donor entries from a layout sheet. Each entry's Value must equal the DonorId of at least
 * one core in the block. The first such core decides which sector, if any, the entry joins. Unlike
 * CoreLayout, no core position is set and repeated values are accepted.
 */
using System.Linq;

namespace MIVATIX.Provider.Project.Import.SpreadSheet.Model
{
    public class DonorLayout : BlockLayout
    {
        
        /// <summary>
        /// The type argument is ignored; the base always receives LayoutType.Donor.
        /// </summary>
        public DonorLayout(Block block, LayoutType type) :base(block, LayoutType.Donor)
        {
            
        }

        public override void AddEntry(LayoutEntry entry)
        {
            // Cores with a null or empty DonorId are skipped, so an empty Value never matches.
            if (!Block.Cores.Any((Core sample) => !string.IsNullOrEmpty(sample.DonorId)&&  sample.DonorId.Equals(entry.Value)))
            {
                throw new SpreadSheetValidationException(
                string.Format("Recipient block: \"{1}\" layout has invalid donorId: \"{0}\" ! There is no sample on the lookup sheet which has donorId: \"{0}\" and recipient block id: \"{1}\""
                , entry.Value, Block.Id));
            }
            // Several cores can share a DonorId; only the first in list order decides the sector.
            Core core = Block.Cores.First((Core sample) => !string.IsNullOrEmpty(sample.DonorId)&& sample.DonorId.Equals(entry.Value));
            if (!string.IsNullOrEmpty(core.SectorName))
            {
                if (!sectors.ContainsKey(core.SectorName))
                {
                    Sector s = new Sector();
                    s.Id = core.SectorName;
                    sectors.Add(s.Id, s);
                }
                sectors[core.SectorName].Cores.Add(core);
                sectors[core.SectorName].Entries.Add(entry);
            }
            base.AddEntry(entry);
        }

        public override string GetSheetName()
        {
            // Block.Id "B1" gives the sheet name "B1_Donor".
            return string.Format("{0}{1}", Block.Id, "_Donor");
        }

        public override string GetSheetNameMaster()
        {
            // Block.Id "B1" gives "B1_B".
            return string.Format("{0}{1}", Block.Id, "_B");
        }
    }
}
