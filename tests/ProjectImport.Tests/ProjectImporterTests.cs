/*
 * Tests write a sheet dictionary from Workbooks into bytes, import them with ProjectImporter and
 * check the project: donor and recipient blocks, sectors, core positions and attributes, and the
 * XML it serializes to. Faulty workbooks come from editing the dictionary before writing, and each
 * fault case carries the exact exception type it must raise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using MIVATIX.Provider.Project.Import;
using MIVATIX.Provider.Project.Import.Model;
using Xunit;

namespace ProjectImport.Tests
{
    public class ProjectImporterTests
    {
        [Theory]
        [InlineData(Format.EXCEL_XLSX)]
        [InlineData(Format.EXCEL_XLS)]
        [InlineData(Format.LIBRE_CALCULATOR)]
        public void Import_BuildsDonorAndRecipientBlocksFromLookupAndLayouts(Format format)
        {
            // The same sheets are written in each of the three formats, so every format must yield
            // the same project.
            MIVATIXProject project = new ProjectImporter().Import(Workbooks.Write(Workbooks.Project(), format), format);

            Assert.Equal(new[] { "D1", "D2" }, project.DonorBlocks.Select(b => b.Id));
            MedicalInfo info = Assert.Single(project.DonorBlocks[0].MedicalInfos);
            // D1 has a single medical info although two lookup rows name it, both with Carcinoma.
            Assert.Equal(("Diagnosis", "Carcinoma"), (info.Key, info.Value));

            Assert.Equal(new[] { "R1", "R2" }, project.RecipientBlocks.Select(b => b.Id));
            RecipientBlock r1 = project.RecipientBlocks[0], r2 = project.RecipientBlocks[1];
            // R2 has no name in the lookup, so its id is used; columns and rows count the layout
            // grid without its header row and column, giving 2 x 2 for R1 and 1 x 1 for R2.
            Assert.Equal(("Recipient one", 2, 2), (r1.Name, r1.Columns, r1.Rows));
            Assert.Equal(("R2", 1, 1), (r2.Name, r2.Columns, r2.Rows));
            Sector s1 = Assert.Single(r1.Sectors);
            // Sector S1 spans the whole 2 x 2 grid from column 0, row 0.
            Assert.Equal(("S1", 0, 0, 2, 2), (s1.Id, s1.Column, s1.Row, s1.Columns, s1.Rows));

            Core core1 = r1.Cores.Single(c => c.Id == "1"), core2 = r1.Cores.Single(c => c.Id == "2");
            // Core 1 sits at row A, column 1, so column 0, row 0; "2.5 mm" becomes "2.5" and the
            // red fill becomes the ARGB string #FFFF0000.
            Assert.Equal((0, 0, "S1", "D1", "2.5", "#FFFF0000"), (core1.Column, core1.Row, core1.SectorId, core1.DonorBlockId, core1.DonorCoreHeight, core1.Color));
            // Core 2 at row B, column 2 is column 1, row 1; its cell has no fill, so the color is
            // null.
            Assert.Equal((1, 1, "D2", "1", null), (core2.Column, core2.Row, core2.DonorBlockId, core2.DonorCoreHeight, core2.Color));
            Assert.Equal(("3", 0, 0, "S2"), (r2.Cores[0].Id, r2.Cores[0].Column, r2.Cores[0].Row, r2.Cores[0].SectorId));

            var xml = new StringWriter();
            new XmlSerializer(typeof(MIVATIXProject)).Serialize(xml, project);
            // Medical infos are serialized as key and value attributes.
            Assert.Contains("key=\"Diagnosis\" value=\"Carcinoma\"", xml.ToString());
        }

        [Fact]
        public void Import_ReadsXlsxWhoseEmptyFillHasNoPatternType()
        {
            // Core 2's cell has no fill, and it must still read as uncoloured when the fill
            // element lacks patternType.
            byte[] bytes = Workbooks.WithoutPatternTypeNone(Workbooks.Write(Workbooks.Project(), Format.EXCEL_XLSX));

            MIVATIXProject project = new ProjectImporter().Import(bytes, Format.EXCEL_XLSX);

            Assert.Equal("#FFFF0000", project.RecipientBlocks[0].Cores.Single(c => c.Id == "1").Color);
            Assert.Null(project.RecipientBlocks[0].Cores.Single(c => c.Id == "2").Color);
        }

        /// <summary>
        /// Each case changes one thing: Lookup row 2 is core 2's row, so setting its id to 1.0
        /// repeats core 1's id, and R2 cell [1][1] is core 3's slot, now naming sample 9.
        /// </summary>
        public static IEnumerable<object[]> Faults() => new[]
        {
            Fault("no Lookup sheet", typeof(SpreadSheetValidationException), s => s.Remove("Lookup")),
            Fault("sample id not a number", typeof(SpreadSheetValidationException), s => s["Lookup"][2][0] = "two"),
            Fault("sample id repeated", typeof(SpreadSheetValidationException), s => s["Lookup"][2][0] = 1.0),
            Fault("layout names an unknown sample", typeof(SpreadSheetValidationException), s => s["R2"][1][1] = 9.0),
            Fault("layout sheet missing", typeof(Exception), s => s.Remove("R2_Donor")),
        };

        /// <summary>
        /// Packs a case for MemberData; the name goes into the assertion message so a failing case
        /// can be told apart.
        /// </summary>
        private static object[] Fault(string name, Type expected, Action<Dictionary<string, object[][]>> change)
        {
            return new object[] { name, expected, change };
        }

        [Theory]
        [MemberData(nameof(Faults))]
        public void Import_RejectsFaultyWorkbooks(string name, Type expected, Action<Dictionary<string, object[][]>> change)
        {
            var sheets = Workbooks.Project();
            change(sheets);
            byte[] bytes = Workbooks.Write(sheets, Format.EXCEL_XLSX);

            // Record.Exception gives null when nothing is thrown; the comparison with null then
            // fails the test.
            Exception thrown = Record.Exception(() => new ProjectImporter().Import(bytes, Format.EXCEL_XLSX));
            // The types are compared exactly, so a subclass does not pass; the missing layout
            // sheet case expects plain Exception itself.
            Assert.True(thrown?.GetType() == expected, name);
        }

        [Fact]
        public void Import_RejectsUnsupportedFormat()
        {
            // An enum value outside the formats used above must be refused with its own exception,
            // even for empty input.
            Assert.Throws<NotSupportedFileFormatException>(() => new ProjectImporter().Import(new byte[0], (Format)9));
        }
    }
}
