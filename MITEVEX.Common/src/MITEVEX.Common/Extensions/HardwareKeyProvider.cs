/*
 * Builds a hardware key from the processor ID, baseboard product and baseboard version by joining
 * them with no separator, hashing the UTF-8 bytes with SHA-512, and returning the digest as Base64
 * text.
 */
using MITEVEX.Common.Models;
using System;
using System.Security.Cryptography;
using System.Text;

namespace MITEVEX.Common.Extensions
{
    public static class HardwareKeyProvider
    {
        public static string GetHardwareKeyV1(this HardwareInformationDto hardwareInfo)
        {
            return HashHardwareDetails(
                hardwareInfo.ProcessorId,
                hardwareInfo.BaseBoardProduct,
                hardwareInfo.BaseBoardVersion);
        }

        private static string HashHardwareDetails(params object[] details)
        {
            // The SHA-512 digest is always 64 bytes, so the returned key is always 88 Base64
            // characters long, whatever the input.
            return Convert.ToBase64String(
                SHA512.HashData(
                    Encoding.UTF8.GetBytes(
                        string.Join(string.Empty, details))));
        }
    }
}
