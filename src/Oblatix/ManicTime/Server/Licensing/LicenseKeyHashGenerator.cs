/*
 * Hashes a license key's UTF-8 bytes with MD5 and returns the 16-byte digest as a 24-character
 * Base64 string.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Server.Licensing;

public static class LicenseKeyHashGenerator
{
    private static readonly HashAlgorithm HashAlgorithm = MD5.Create();

    public static string GenerateHash(string licenseKey)
    {
        var hashBytes = HashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(licenseKey));
        return Convert.ToBase64String(hashBytes);
    }
}
