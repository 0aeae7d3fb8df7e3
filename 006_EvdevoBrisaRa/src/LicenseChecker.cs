/*
 * Loads the licenses for a version and returns true only when none has a validation error; with no
 * licenses loaded, All returns true.
 */
using System.Linq;
using System;

namespace Evdevo.BrisaRa
{
    public class LicenseChecker : AppDomainRoot
    {
        public bool CheckLicense(Version version)
        {
            LicenseManager licenseManager = new LicenseManager(version);
            licenseManager.LoadLicensesFromDefaultPath();

            return
                licenseManager.LicenseRuntimes.All(lr => lr.ValidationErrorMessage == null);
        }
    }
}
