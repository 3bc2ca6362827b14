/*
 * A recipient block that builds one core layout and one donor layout around itself, so both check
 * entries against this block's Cores.
 */
namespace MIVATIX.Provider.Project.Import.SpreadSheet.Model
{
    public class MIVATIXBlock :Block
    {
        public BlockLayout CoreLayout
        {
            get;
            set;
        }
        public BlockLayout DonorLayout
        {
            get;
            set;
        }
        
        public MIVATIXBlock()
        {
            CoreLayout = new CoreLayout(this, LayoutType.Core);
            DonorLayout = new DonorLayout(this, LayoutType.Donor);
        }
    }
}
