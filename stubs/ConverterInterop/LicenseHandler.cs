// Stand-in for the converter's licence check (ConverterInterop: LicenseHandler). There is no
// licence server here, so every LockLicense... call refuses: only the conversions that the
// Converter's Licence class enables itself stay on.
using System;

namespace ConverterInterop
{
    public class LicenseHandler : IDisposable
    {
        public bool LockLicenseMRXSToDicom()
        {
            return false;
        }

        public bool LockLicenseMRXSToRocheTiff()
        {
            return false;
        }

        public bool LockLicenseMRXSToSVS()
        {
            return false;
        }

        public bool LockLicenseDicomToMRXS()
        {
            return false;
        }

        public bool LockLicenseSVSToMRXS()
        {
            return false;
        }

        public bool LockLicenseNDPToMRXS()
        {
            return false;
        }

        public bool LockLicenseRocheTiffToMRXS()
        {
            return false;
        }

        public void Dispose()
        {
        }
    }
}
