/*
 * Builds request URLs by formatting item ids, folder ids and file names into paths under the API
 * endpoint, plus one user lookup under the root site, from just the two strings given to its
 * constructor.
 */
namespace OneDriveForBusiness.Utilities
{
    // ReSharper disable once InconsistentNaming
    /// <summary>
    /// This class is a simple collection of OData endpoints for use with 
    /// OneDrive for Business and the MS-GraphAPIs
    /// </summary>
    class OneDriveEndpoints
    {
        public OneDriveEndpoints(string rootSite, string apiEndpoint)
        {
            RootSite = rootSite;
            ApiEndpoint = apiEndpoint;
        }

        public string RootSite { get;  }
        /// <see cref="https://msdn.microsoft.com/en-us/office/office365/howto/platform-development-overview"/>
        public string ApiEndpoint { get; }
        
        public string RootDriveEndpoint => string.Format("{0}/drive/root:/", ApiEndpoint);
        public string DriveChildrenByIdEndpoint(string id)
        {
            return string.Format("{0}/drive/items/{1}/children", ApiEndpoint, id);
        }
        public string DriveFileByIdEndpoint(string id) => string.Format("{0}/drive/items/{1}", ApiEndpoint, id);
        public string DriveFileByNameEndpoint(string folderId, string fileName)
        {
            // Values go in unescaped; folder 'A1' and name 'r.txt' give
            // '{ApiEndpoint}/drive/items/A1:/r.txt'.
            return string.Format("{0}/drive/items/{1}:/{2}", ApiEndpoint, folderId, fileName);
        }
        public string CreateUploadSessionEndpoint(string folderId, string fileName)
        {
            // Same addressing as DriveFileByNameEndpoint, with ':/createUploadSession' after the
            // name.
            return string.Format("{0}/drive/items/{1}:/{2}:/createUploadSession", ApiEndpoint, folderId, fileName);
        }
        public string DownloadFileEndpoint(string id) => string.Format("{0}/drive/items/{1}/content", ApiEndpoint, id);
        /// <summary>
        /// Built on RootSite rather than ApiEndpoint.
        /// </summary>
        public string CurrentUserEndpoint => RootSite + "/_api/web/currentuser";
    }
}
