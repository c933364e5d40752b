using System;
using System.Globalization;

namespace Jallavia.Breeze.Api.Util.License;

/// <summary>
/// The licence the runtime works under: the licence file, accepted only when the maker's key
/// verifies it.
/// </summary>
public class BreezeLicense
{
    public class LicenseException : Exception
    {
        public LicenseException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Throws a LicenseException unless the licence file verifies and has not expired.
    /// </summary>
    public void AssertLicense()
    {
        RtRegInfo regInfo = new RtRegisterKeyManager().ParseRegAndVerifyInfoFile();
        if (regInfo.ExpiryDate < DateTime.UtcNow)
        {
            throw new LicenseException($"The licence expired on {FormatDate(regInfo.ExpiryDate)}");
        }
    }

    /// <summary>
    /// The expiry date of the verified licence, empty when there is none.
    /// </summary>
    public string GetLicenseExpiryDateString()
    {
        try
        {
            return FormatDate(new RtRegisterKeyManager().ParseRegAndVerifyInfoFile().ExpiryDate);
        }
        catch (LicenseException)
        {
            return "";
        }
    }

    private static string FormatDate(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
