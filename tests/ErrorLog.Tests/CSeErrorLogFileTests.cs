/*
 * Every test goes through RunExample, which copies the example program's files into a new folder,
 * writes the settings text there unless it is null, runs the program with the entry count as its
 * only argument and requires exit code 0. The log text comes back, or null when the program wrote
 * no log, so one helper serves both the content checks and the logging-off checks.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ErrorLog.Tests
{
  /// <summary>
  /// CSeErrorLogFile reads ModuleSettings.ini beside the running program, so these tests start the
  /// ErrorLogExample program from a folder of their own and read the log it writes.
  /// </summary>
  public class CSeErrorLogFileTests
  {
    static string RunExample(string ini, int entries = 1)
    {
      // A new folder for each run keeps every run's settings file and log apart.
      string dir = Directory.CreateTempSubdirectory().FullName;
      foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
      {
        string name = Path.GetFileName(file);
        // Only files whose names start with these prefixes are copied, so the program finds its
        // libraries beside it in the new folder.
        if (name.StartsWith("ErrorLogExample") || name.StartsWith("ErrorLog.") || name.StartsWith("ReadOnlyIniFile."))
        {
          File.Copy(file, Path.Combine(dir, name));
        }
      }
      // With a null ini the folder has no settings file at all, a case the logging-off test relies
      // on.
      if (ini != null)
      {
        File.WriteAllText(Path.Combine(dir, "ModuleSettings.ini"), ini);
      }

      var start = new ProcessStartInfo(Path.Combine(dir, "ErrorLogExample"), entries.ToString());
      // TMPDIR sends the child's temporary path into the run folder as well.
      start.Environment["TMPDIR"] = dir;
      using (Process process = Process.Start(start))
      {
        process.WaitForExit();
        // A crash or nonzero exit fails the test before any log is read.
        Assert.Equal(0, process.ExitCode);
      }
      string log = Path.Combine(dir, "ErrorLogExample.log");
      return File.Exists(log) ? File.ReadAllText(log) : null;
    }

    [Fact]
    public void AppLogWritesPlainAndExceptionEntries()
    {
      string log = RunExample("[DEBUG]\nAPPLOG=true\n");

      Assert.Contains("NEW RUN", log);
      Assert.Contains("Module Version:1.0 Branch:example", log);
      Assert.Contains("Entry 0", log);
      Assert.Contains("Exception:\tSystem.InvalidOperationException: An example exception", log);
      Assert.DoesNotContain("Information:", log);
      Assert.DoesNotContain("Tracelog:", log);
    }

    [Fact]
    public void InfoAndDebugEntriesFollowTheirLevels()
    {
      string info = RunExample("[DEBUG]\nINFOLOG=true\n");
      Assert.Contains("Entry 0", info);
      Assert.Contains("Information:\tAn information entry", info);
      Assert.DoesNotContain("Tracelog:", info);

      string debug = RunExample("[DEBUG]\nOTHERLOG=true\n");
      Assert.Contains("Information:\tAn information entry", debug);
      Assert.Contains("Tracelog:\tA debug entry", debug);
    }

    [Fact]
    public void NothingIsWrittenWhenLoggingIsOff()
    {
      Assert.Null(RunExample(null));
      Assert.Null(RunExample("[DEBUG]\nAPPLOG=false\n"));
    }

    [Fact]
    public void ALogPastTheCutOffSizeKeepsItsLastHalf()
    {
      // Sizes below 512 KB are raised to 512 KB.
      string log = RunExample("[DEBUG]\nAPPLOG=true\nAPPLOGCUTOFFSIZEINKBYTE=100\n", 8000);
      // Size is measured in UTF-8 bytes of the text read back.
      long size = System.Text.Encoding.UTF8.GetByteCount(log);

      // Worked range: from 256 * 1024 = 262144 bytes, half of the raised 512 KB cut-off, up to 512
      // * 1024 + 4096 = 528384 bytes.
      Assert.InRange(size, 256 * 1024, 512 * 1024 + 4096);
      // The first run header and first entry must be gone while the last entry of 8000 remains,
      // showing the start of the file was dropped.
      Assert.DoesNotContain("NEW RUN", log);
      Assert.DoesNotContain("Entry 0\n", log);
      Assert.Contains("Entry 7999", log);
      Assert.Contains("An example exception", log);
    }
  }
}
