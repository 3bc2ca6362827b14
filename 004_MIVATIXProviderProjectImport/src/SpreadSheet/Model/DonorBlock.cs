/*
 * A Block subtype that adds no members of its own.
 */
namespace MIVATIX.Provider.Project.Import.SpreadSheet.Model
{
    public class DonorBlock : Block
    {
        public DonorBlock()
        {
        }
    }
}
