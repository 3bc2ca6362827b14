/*
 * Defines the lookup-sheet schema and the per-sample record. A CoreAttribute pairs a header key
 * with the kind of attribute it is. SampleSchema holds the fixed attributes as shared static
 * instances, which SampleSerializer and SampleWriter pass to readers and writers to pick a column
 * by header. Core holds one sample: the values read from its row, the zero-based position that
 * CoreLayout sets, and extra columns as dynamic attributes.
 */
using System; 
using System.Collections.Generic;

namespace MIVATIX.Provider.Project.Import.SpreadSheet.Model
{
    public enum AttributeType
    {
        Required,
        RequiredHeader,
        Optional,
        Dynamic
    }
    /// <summary>
    /// Key is the header text that identifies the column; Type is only stored here.
    /// </summary>
    public class CoreAttribute
    {
        public string  Key
        {
            get;
            set;
        }
        public AttributeType Type
        {
            get;
            set;
        }
        public CoreAttribute(string key,AttributeType type)
        {
            this.Key = key;
            this.Type = type;
        }
    }

    /// <summary>
    /// The fields are static but not readonly, so reassigning one changes the key that every later
    /// read and write uses.
    /// </summary>
    public static class SampleSchema
    {
        /// <summary>
        /// These keys are header texts; SampleSerializer also lists them trimmed and lower-cased
        /// for the dynamic-attribute step.
        /// </summary>
        public static CoreAttribute SampleId = new CoreAttribute("Unique MIVATIX sample ID", AttributeType.Required);
        public static CoreAttribute BlockId = new CoreAttribute("MIVATIX Block ID", AttributeType.Required);
        public static CoreAttribute BlockName = new CoreAttribute("MIVATIX Block Name", AttributeType.Optional);
        public static CoreAttribute DonorId = new CoreAttribute("Donor Block ID", AttributeType.RequiredHeader);         
        public static CoreAttribute SectorName = new CoreAttribute("Sectors", AttributeType.Optional);
        public static CoreAttribute DonorImageLink = new CoreAttribute("Donor Block Images", AttributeType.Optional);
        public static CoreAttribute OverlaySlide = new CoreAttribute("Overlay Slide", AttributeType.Optional);
        public static CoreAttribute SpotSlide = new CoreAttribute("Spot Slide", AttributeType.Optional);
        public static CoreAttribute DonorCoreHeight = new CoreAttribute("Donor Core Height", AttributeType.Optional);
        public static CoreAttribute AnnotationName = new CoreAttribute("Annotation Name", AttributeType.Optional);
        public static CoreAttribute AnnotationColor = new CoreAttribute("Annotation Color", AttributeType.Optional);
        public static CoreAttribute AnnotationComment = new CoreAttribute("Annotation Comment", AttributeType.Optional);
    }

    public  class Core
    {
        /// <summary>
        /// Parsed from the sample id column as an int; CoreLayout matches layout values against its
        /// decimal string.
        /// </summary>
        public int Id
        {
            get;
            set;
        }
        public string BlockId
        {
            get;
            set;
        }
        public string BlockName
        {
            get;
            set;
        }
        /// <summary>
        /// May be null or empty; DonorLayout skips such cores when matching donor values.
        /// </summary>
        public string DonorId
        {
            get;
            set;
        }
        public string DonorBlockImage
        {
            get;
            set;
        }
        public string OverlaySlide
        {
            get;
            set;
        }
        public string SpotSlide
        {
            get;
            set;
        }
        public string DonorCoreHeight
        {
            get;
            set;
        }
        public string DonorName
        {
            get;
            set;
        }
        public string SectorName
        {
            get;
            set;
        }
        public string AnnotationName
        {
            get;
            set;
        }
        public string AnnotationColor
        {
            get;
            set;
        }
        public string AnnotationComment
        {
            get;
            set;
        }

        /// <summary>
        /// Zero-based, set by CoreLayout from one-based layout entries; stays 0 for a core no entry
        /// places.
        /// </summary>
        public int Column
        {
            get;
            set;
        }
        public int Row
        {
            get;
            set;
        }
                
        /// <summary>
        /// Filled during deserialization by SampleReader.CollectDynamicAttributes.
        /// </summary>
        public List<DynamicAttribute> DynamicAttributes
        {
            get;
            set;
        }
        

        public Core()
        {
            // Created here so the reader can add attributes without a null check.
            DynamicAttributes = new List<DynamicAttribute>();
        }

        
    }
}
