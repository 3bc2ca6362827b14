/*
 * Root of the imported project, serialized as the Mivatix element with a version attribute and
 * wrapper elements for donor and recipient blocks.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace MIVATIX.Provider.Project.Import.Model
{
    [XmlRoot(ElementName = "Mivatix")]
    public class MIVATIXProject
    {
        /// <summary>
        /// Chaining to the versioned constructor keeps both block lists non-null, while Version
        /// stays null unless it is set.
        /// </summary>
        public MIVATIXProject():this(null)
        {
        }
        public MIVATIXProject(string Version)
        {
            this.Version = Version;
            this.DonorBlocks = new List<DonorBlock>();
            this.RecipientBlocks = new List<RecipientBlock>();
        }

        [XmlAttribute(AttributeName = "version")]
        public String Version { get; set; }

        public List<DonorBlock> DonorBlocks { get; set; }

        public List<RecipientBlock> RecipientBlocks { get; set; }

    }
}
