using System;
using System.IO;
using System.Text.Json;
using Jallavia.Breeze.Client.Core;

namespace Jallavia.Breeze.Api.Util.License;

/// <summary>
/// Reads the licence file: the registration as base64 JSON, a dot, and the maker's signature of
/// it as base64.
/// </summary>
public class RtRegisterKeyManager
{
    /// <summary>
    /// The registration last verified, null while none has been.
    /// </summary>
    public static RtRegInfo? CurRegInfo { get; private set; }

    public RtRegInfo ParseRegAndVerifyInfoFile()
    {
        string file = BreezePaths.LicenseFilePath;
        if (!File.Exists(file))
        {
            throw new BreezeLicense.LicenseException($"No licence file at {file}");
        }

        string[] parts = File.ReadAllText(file).Trim().Split('.');
        byte[] registration, signature;
        try
        {
            registration = Convert.FromBase64String(parts[0]);
            signature = parts.Length == 2 ? Convert.FromBase64String(parts[1]) : throw new FormatException();
        }
        catch (FormatException)
        {
            throw new BreezeLicense.LicenseException($"The licence file {file} is not a signed licence");
        }

        Verify(registration, signature);

        CurRegInfo = JsonSerializer.Deserialize<RtRegInfo>(registration)
                     ?? throw new BreezeLicense.LicenseException($"The licence file {file} holds no registration");
        return CurRegInfo;
    }

    /// <summary>
    /// Only the maker's public key can verify the signature, and that key is not part of this
    /// source, so no licence file verifies.
    /// </summary>
    private static void Verify(byte[] registration, byte[] signature)
    {
        throw new BreezeLicense.LicenseException("The licence cannot be verified: the maker's public key is not part of this build");
    }
}
