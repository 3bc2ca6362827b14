/*
 * Checks the conversion log against a temporary log folder set through the Logfolder setting: the
 * constructor points the setting at a fresh random folder and Dispose deletes that folder with
 * every log file in it. One test writes today's file by hand, loads it, logs a command with
 * AddConversionLog and Save, and reads the saved XML back. The other fills the folder with dated
 * and odd file names and checks which ones UpdateLogFolder deletes.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Converter.Properties;
using ConverterService;
using Xunit;

namespace Converter.MonoTests
{
  /// <summary>
  /// The conversion log as MainWindow uses it, with the Logfolder setting pointed at a folder of the
  /// test's own: logCommand (AddConversionLog, then Save), and at start UpdateLogFolder, then Load.
  /// (QueueDocument is not tested here: its FileName and Load call App, a WPF class that Mono can't load.)
  /// </summary>
  public class ConversionLogTests : IDisposable
  {
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder and no test
    /// shares log files with another.
    /// </summary>
    readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    public ConversionLogTests()
    {
      Settings.Default.Logfolder = folder;
    }

    public void Dispose()
    {
      Directory.Delete(folder, true);
    }

    static void LogCommand(Command c)
    {
      ConversionLog.Instance.AddConversionLog(c);
      ConversionLog.Instance.Save();
    }

    /// <summary>
    /// Log files are named by day, with the date written as eight digits: year, month, day. The
    /// pruning test builds its names the same way.
    /// </summary>
    static string LogName(DateTime day) => "converter_log_" + day.ToString("yyyyMMdd") + ".xml";

    XElement[] SavedEntries() => XDocument.Load(Path.Combine(folder, LogName(DateTime.Now))).Root.Elements("Log").ToArray();

    [Fact]
    public void LoggedCommandIsSavedInTodaysFileAndLoadContinuesIt()
    {
      // An earlier run of today left an entry in today's file; Load at start reads it back.
      Assert.False(ConversionLog.Instance.Load());
      // Load is expected to fail on the empty folder and to succeed once today's file holds an
      // earlier entry. That entry must still come first after Save appends the new one.
      new XDocument(new XElement("Conversion", new XElement("Log", new XAttribute("Input", "earlier.svs")))).Save(Path.Combine(folder, LogName(DateTime.Now)));
      Assert.True(ConversionLog.Instance.Load());

      var c = new Command
      {
        Status = ConvertStatus.Error,
        InputSlide = new SlideData { path = "/slides/in.mrxs" },
        OutputFile = "/slides/out.dcm",
        InputFormat = SlideFormat.MRXS,
        OutputFormat = SlideFormat.DICOM,
        swDicomMaxFrame = 250,
        errormessage = "disk full",
        conversionStart = new DateTime(2026, 1, 2, 10, 0, 0),
        conversionEnd = new DateTime(2026, 1, 2, 10, 1, 30),
      };
      c.convertlog.Add("writing level 3");
      LogCommand(c);

      XElement[] entries = SavedEntries();
      Assert.Equal(new[] { "earlier.svs", "/slides/in.mrxs" }, entries.Select(e => (string)e.Attribute("Input")));
      XElement entry = entries[1];
      Assert.Equal("Error", (string)entry.Attribute("Status"));
      Assert.Equal("/slides/out.dcm", (string)entry.Attribute("Output"));
      Assert.Equal("disk full", (string)entry.Attribute("ErrorMessage"));
      Assert.Equal("MRXS", (string)entry.Element("InputFormat"));
      Assert.Equal("250", (string)entry.Element("Properties").Element("Dicom").Element("max-frame-number"));
      // With a DICOM output, the test expects no TiffCompression element.
      Assert.Null(entry.Element("Properties").Element("TiffCompression"));
      // Start and end are 90 seconds apart, and the log is expected to write that as "90 sec".
      Assert.Equal("90 sec", (string)entry.Element("ConversionDuration"));
      Assert.Equal("writing level 3", (string)entry.Element("LogMessages").Element("Message"));
    }

    [Fact]
    public void UpdateLogFolderRemovesOnlyLogFilesOlderThanTheMaxAge()
    {
      int maxAge = Settings.Default.MaxAgeOfLogFilesInDays;
      // With a max age of 30, for example, the files 40 and 30 days old must go and the 29-day-old
      // one must stay, so a file exactly at the max age is removed. The name with month 13 and the
      // name without the log prefix must survive.
      string[] names =
      {
        LogName(DateTime.Today.AddDays(-maxAge - 10)),
        LogName(DateTime.Today.AddDays(-maxAge)),
        LogName(DateTime.Today.AddDays(-maxAge + 1)),
        LogName(DateTime.Today),
        "converter_log_20001340.xml",
        "other_20000101.xml",
      };
      foreach (string name in names)
        File.WriteAllText(Path.Combine(folder, name), "<Conversion />");

      Assert.True(ConversionLog.Instance.UpdateLogFolder(Settings.Default.Logfolder, maxAge));

      Assert.Equal(names.Skip(2).OrderBy(n => n), Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
      // A missing folder and a max age of zero both make UpdateLogFolder return false.
      Assert.False(ConversionLog.Instance.UpdateLogFolder(Path.Combine(folder, "missing"), maxAge));
      Assert.False(ConversionLog.Instance.UpdateLogFolder(folder, 0));
    }
  }
}
