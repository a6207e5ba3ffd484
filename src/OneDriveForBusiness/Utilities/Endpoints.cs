namespace OneDriveForBusiness.Utilities
{
    static class Endpoints
    {
        #region OAuth
        private const string AuthenticationEndpoint = "https://login.microsoftonline.com/common/v2.0";
        public static readonly string LoginUrl = $"{AuthenticationEndpoint}/authorize?" +
                                                 $"client_id=YOUR_CLIENT_ID" +
                                                 $"&response_type=code" +
                                                 $"&redirect_uri=https://localhost:44315/" +
                                                 $"&response_mode=query" +
                                                 $"&prompt=consent";
        #endregion

        #region User
        public const string CurrentUserEndpoint = "https://graph.microsoft.com/v1.0/me";
        #endregion

        #region Drives
        public const string RootDriveEndpoint = "https://graph.microsoft.com/v1.0/me/drive/root";
        public static string DriveChildrenByIdEndpoint(string id) => $"https://graph.microsoft.com/v1.0/me/drive/items/{id}/children";
        #endregion

        #region File
        public static string DriveFileByIdEndpoint(string id) => $"https://graph.microsoft.com/v1.0/me/drive/items/{id}";
        public static string DriveFileByNameEndpoint(string folderId, string fileName) => $"https://graph.microsoft.com/v1.0/me/drive/items/{folderId}:/{fileName}";
        public static string CreateUploadSessionEndpoint(string folderId, string fileName) => $"https://graph.microsoft.com/v1.0/me/drive/items/{folderId}:/{fileName}:/createUploadSession";
        public static string DownloadFileEndpoint(string id) => $"https://graph.microsoft.com/v1.0/me/drive/items/{id}/content";
        #endregion
    }
}
