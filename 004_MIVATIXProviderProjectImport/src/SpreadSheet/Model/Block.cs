/*
 * A block with an identifier, a name and the cores it holds.
 */
using System.Collections.Generic;

namespace MIVATIX.Provider.Project.Import.SpreadSheet.Model
{
    public class Block
    {
        public string Id
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }

        public List<Core> Cores
        {
            get;
            set;
        }

        public Block()
        {
            // Cores starts empty rather than null, so layouts can run Any, Single and First over
            // it right away.
            Cores = new List<Core>();
        }
    }    
}
