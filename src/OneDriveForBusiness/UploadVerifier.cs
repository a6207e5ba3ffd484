using OneDriveForBusiness.Authentication;
using OneDriveForBusiness.FileManagement;
using OneDriveForBusiness.Properties;
using System.Threading.Tasks;
using TechSmith.WPF;

namespace OneDriveForBusiness
{
    /// <summary>
    /// Checks the upload's name and folder on the drive before an upload, and tells the user what stands in its way.
    /// </summary>
    internal class UploadVerifier
    {
        private readonly OneDriveFileProvider _fileProvider;

        public UploadVerifier(AuthenticationManager authManager)
        {
            _fileProvider = new OneDriveFileProvider(authManager, true);
        }

        /// <returns>true when the upload folder holds no item of that name.</returns>
        public async Task<bool> EnsureUploadFileNameDoesNotExistAsync(string fileName)
        {
            var prefs = PreferencesManager.Prefs;
            if (await _fileProvider.GetFileByNameAsync(prefs.UploadFolderId ?? prefs.RootFolderId, fileName) == null)
            {
                return true;
            }

            ErrorMessageBox.ShowMessageBox(Resources.ErrorFileExistsTitle, Resources.ErrorFileExistsBody, fileName);
            return false;
        }

        /// <returns>true when the upload folder, or else the root folder that takes its place, can be reached.</returns>
        public async Task<bool> EnsureUploadFolderExistsAsync()
        {
            var prefs = PreferencesManager.Prefs;
            if (!string.IsNullOrEmpty(prefs.UploadFolderId) && await _fileProvider.GetFolderExistsAsync(prefs.UploadFolderId))
            {
                return true;
            }

            // the folder is unset or gone, so the upload goes to the root folder
            prefs.UploadFolderId = prefs.RootFolderId;
            if (await _fileProvider.GetFolderExistsAsync(prefs.UploadFolderId))
            {
                return true;
            }

            ErrorMessageBox.ShowMessageBox(Resources.ErrorFolderNotFoundHeader, Resources.ErrorFolderNotFoundBody, null);
            return false;
        }
    }
}
