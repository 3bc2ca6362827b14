/*
 * Exits with code 0 when DicomObjects reports at least one installed license, otherwise 1.
 */
using System;

namespace VeldeVik
{
    class Program
    {
        static void Main(string[] args)
        {
            bool LicenseFound = (DicomObjects.DicomLicense.InstalledLicenses.Length != 0);
            if (LicenseFound) { Environment.Exit(0); }
            else { Environment.Exit(1); }
        }
    }
}
