/*
 * Builds the sign-in URL and the Microsoft Graph URLs the plugin calls. LoginUrl is fixed when the
 * class is first used. Each Graph address is rebuilt from GraphRoot on every access, so the next
 * request sees any change to the override variable.
 */
using System;

namespace OneDriveForBusiness.Utilities
{
    static class Endpoints
    {
        #region OAuth
        private const string AuthenticationEndpoint = "https://login.microsoftonline.com/common/v2.0";
        /// <summary>
        /// An authorization-code request. response_mode=query puts the code in the query of the
        /// redirect URL, where LoginWindow reads it. prompt=consent asks for consent at each
        /// sign-in.
        /// </summary>
        public static readonly string LoginUrl = $"{AuthenticationEndpoint}/authorize?" +
                                                 $"client_id={Constants.ClientId}" +
                                                 "&response_type=code" +
                                                 $"&redirect_uri={Constants.RedirectUrl}" +
                                                 "&response_mode=query" +
                                                 "&prompt=consent";
        #endregion

        #region Graph
        // every Graph address starts here; the setting ONEDRIVE_GRAPH_ROOT (an environment variable) can point it at another server
        private static string GraphRoot => Environment.GetEnvironmentVariable("ONEDRIVE_GRAPH_ROOT") ?? "https://graph.microsoft.com/v1.0";
        #endregion

        #region User
        public static string CurrentUserEndpoint => $"{GraphRoot}/me";
        #endregion

        #region Drives
        public static string RootDriveEndpoint => $"{GraphRoot}/me/drive/root";
        public static string DriveChildrenByIdEndpoint(string id) => $"{GraphRoot}/me/drive/items/{id}/children";
        #endregion

        #region File
        public static string DriveFileByIdEndpoint(string id) => $"{GraphRoot}/me/drive/items/{id}";
        /// <summary>
        /// The ':/name' form addresses an item by path under the folder with the given id. For
        /// example, folderId abc and fileName clip.mp4 give
        /// {GraphRoot}/me/drive/items/abc:/clip.mp4.
        /// </summary>
        public static string DriveFileByNameEndpoint(string folderId, string fileName) => $"{GraphRoot}/me/drive/items/{folderId}:/{fileName}";
        public static string CreateUploadSessionEndpoint(string folderId, string fileName) => $"{GraphRoot}/me/drive/items/{folderId}:/{fileName}:/createUploadSession";
        public static string DownloadFileEndpoint(string id) => $"{GraphRoot}/me/drive/items/{id}/content";
        #endregion
    }
}
