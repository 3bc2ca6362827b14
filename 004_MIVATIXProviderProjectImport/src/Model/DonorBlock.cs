/*
 * Represents one donor block by id and name, together with its list of medical information
 * entries, for XML serialization.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace MIVATIX.Provider.Project.Import.Model
{
    public class DonorBlock
    {
        /// <summary>
        /// Chains to the two-argument constructor, so MedicalInfos is never null after
        /// construction, even when XmlSerializer creates the object.
        /// </summary>
        public DonorBlock():this(null, null)
        {
        }

        public DonorBlock(string Id, string Name)
        {
            this.Id = Id;
            this.Name = Name;
            this.MedicalInfos = new List<MedicalInfo>();
        }

        [XmlAttribute(AttributeName = "donorBlockID")]
        public String Id { get; set; }

        [XmlAttribute(AttributeName = "donorBlockName")]
        public String Name { get; set; }

        /// <summary>
        /// With IsNullable set, a null list is written as an element marked xsi:nil rather than
        /// left out.
        /// </summary>
        [XmlArray(IsNullable = true)]
        public List<MedicalInfo> MedicalInfos { get; set; }
    }
}
