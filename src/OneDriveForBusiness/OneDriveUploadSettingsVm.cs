/*
 * Backs the upload settings dialog, holding the file name, target folder and prompt-for-settings
 * flag. When the user confirms, it saves the folder and the flag through PreferencesManager. The
 * constructor resolves the saved folder, falls back to the drive root, and starts a lookup of the
 * folder's name in the background. ShowDialog keeps a reference to the window so the commands can
 * close it through DialogResult. SelectFolderCommand browses the drive with the file provider and
 * replaces the pending folder only when a folder is picked.
 */
using System;
using TechSmith.WPF;
using OneDriveForBusiness.FileManagement;
using System.Linq;
using FileSystemUI;
using FileSystemUI.ViewModels;

namespace OneDriveForBusiness
{
    class OneDriveUploadSettingsVm : UploadSettingsVm
    {
        private string _selectedFolderId;
        private readonly OneDriveFileProvider _fileProvider;
        private UploadSettingsDialog _uploadDialog;

        public OneDriveUploadSettingsVm(bool promptForFileName, string fileName, OneDriveFileProvider fileProvider)
        {
            // With no saved upload folder the root is used. If both ids are null they compare
            // equal below, and the root branch is taken.
            _selectedFolderId = PreferencesManager.Prefs.UploadFolderId ?? PreferencesManager.Prefs.RootFolderId;
            _fileProvider = fileProvider;

            FileName = fileName;
            WindowTitle = promptForFileName ? Properties.Resources.UploadingWindowTitle : Properties.Resources.UploadSettingDialogTitle;
            ShowFileNamePrompt = promptForFileName;
            PromptForSettings = PreferencesManager.Prefs.PromptForSettings;
            OkButtonText = promptForFileName ? Properties.Resources.ButtonTextUpload : Properties.Resources.ButtonTextOk;

            FolderName = Properties.Resources.LoadingFoldersTempString;
            // The root needs no lookup, so loading finishes at once.
            if (_selectedFolderId == PreferencesManager.Prefs.RootFolderId)
            {
                FolderName = Properties.Resources.RootFolderName;
                DoneLoadingFolders = true;
                return;
            }

            // Not awaited. The constructor returns while FolderName still shows the loading text,
            // and the lookup updates it later.
            GetSelectedFolderInfo();
        }

        public bool ShowDialog()
        {
            _uploadDialog = new UploadSettingsDialog(this);
            _uploadDialog.Closed += (s, a) => { _uploadDialog = null; };

            return _uploadDialog.ShowDialog() == true;
        }

        async void GetSelectedFolderInfo()
        {
            var selectedFolder = await _fileProvider.GetFileInfoAsync(_selectedFolderId); 
            // If the item is not found or is not a folder, the choice resets to the root.
            if (selectedFolder != null && selectedFolder.IsFolderType)
            {
                FolderName = selectedFolder.Name;
            }
            else
            {
                _selectedFolderId = PreferencesManager.Prefs.RootFolderId;
                FolderName = Properties.Resources.RootFolderName;
            }
            
            DoneLoadingFolders = true;
        }

        #region Commands
        /// <summary>
        /// Only OK saves anything. The folder id and prompt flag are written to disk, then setting
        /// DialogResult closes the modal window.
        /// </summary>
        public override RelayCommand OkCommand => new RelayCommand(unused =>
        {
            PreferencesManager.Prefs.UploadFolderId = _selectedFolderId;
            PreferencesManager.Prefs.PromptForSettings = PromptForSettings;
            PreferencesManager.Write();
            _uploadDialog.DialogResult = true;
        });

        public override RelayCommand CancelCommand => new RelayCommand(unused =>
        {
            _uploadDialog.DialogResult = false;
        });

        /// <summary>
        /// Opens the drive browser at the current folder in save-target mode. On OK, the first
        /// selected item becomes the new folder, held in memory until OK saves it.
        /// </summary>
        public override RelayCommand SelectFolderCommand => new RelayCommand(unused => 
        { 
            var fileSystemDialog = new FileSystemFileDialog(_fileProvider, PreferencesManager.Prefs.UserEmail, _selectedFolderId, false)
            {
                Owner = _uploadDialog,
                FileSelectionMode = System.Windows.Controls.SelectionMode.Single,
                FileDialogMode = FileSystemFileDialog.DialogMode.SaveTarget
            };

            fileSystemDialog.ShowDialog(); 

            if (fileSystemDialog.Result == FileSystemFileDialog.FileDialogResult.Ok)
            {
                var folder = (FileSystemFolderViewModel)fileSystemDialog.ViewModel.SelectedItems.First();
                FolderName = folder.Name;
                _selectedFolderId = folder.Id;
            }
        });
        #endregion
    }
}
