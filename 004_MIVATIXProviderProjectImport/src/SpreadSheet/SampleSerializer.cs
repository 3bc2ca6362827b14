/*
 * Converts between Core samples and lookup-sheet rows. Serialize writes one row of four schema
 * columns through an IDocumentWriter. DeSerialize reads one row through SampleReader and checks
 * the sample id. It adds a new Core to the caller's dictionary keyed by that id and fills its
 * fixed fields. Finally it hands over the known header keys and the sample's dynamic list, so the
 * reader can collect the remaining columns. Each call handles one element and brackets it with
 * begin and end calls.
 */
using System.Collections.Generic;
using MIVATIX.Provider.Project.Import.SpreadSheet.Model;

namespace MIVATIX.Provider.Project.Import.SpreadSheet
{
    public class SampleSerializer
    {
        /// <summary>
        /// Writes Id, BlockName, DonorId and SectorName, in that order; BlockId and the other
        /// fields are not written.
        /// </summary>
        public void Serialize(IDocumentWriter<Core> documentWriter, Core sample)
        {
            documentWriter.BeginElement();
            documentWriter.WriteAttribute(sample.Id.ToString(), SampleSchema.SampleId);
            documentWriter.WriteAttribute(sample.BlockName, SampleSchema.BlockName);
            documentWriter.WriteAttribute(sample.DonorId.ToString(), SampleSchema.DonorId);            
            documentWriter.WriteAttribute(sample.SectorName, SampleSchema.SectorName);           
            documentWriter.EndElement();
        }

        /// <summary>
        /// The samples dictionary is shared across calls; it is what detects duplicate ids across
        /// rows.
        /// </summary>
        internal void DeSerialize(SampleReader sampleReader, Dictionary<int,Core> samples)
        {
            sampleReader.BeginReadElement();
            string sampleId = sampleReader.ReadAttribute(SampleSchema.SampleId);
            int parsedId;
            // TryParse rejects empty, non-numeric or out-of-range text such as "12a" or
            // "3000000000"; surrounding spaces and a sign are allowed, so " 12 " gives 12.
            if (!int.TryParse(sampleId, out parsedId))
                throw new SpreadSheetValidationException(string.Format("Cannot read Unique MIVATIX sample ID: {0} as valid number!", sampleId));
            // A repeated id anywhere in the table fails here, before a second Core is created.
            if (samples.ContainsKey(parsedId))
                throw new SpreadSheetValidationException(string.Format("There is already a sample with Unique MIVATIX sample ID {0} in the lookup table", sampleId));
            Core sample = new Core();
            // The core is added before its fields are read, so if a later read throws, the partly
            // filled core stays in the dictionary.
            samples.Add(parsedId, sample);

            sample.Id = parsedId;           
            sample.DonorId = sampleReader.ReadAttribute(SampleSchema.DonorId);
            sample.BlockId = sampleReader.ReadAttribute(SampleSchema.BlockId);
            sample.BlockName = sampleReader.ReadAttribute(SampleSchema.BlockName);
            sample.SectorName = sampleReader.ReadAttribute(SampleSchema.SectorName);           
            sample.DonorBlockImage = sampleReader.ReadAttribute(SampleSchema.DonorImageLink);
            sample.OverlaySlide = sampleReader.ReadAttribute(SampleSchema.OverlaySlide);
            sample.SpotSlide = sampleReader.ReadAttribute(SampleSchema.SpotSlide);
            sample.DonorCoreHeight = sampleReader.ReadAttribute(SampleSchema.DonorCoreHeight);            
            sample.AnnotationName = sampleReader.ReadAttribute(SampleSchema.AnnotationName);
            sample.AnnotationColor = sampleReader.ReadAttribute(SampleSchema.AnnotationColor);
            sample.AnnotationComment = sampleReader.ReadAttribute(SampleSchema.AnnotationComment);
            // Maps all twelve SampleSchema attributes by trimmed, lower-cased key: "Unique MIVATIX
            // sample ID" becomes "unique mivatix sample id". A new schema attribute must be read
            // above and added here too.
            Dictionary<string, CoreAttribute> schemaAttributes = new Dictionary<string, CoreAttribute>()
            {
                { SampleSchema.SampleId.Key.Trim().ToLower(),SampleSchema.SampleId },
                { SampleSchema.BlockId.Key.Trim().ToLower(), SampleSchema.BlockId },
                { SampleSchema.BlockName.Key.Trim().ToLower(), SampleSchema.BlockName },
                { SampleSchema.DonorId.Key.Trim().ToLower(), SampleSchema.DonorId },
                { SampleSchema.DonorImageLink.Key.Trim().ToLower(), SampleSchema.DonorImageLink },
                { SampleSchema.OverlaySlide.Key.Trim().ToLower(), SampleSchema.OverlaySlide },
                { SampleSchema.SpotSlide.Key.Trim().ToLower(), SampleSchema.SpotSlide },
                { SampleSchema.DonorCoreHeight.Key.Trim().ToLower(), SampleSchema.DonorCoreHeight },
                { SampleSchema.AnnotationName.Key.Trim().ToLower(), SampleSchema.AnnotationName },
                { SampleSchema.AnnotationColor.Key.Trim().ToLower(), SampleSchema.AnnotationColor },
                { SampleSchema.AnnotationComment.Key.Trim().ToLower(), SampleSchema.AnnotationComment },
                { SampleSchema.SectorName.Key.Trim().ToLower(), SampleSchema.SectorName }
            };
            // Runs after all fixed fields are read, passing the sample's own list to receive the
            // extra columns.
            sampleReader.CollectDynamicAttributes(sample.DynamicAttributes, schemaAttributes);
            sampleReader.EndReadElement();
        }
    }
}
