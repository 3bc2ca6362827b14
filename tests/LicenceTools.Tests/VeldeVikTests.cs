using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace LicenceTools.Tests
{
  /// <summary>
  /// Runs VeldeVik.exe under mono (beside it the build put the DicomObjects stand-in) with a licence
  /// store folder of the test's own, and reads its exit code.
  /// </summary>
  public class VeldeVikTests
  {
    static int RunVeldeVik(string store)
    {
      string exe = typeof(VeldeVikTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "VeldeVik").Value;
      var start = new ProcessStartInfo("mono", "\"" + Path.GetFullPath(exe) + "\"");
      start.Environment["DICOMOBJECTS_LICENCE_STORE"] = store;
      using (Process process = Process.Start(start))
      {
        process.WaitForExit();
        return process.ExitCode;
      }
    }

    [Fact]
    public void ExitsOneWithNoLicenceAndZeroWithOne()
    {
      string store = Directory.CreateTempSubdirectory().FullName;
      Assert.Equal(1, RunVeldeVik(store));

      File.WriteAllText(Path.Combine(store, "site.lic"), "0011AABB");
      Assert.Equal(0, RunVeldeVik(store));
    }
  }
}
