/*
 * Tests SlideConverter on copied files and FormatChecker on small files built here. TempPath puts
 * each file in its own GUID-named folder, SlideFile fills a file with repeatable bytes, and Tiff
 * builds a minimal TIFF whose image count and trailing text steer the format checks. The converter
 * tests wire the callback actions, call Start, and then check the copied bytes, the progress, and
 * the result or stop that was reported. The FormatChecker tests follow how the folder layout, file
 * signatures, fast checking, the focused format and the small-image flag change the answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SlideConverter2Interface.wrapper;
using Xunit;

namespace ConverterService.Tests
{
    public class SlideConverterTests
    {
        private static string TempPath(string name)
        {
            string folder = Path.Combine(Path.GetTempPath(), "ConverterServiceTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, name);
        }

        private static string SlideFile(int size)
        {
            string path = TempPath("slide.svs");
            byte[] data = new byte[size];
            // Seed 1 makes the bytes identical on every run.
            new Random(1).NextBytes(data);
            File.WriteAllBytes(path, data);
            return path;
        }

        [Fact]
        public void Start_WritesTheOutputAndReportsProgressAndSuccess()
        {
            string source = SlideFile(300000);
            string output = TempPath("slide.mrxs");
            List<double> progress = new List<double>();
            List<string> messages = new List<string>();
            bool success = false, stopped = false;
            SlideConverter converter = new SlideConverter
            {
                ProgressAction = p => progress.Add(p),
                MessageAction = (p, m) => messages.Add(m),
                ConversionSuccessfulAction = () => success = true,
                ConversionStoppedAction = () => stopped = true,
                InputSlidePath = source,
                OutputSlidePath = output,
                InputSlideFormat = SlideFormat.SVS,
                OutputSlideFormat = SlideFormat.MRXS
            };

            // The engine copies in 65536-byte reads and reports progress after each one, so the
            // 300000-byte source yields several progress values. The test expects more than one,
            // ending at 100.
            Assert.True(converter.Start());

            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(output));
            Assert.True(progress.Count > 1);
            Assert.Equal(100, progress.Last());
            Assert.Single(messages);
            Assert.True(success);
            Assert.False(stopped);
        }

        [Fact]
        public void Stop_ReportsStopped()
        {
            bool success = false, stopped = false;
            SlideConverter converter = null;
            converter = new SlideConverter
            {
                ProgressAction = p => converter.Stop(),
                ConversionSuccessfulAction = () => success = true,
                ConversionStoppedAction = () => stopped = true,
                InputSlidePath = SlideFile(300000),
                OutputSlidePath = TempPath("slide.mrxs")
            };

            Assert.True(converter.Start());

            Assert.True(stopped);
            Assert.False(success);
        }

        [Fact]
        public void Start_ReportsTheEngineErrorResultForAMissingSource()
        {
            PROC_RESULT_SEVERITY severity = PROC_RESULT_SEVERITY.PROC_RESULT_SEV_INFO;
            long code = 0;
            SlideConverter converter = new SlideConverter
            {
                ConversionResultAction = (s, c) => { severity = s; code = c; },
                InputSlidePath = TempPath("missing.svs"),
                OutputSlidePath = TempPath("slide.mrxs")
            };

            Assert.False(converter.Start());

            Assert.Equal(PROC_RESULT_SEVERITY.PROC_RESULT_SEV_ERROR, severity);
            Assert.Equal(0xB0000005L, code);
        }

        private static string Write(string path, byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>
        /// A little-endian TIFF with the given number of empty image directories, then text.
        /// </summary>
        private static byte[] Tiff(int images, string text = "")
        {
            // The header is the byte order mark "II" (little-endian), the TIFF number 42, and then
            // offset 8 of the first image directory.
            List<byte> data = new List<byte> { (byte)'I', (byte)'I', 42, 0, 8, 0, 0, 0 };
            for (int i = 0; i < images; ++i)
            {
                // Each directory is a zero entry count plus a four-byte next offset, six bytes in
                // all, so directory i starts at 8 + 6i. For three images the directories lie at 8,
                // 14 and 20, point on to 14, 20 and 0, and the text begins at 26.
                int next = i + 1 < images ? 8 + 6 * (i + 1) : 0;
                data.AddRange(new byte[] { 0, 0 });
                data.AddRange(BitConverter.GetBytes(next));
            }
            data.AddRange(Encoding.ASCII.GetBytes(text));
            return data.ToArray();
        }

        [Fact]
        public void GetSlideFormat_TellsTheFormatOfSlideFiles()
        {
            string folder = Path.GetDirectoryName(TempPath("x"));
            byte[] dicom = new byte[132];
            // A DICOM file carries "DICM" right after a 128-byte preamble.
            Encoding.ASCII.GetBytes("DICM").CopyTo(dicom, 128);
            // Folders count as slides: a folder holding Slidedat.ini is expected as MRXS, and one
            // holding a DICOM file as DICOM. The three TIFFs differ only in their trailing text or
            // file name. A PNG signature with no extension gives PNG, while plain text or a
            // missing path gives NOT_IMPLEMENTED.
            Dictionary<string, SlideFormat> expected = new Dictionary<string, SlideFormat>
            {
                { Path.GetDirectoryName(Write(Path.Combine(folder, "mrxs", "Slidedat.ini"), Encoding.ASCII.GetBytes("[GENERAL]\n"))), SlideFormat.MRXS },
                { Path.GetDirectoryName(Write(Path.Combine(folder, "dicom", "image0001"), dicom)), SlideFormat.DICOM },
                { Write(Path.Combine(folder, "scan.svs"), Tiff(3, "Aperio")), SlideFormat.SVS },
                { Write(Path.Combine(folder, "scan.ndpi"), Tiff(3)), SlideFormat.NDPI },
                { Write(Path.Combine(folder, "roche.tif"), Tiff(3, "iScan")), SlideFormat.ROCHE },
                { Write(Path.Combine(folder, "picture"), new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }), SlideFormat.PNG },
                { Write(Path.Combine(folder, "notes.txt"), Encoding.ASCII.GetBytes("no slide")), SlideFormat.NOT_IMPLEMENTED },
                { Path.Combine(folder, "missing.svs"), SlideFormat.NOT_IMPLEMENTED }
            };
            FormatChecker checker = new FormatChecker();

            foreach (KeyValuePair<string, SlideFormat> file in expected)
            {
                Assert.Equal(file.Value, checker.GetSlideFormat(file.Key));
            }
        }

        [Fact]
        public void FormatCheckFocus_WithFastChecking_AcceptsOnlyTheFocusedFormat()
        {
            string mrxs = Path.GetDirectoryName(Write(TempPath(Path.Combine("mrxs", "Slidedat.ini")), new byte[0]));
            string svs = Write(TempPath("scan.svs"), Tiff(1));
            FormatChecker checker = new FormatChecker();

            Assert.True(checker.FastFormatChecking(true));
            // With fast checking on and MRXS in focus, only MRXS is recognised and the SVS file
            // comes back NOT_IMPLEMENTED. Turning fast checking off restores the SVS answer.
            Assert.True(checker.FormatCheckFocus(SlideFormat.MRXS));
            Assert.Equal(SlideFormat.MRXS, checker.GetSlideFormat(mrxs));
            Assert.Equal(SlideFormat.NOT_IMPLEMENTED, checker.GetSlideFormat(svs));
            Assert.True(checker.FastFormatChecking(false));
            Assert.Equal(SlideFormat.SVS, checker.GetSlideFormat(svs));
        }

        [Fact]
        public void IsImageSmall_TellsASingleImageFromAPyramid()
        {
            FormatChecker checker = new FormatChecker();

            // A TIFF with one image directory counts as a simple, small image, and one with three
            // directories as a pyramid.
            string small = Write(TempPath("small.tif"), Tiff(1));
            Assert.Equal(SlideFormat.SIMPLE_TIFF, checker.GetTiffFormat(small));
            Assert.True(checker.IsImageSmall());
            Assert.Equal(SlideFormat.TIFF, checker.GetTiffFormat(Write(TempPath("pyramid.tif"), Tiff(3))));
            Assert.False(checker.IsImageSmall());
            checker.GetTiffFormat(small);
            // IsImageSmall is expected to answer for the latest check. After GetSlideFormat names
            // a one-directory file SVS, the flag is false, even though GetTiffFormat on a small
            // file ran just before.
            Assert.Equal(SlideFormat.SVS, checker.GetSlideFormat(Write(TempPath("slide.svs"), Tiff(1))));
            Assert.False(checker.IsImageSmall());
        }
    }
}
