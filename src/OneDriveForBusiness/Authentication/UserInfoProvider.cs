/*
 * Reads the id of the user's root drive folder: GetRootFolderIdAsync sends an authenticated GET to
 * the root drive endpoint and takes "id" from the JSON reply.
 */
using Newtonsoft.Json.Linq;
using OneDriveForBusiness.Utilities;
using System.Threading.Tasks;

namespace OneDriveForBusiness.Authentication
{
    /// <summary>
    /// Reads facts of the signed-in user's drive.
    /// </summary>
    internal class UserInfoProvider
    {
        private readonly AuthenticationManager _authManager;

        public UserInfoProvider(AuthenticationManager authManager)
        {
            _authManager = authManager;
        }

        public async Task<string> GetRootFolderIdAsync()
        {
            var graphResponse = await _authManager.GetAuthenticatedRequestHelper().SendGetRequestAsync(Endpoints.RootDriveEndpoint);
            // A reply without "id" makes ToString run on null and throw.
            return JObject.Parse(graphResponse)["id"].ToString();
        }
    }
}
