// Stand-in for the DicomObjects licence dialog (DicomLicense.Dialog), which asks the licence
// server for a licence for this machine. The server cannot be had: this one always refuses,
// tells the user so and installs nothing.
using System.Windows.Forms;

namespace DicomObjects
{
    public class LicenseDialog
    {
        public void Show()
        {
            MessageBox.Show("The licence server refused a licence for MachineID " + DicomLicense.ThisMachineID + ".",
                            "DicomObjects licence", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
