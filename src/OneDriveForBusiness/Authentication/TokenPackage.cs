using System;
using Newtonsoft.Json.Linq;

namespace OneDriveForBusiness.Authentication
{
    /// <summary>
    /// Simple class for storing various OAuth token and Expiration information in one place
    /// </summary>
    [Serializable]
    public class TokenPackage
    {
        public TokenPackage() { }
        public TokenPackage(string tokenResponse, string resourceOfTokens, string apiEndpoint)
        {
            ResourceOfTokens = resourceOfTokens;
            ApiEndpointForTokens = apiEndpoint;
            JObject jObj = JObject.Parse(tokenResponse);
            AccessToken = jObj["access_token"].ToString();
            RefreshToken = jObj["refresh_token"].ToString();
            int expirationInSecs = int.Parse(jObj["expires_in"].ToString());
            // give ourselves 5 whole minutes before the access token expires, just to be on the safe side.
            Expiration = DateTime.Now + TimeSpan.FromSeconds(expirationInSecs - 300);
        }

        public bool IsExpired()
        {
            return DateTime.Now > Expiration;
        }

        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public DateTime Expiration { get; set; }

        public string ResourceOfTokens { get; set; }
        public string ApiEndpointForTokens { get; set; }
    }
}
