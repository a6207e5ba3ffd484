/*
 * Stand-in for a finished interactive sign-in to the Microsoft identity platform, which isn't rebuilt: writes what
 * such a sign-in leaves behind, the MSAL token cache in MSAL's v3 JSON format (an account, an id token, a refresh
 * token, and an access token for "user.read" valid for an hour), protected as TokenCacheHelper keeps it, into the
 * settings folder's cache.bin3. The plug-in then signs in silently through MSAL.
 * Start: SignInStandIn <settings folder> <the user's mail>
 */
using Newtonsoft.Json.Linq;
using OneDriveForBusiness.Utilities;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SignInStandIn
{
    public static class TokenCacheWriter
    {
        private const string Environment = "login.microsoftonline.com";

        public static void Main(string[] args)
        {
            Write(args[0], args[1]);
            Console.WriteLine($"Signed in as {args[1]}: {Path.Combine(args[0], "cache.bin3")}");
        }

        public static void Write(string settingsFolder, string mail)
        {
            var uid = Guid.NewGuid().ToString();
            var tid = Guid.NewGuid().ToString();
            var homeAccountId = $"{uid}.{tid}";
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            string Key(params string[] parts) => string.Join("-", parts).ToLowerInvariant();

            JObject Credential(string type, string secret, string realm) => new JObject
            {
                ["home_account_id"] = homeAccountId,
                ["environment"] = Environment,
                ["credential_type"] = type,
                ["client_id"] = Constants.ClientId,
                ["secret"] = secret,
                ["realm"] = realm
            };

            var idToken = Jwt(new JObject
            {
                ["aud"] = Constants.ClientId,
                ["iss"] = $"https://{Environment}/{tid}/v2.0",
                ["iat"] = now,
                ["exp"] = now + 3600,
                ["oid"] = uid,
                ["sub"] = uid,
                ["tid"] = tid,
                ["name"] = mail,
                ["preferred_username"] = mail,
                ["ver"] = "2.0"
            });
            var accessToken = Credential("AccessToken", Guid.NewGuid().ToString("N"), tid);
            accessToken["target"] = "user.read";
            accessToken["token_type"] = "Bearer";
            accessToken["cached_at"] = now.ToString();
            accessToken["expires_on"] = (now + 3600).ToString();
            accessToken["extended_expires_on"] = (now + 3600).ToString();
            var refreshToken = Credential("RefreshToken", Guid.NewGuid().ToString("N"), null);
            refreshToken.Remove("realm");

            var cache = new JObject
            {
                ["Account"] = new JObject
                {
                    [Key(homeAccountId, Environment, tid)] = new JObject
                    {
                        ["home_account_id"] = homeAccountId,
                        ["environment"] = Environment,
                        ["realm"] = tid,
                        ["local_account_id"] = uid,
                        ["username"] = mail,
                        ["authority_type"] = "MSSTS"
                    }
                },
                ["IdToken"] = new JObject { [Key(homeAccountId, Environment, "idtoken", Constants.ClientId, tid, "")] = Credential("IdToken", idToken, tid) },
                ["AccessToken"] = new JObject { [Key(homeAccountId, Environment, "accesstoken", Constants.ClientId, tid, "user.read")] = accessToken },
                ["RefreshToken"] = new JObject { [Key(homeAccountId, Environment, "refreshtoken", Constants.ClientId, "", "")] = refreshToken }
            };

            Directory.CreateDirectory(settingsFolder);
            File.WriteAllBytes(Path.Combine(settingsFolder, "cache.bin3"),
                ProtectedData.Protect(Encoding.UTF8.GetBytes(cache.ToString()), null, DataProtectionScope.CurrentUser));
        }

        // an unsigned JSON web token, base64url-encoded as the format requires
        private static string Jwt(JObject claims)
        {
            string Encode(JObject part) => Convert.ToBase64String(Encoding.UTF8.GetBytes(part.ToString())).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return Encode(new JObject { ["alg"] = "none", ["typ"] = "JWT" }) + "." + Encode(claims) + ".";
        }
    }
}
