/*
 * Each test writes its INI text into a new temporary folder and reads it back through the reader.
 */
using System.IO;
using ReadOnlyIniFile;
using Xunit;

namespace ErrorLog.Tests
{
  public class ReadOnlyIniFileReaderTests
  {
    static string WriteIni(string text)
    {
      string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "test.ini");
      File.WriteAllText(path, text);
      return path;
    }

    [Fact]
    public void ReadsStringBoolAndLongBySectionAndKey()
    {
      // The text covers a key before any section (read with an empty section name), a comment
      // line, text after a section header, spaces around '=', a value that contains '=' and one
      // key in two sections.
      var ini = new ReadOnlyIniFileReader(WriteIni(
        "top = global\n; comment\n[DEBUG] trailing\nAPPLOG = True\nSIZE=2048\nURL=a=b\n[OTHER]\nSIZE=7\n"));
      bool hasValue;

      Assert.Equal("global", ini.GetAsString("", "top", out hasValue));
      Assert.True(hasValue);
      Assert.True(ini.GetAsBool("DEBUG", "APPLOG", out hasValue));
      Assert.True(hasValue);
      Assert.Equal(2048L, ini.GetAsLong("DEBUG", "SIZE", out hasValue));
      Assert.Equal(7L, ini.GetAsLong("OTHER", "SIZE", out hasValue));
      Assert.Equal("a=b", ini.GetAsString("DEBUG", "URL", out hasValue));
      Assert.True(ini.HasEntry("DEBUG", "URL"));
    }

    [Fact]
    public void MissingOrUnreadableValuesGiveTheDefault()
    {
      // APPLOG=1 and an empty SIZE are present but not readable as bool or long, so the default is
      // returned and hasValue is false.
      var ini = new ReadOnlyIniFileReader(WriteIni("[DEBUG]\nAPPLOG=1\nSIZE=\n"));
      bool hasValue;

      Assert.Equal("none", ini.GetAsString("DEBUG", "NOKEY", out hasValue, "none"));
      Assert.False(hasValue);
      Assert.Equal(5L, ini.GetAsLong("NOSECTION", "SIZE", out hasValue, 5L));
      Assert.False(hasValue);
      Assert.Equal(9L, ini.GetAsLong("DEBUG", "SIZE", out hasValue, 9L));
      Assert.False(hasValue);
      Assert.True(ini.GetAsBool("DEBUG", "APPLOG", out hasValue, true));
      Assert.False(hasValue);

      // A path inside a folder that does not exist must not throw; every lookup then gives the
      // default.
      var missing = new ReadOnlyIniFileReader(Path.Combine(Path.GetTempPath(), "no-such-dir", "none.ini"));
      Assert.True(missing.GetAsBool("DEBUG", "APPLOG", out hasValue, true));
      Assert.False(hasValue);
    }

    [Fact]
    public void ReloadPicksUpAChangedFile()
    {
      string path = WriteIni("[A]\nkey=old\n");
      var ini = new ReadOnlyIniFileReader(path);
      File.WriteAllText(path, "[A]\nkey=new\n");
      bool hasValue;

      // Values are kept from construction, so the rewrite is seen only after Reload.
      Assert.Equal("old", ini.GetAsString("A", "key", out hasValue));
      ini.Reload();
      Assert.Equal("new", ini.GetAsString("A", "key", out hasValue));
    }
  }
}
