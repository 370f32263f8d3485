/*
 * Builds the tokens used for sign-in: a signed JWT access token carrying the user, role and center
 * claims the controllers read back, a random refresh token, and a SHA-256 digest for storing
 * tokens. All settings are read from the JwtSettings configuration section at call time rather
 * than cached.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.IdentityModel.Tokens;

namespace DairyPro.API.Helpers
{
    public class JwtHelper
    {
        private readonly IConfiguration _config;
        public JwtHelper(IConfiguration config) => _config = config;
            public string GenerateAccessToken(int userId, string mobileNumber, string roleCode,
        int? centerId, string centerCode, string langCode)
        {
            var section  = _config.GetSection("JwtSettings");
            var key      = section["SecretKey"]!;
            var issuer   = section["Issuer"]!;
            var audience = section["Audience"]!;
            // Each setting is read with the null-forgiving operator, so a missing secret key or
            // expiry throws only where it is used (key encoding or int.Parse).
            var minutes  = int.Parse(section["AccessTokenExpiryMinutes"]!);

            // Standard claims + custom claims all in one token
            var claims = new List<Claim>
            {
                // Standard .NET keys
                new("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier",
                    userId.ToString()),
                new("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/mobilephone",
                    mobileNumber),
                new("http://schemas.microsoft.com/ws/2008/06/identity/claims/role",
                    roleCode),

                 // ✅ Custom claims
                new("centerId",    centerId?.ToString() ?? "0"),
                new("centerCode",  centerCode           ?? ""),
                new("langCode",    langCode             ?? "en"),
                        
                // ✅ Unique token ID
                new(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()),

                // ✅ Issued-at timestamp
                new(JwtRegisteredClaimNames.Iat,
                    DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(),
                    ClaimValueTypes.Integer64),
            };

            var credentials = new SigningCredentials(
                new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key)),
                SecurityAlgorithms.HmacSha256);

            var token = new JwtSecurityToken(
                issuer:             issuer,
                audience:           audience,
                claims:             claims,
                expires:            DateTime.UtcNow.AddMinutes(minutes),
                signingCredentials: credentials);

            return new JwtSecurityTokenHandler().WriteToken(token);
        }

        public string GenerateRefreshToken()
        {
            // The 64 random bytes encode to an 88-character Base64 string.
            var randomBytes = new byte[64];
            using var rng = System.Security.Cryptography.RandomNumberGenerator.Create();
            rng.GetBytes(randomBytes);
            return Convert.ToBase64String(randomBytes);
        }

        public string HashToken(string token)
        {
            // SHA-256 gives 32 bytes, which is always 44 Base64 characters; the same input always
            // gives the same digest, so a stored hash can be matched against a presented token.
            var bytes = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(token));
            return Convert.ToBase64String(bytes);
        }

        public int GetAccessTokenExpiryMinutes() =>
            int.Parse(_config.GetSection("JwtSettings")["AccessTokenExpiryMinutes"]!);
    }
}
