/*
 * The store path reaches the form through an environment variable set in the constructor, and
 * Dispose removes the whole store afterwards. Tests seed it with Install, open the form, act
 * through the checked list and Click, then compare the store's files (Store) with the list's items
 * (List).
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LicenceManipulation;
using Xunit;

namespace LicenceManipulation.MonoTests
{
  /// <summary>
  /// Opens Form1 under Mono from the folder that holds the DicomObjects stand-in, with a licence
  /// store of the test's own, and clicks its buttons; a timer answers the message boxes they open.
  /// </summary>
  public class Form1Tests : IDisposable
  {
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own randomly named store.
    /// </summary>
    readonly string store = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    Form1 form;

    public Form1Tests()
    {
      Environment.SetEnvironmentVariable("DICOMOBJECTS_LICENCE_STORE", store);
      // Resetting the current directory matters because the last test moves it into a folder of
      // its own.
      Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
    }

    public void Dispose()
    {
      form?.Dispose();
      // The recursive delete also removes the dll folder that one test creates inside the store.
      Directory.Delete(store, true);
    }

    void Install(params string[] names)
    {
      foreach (string name in names)
        File.WriteAllText(Path.Combine(store, name + ".lic"), "0011AABB");
    }

    /// <summary>
    /// Names without the .lic extension, sorted, so assertions do not depend on directory order.
    /// </summary>
    string[] Store => Directory.GetFiles(store).Select(Path.GetFileNameWithoutExtension).OrderBy(n => n).ToArray();

    CheckedListBox List => (CheckedListBox)form.Controls["checkedListBox1"];

    void Open()
    {
      form = new Form1();
      form.Show();
    }

    /// <summary>Clicks a button of the form; returns the caption of the message box it opened, answered with the button named answer.</summary>
    string Click(string button, string answer)
    {
      string shown = null;
      // A Windows Forms timer ticks on the UI thread, so it keeps firing inside the modal loop
      // that PerformClick enters while the box is open.
      using (var timer = new Timer { Interval = 50 })
      {
        timer.Tick += (s, e) =>
        {
          // Every open form other than Form1 is treated as a box; ToArray copies the list because
          // answering closes a form and changes OpenForms.
          foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToArray())
          {
            // Ampersands are removed because a button caption may mark its access key with &.
            Button reply = box.Controls.OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == answer);
            if (reply != null)
            {
              // Stopping first keeps later ticks from answering a second box.
              timer.Stop();
              shown = box.Text;
              reply.PerformClick();
            }
          }
        };
        timer.Start();
        ((Button)form.Controls[button]).PerformClick();
      }
      // Null when no box with the named button appeared.
      return shown;
    }

    [Fact]
    public void LoadListsInstalledLicencesWithMachineIdAndMode()
    {
      Install("site-A", "site-B");
      Open();

      Assert.Equal(new[] { "site-A - MachineID 0011AABB", "site-B - MachineID 0011AABB" }, List.Items.Cast<object>().Select(o => o.ToString()));
      Assert.Matches("^MachineID = .+", form.Controls["machineID"].Text);
      Assert.Contains(form.Controls["mode"].Text, new[] { "32 bit mode", "64 bit mode" });
    }

    [Fact]
    public void DeleteSelectedRemovesOnlyTheCheckedLicence()
    {
      Install("site-A", "site-B");
      Open();
      // Index 1 is site-B, so only site-A may remain.
      List.SetItemChecked(1, true);

      Assert.Equal("Delete Selected?", Click("DeleteSelectedBTN", "Yes"));

      Assert.Equal(new[] { "site-A" }, Store);
      Assert.Single(List.Items);
    }

    [Fact]
    public void ClearAllEmptiesTheStoreAndTheList()
    {
      Install("site-A", "site-B");
      Open();

      Assert.Equal("Delete All?", Click("ClearAllLicenseBTN", "Yes"));

      Assert.Empty(Store);
      Assert.Empty(List.Items);
    }

    [Fact]
    public void NoAnswerDeletesNothing()
    {
      Install("site-A", "site-B");
      Open();
      List.SetItemChecked(0, true);

      Assert.Equal("Delete Selected?", Click("DeleteSelectedBTN", "No"));
      Assert.Equal("Delete All?", Click("ClearAllLicenseBTN", "No"));

      Assert.Equal(new[] { "site-A", "site-B" }, Store);
      Assert.Equal(2, List.Items.Count);
    }

    [Fact]
    public void GetNewLicenseInstallsNothingAsTheServerRefuses()
    {
      Open();

      // The button's only expected effect is a message box; store and list stay empty.
      Assert.Equal("DicomObjects licence", Click("GetLicenseBTN", "OK"));

      Assert.Empty(Store);
      Assert.Empty(List.Items);
    }

    [Fact]
    public void DllWithoutDicomLicenseTypeIsReported()
    {
      string folder = Path.Combine(store, "dll");
      Directory.CreateDirectory(folder);
      // The form's own assembly, copied under this name, loads as a file but lacks what the form
      // looks for, so the list shows the error text instead of licences.
      File.Copy(typeof(Form1).Assembly.Location, Path.Combine(folder, "DicomObjects.NET.Other.dll"));
      Environment.CurrentDirectory = folder;
      Open();

      Assert.Equal(new object[] { "Unable to load dynamic reference - DicomObjects.NET.Other.dll" }, List.Items.Cast<object>());
    }
  }
}
