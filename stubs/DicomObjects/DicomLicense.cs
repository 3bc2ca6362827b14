// Stand-in for the DicomObjects library's licence handling (DicomObjects.DicomLicense), which is
// not served. The licence store is a folder, named by the environment variable
// DICOMOBJECTS_LICENCE_STORE (by default DicomObjects/Licences under the user's local application
// data), holding one file a licence: <name>.lic, whose text is the MachineID it was issued for.
// Nothing here writes a licence: only a file put into the store (as the tests do) is one.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DicomObjects
{
    public class DicomLicense
    {
        private readonly string file;
        private readonly string issuedFor;

        private DicomLicense(string file, string issuedFor)
        {
            this.file = file;
            this.issuedFor = issuedFor;
        }

        /// <summary>The MachineID this licence was issued for; the current licence's is this machine's.</summary>
        public string MachineID => issuedFor;

        /// <summary>This machine's ID, derived from its name.</summary>
        internal static string ThisMachineID
        {
            get
            {
                using (SHA1 sha = SHA1.Create())
                    return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName)), 0, 4).Replace("-", "");
            }
        }

        public static LicenseDialog Dialog { get; } = new LicenseDialog();

        internal static string Store =>
            Environment.GetEnvironmentVariable("DICOMOBJECTS_LICENCE_STORE") ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DicomObjects", "Licences");

        public static DicomLicense[] InstalledLicenses =>
            Directory.Exists(Store)
                ? Directory.GetFiles(Store, "*.lic").OrderBy(f => f).Select(f => new DicomLicense(f, File.ReadAllText(f).Trim())).ToArray()
                : new DicomLicense[0];

        /// <summary>The licence issued for this machine, else an unlicensed one for it; never null.</summary>
        public static DicomLicense CurrentLicense =>
            InstalledLicenses.FirstOrDefault(l => l.issuedFor == ThisMachineID) ?? new DicomLicense(null, ThisMachineID);

        public void Delete()
        {
            if (file != null)
                File.Delete(file);
        }

        public static void DeleteAllLicenses()
        {
            foreach (DicomLicense licence in InstalledLicenses)
                licence.Delete();
        }

        public override string ToString() =>
            Path.GetFileNameWithoutExtension(file) + " - MachineID " + issuedFor;
    }
}
