/*
 * Produces numeric one-time codes from a cryptographic random source, plus a fixed code for
 * development.
 */
using System.Security.Cryptography;

namespace DairyPro.API.Helpers
{
    public static class OtpHelper
    {
        public static string GenerateOtp(int length = 6)
        {
            var bytes = new byte[4];
            using var rng = RandomNumberGenerator.Create();
            rng.GetBytes(bytes);
            uint number = BitConverter.ToUInt32(bytes, 0);
            // The value is reduced modulo 10^length and left-padded: for length 6, 42 becomes
            // "000042" and 4294967295 becomes "967295".
            return (number % (uint)Math.Pow(10, length)).ToString().PadLeft(length, '0');
        }

        // FAKE — always returns 123456 for testing
        public static string GetDevOtp() => "123456";
    }
}
