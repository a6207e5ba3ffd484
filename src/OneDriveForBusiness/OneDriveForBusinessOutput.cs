/*
 * Uploads one exported file to the signed-in user's OneDrive for Business drive and provides the
 * output's menu and settings entries. OutputAsync signs in through the shared
 * AuthenticationManager and may show the upload settings dialog. It then uses UploadVerifier to
 * prompt again until the chosen name is free and to confirm the folder, and hands the file to
 * Uploader. The dialog and the upload both use the static PreferencesManager, so the folder picked
 * in the dialog is the one the upload targets. The constructor initializes preferences and the
 * token cache path, and everything else relies on that.
 */
using OneDriveForBusiness.Authentication;
using OneDriveForBusiness.Utilities;
using OneDriveForBusiness.Windows;
using OutputUtils;
using OutputWebUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Interop;
using TechSmith.ExtensibilityFramework.Plugins;
using TechSmith.ExtensibilityFramework.Plugins.Output;
using UtilityMethods = OutputUtils.UtilityMethods;

namespace OneDriveForBusiness
{
    /// <summary>
    /// Holds one AuthenticationManager for its whole lifetime and releases it in Dispose. Every
    /// sign-in, dialog and upload in this class goes through that instance.
    /// </summary>
    public class OneDriveForBusinessOutput : TechSmithOutput, IDisposable
    {
        private readonly AuthenticationManager _authManager;

        public OneDriveForBusinessOutput(TechSmithPlugin plugin, IAppContextProvider appContextProvider, string moduleId)
            : base(plugin, appContextProvider, moduleId)
        {
            // Preferences are set up first. The dialogs, AccountDialog and OutputAsync all read
            // PreferencesManager.Prefs, which throws NullReferenceException before this call.
            PreferencesManager.Initialize(SettingsDirectory);
            TokenCacheHelper.SetCachePath(SettingsDirectory);

            _authManager = new AuthenticationManager(PluginContext);

            // Sets the text that the shared retry helper shows when the server can't be reached.
            WebRequestRetryer.SetErrorText(Properties.Resources.ErrorConnectingToServerTitle,
                                           Properties.Resources.ErrorConnectingToServerBody);
        }

        #region Output Properties
        public override bool CanCancel
        {
            get { return true; }
        }

        public override bool CanReportProgress
        {
            get { return true; }
        }

        public override bool CanShowOptions
        {
            get { return true; }
        }

        public override bool CanOutputMultiple
        {
            // One file per run. OutputAsync uploads only the first item it is given.
            get { return false; }
        }

        public override bool HasMenu
        {
            get { return true; }
        }

        public override OutputThreadingMode ThreadingMode
        {
            get { return OutputThreadingMode.Background; }
        }

        public override IEnumerable<FileFormat> SupportedFileFormats
        {
            get
            {
                return new List<FileFormat>
                {
                    FileFormat.Avi, FileFormat.M4v, FileFormat.Mp4, // Video
                    FileFormat.Png, FileFormat.Jpeg, FileFormat.Bmp, FileFormat.Gif, FileFormat.Tiff, // Images
                    FileFormat.Pdf, FileFormat.Html, FileFormat.Doc, FileFormat.Docx, FileFormat.Rtf, FileFormat.Txt, FileFormat.Xlsx, FileFormat.Csv, FileFormat.Xls, // Documents
                    FileFormat.Ppt, FileFormat.Pptx  // Presentations
                };
            }
        }
        #endregion
        #region Output Methods
        public void Dispose()
        {
            _authManager?.Dispose();
        }

        public override async void ShowOptions()
        {
            // Settings open only after a successful sign-in, because the folder picker browses the
            // user's drive. The file-name prompt is off here, and the empty name only fills the
            // ref parameter. The result is ignored because the dialog saves its own preferences on
            // OK.
            if (await _authManager.SignIn())
            {
                var filePath = string.Empty;
                ShowUploadSettingsDialog(false, ref filePath);
            }
        }

        public override List<IOutputMenuItem> GetMenu()
        {
            return new List<IOutputMenuItem>
            {
                new ButtonOutputMenuItem(Properties.Resources.UploadingWindowTitle,  null, MenuItemOutputTiming.ImmediateDisabled),
                new SeparatorOutputMenuItem(),
                new ButtonOutputMenuItem(Properties.Resources.MenuAccount,  ShowAccountForm, MenuItemOutputTiming.Immediate),
                new ButtonOutputMenuItem(Properties.Resources.MenuOptions,  ShowOptions, MenuItemOutputTiming.Immediate)
            };
        }

        private async void ShowAccountForm()
        {
            // Starts as true so the loop runs at least once. The dialog returns true only after
            // its sign-out button is used, so signing out leads to a fresh sign-in and a new
            // dialog. Closing the dialog any other way ends the loop.
            bool? loggingOut = true;
            while (loggingOut == true)
            {
                if (!await _authManager.SignIn())
                    return;

                var dialog = new AccountDialog(_authManager);
                var helper = new WindowInteropHelper(dialog);
                // Makes the host's native window the owner of the WPF dialog, so the dialog opens
                // over it.
                helper.Owner = PluginContext.GetParentWindowHwnd();
                loggingOut = dialog.ShowDialog();
            }
        }

        protected override async Task<IEnumerable<OutputResultInfo>> OutputAsync(IEnumerable<FileMetadata> files, IOutputListener listener, CancellationToken cancelToken)
        {
            // Only the first file is used, since CanOutputMultiple is false.
            var file = files.First();

            // 10737418240 bytes is 10 × 1024³, so any file over 10 GiB fails before sign-in is
            // tried.
            if (file.FileSize > 10737418240L)
            {
                return FailedResult(Properties.Resources.ErrorFileToLarge);
            }

            try
            {
                if (!await _authManager.SignIn())
                {
                    return CancelledResult;
                }

                var uploadName = UtilityMethods.GetUploadFileName(file.FilePath);
                // The dialog appears only while PromptForSettings is on. Its OK button saves that
                // flag, so clearing it skips this step on later uploads.
                if (PreferencesManager.Prefs.PromptForSettings)
                {
                    if (!ShowUploadSettingsDialog(true, ref uploadName))
                    {
                        return CancelledResult;
                    }
                }

                var uploadVerifier = new UploadVerifier(_authManager);
                // The first extension of the export format. The user edits the name without it,
                // and it is appended for the existence check and the upload.
                var ext = file.Format.GetExtensions().FirstOrDefault();

                // Reopens the dialog for as long as the verifier rejects the name with its
                // extension. Cancelling the dialog cancels the whole output.
                while (!await uploadVerifier.EnsureUploadFileNameDoesNotExistAsync(uploadName + ext))
                {
                    if (!ShowUploadSettingsDialog(true, ref uploadName))
                    {
                        return CancelledResult;
                    }
                }

                if (!await uploadVerifier.EnsureUploadFolderExistsAsync())
                {
                    return CancelledResult;
                }

                uploadName += ext;

                var uploader = new Uploader(_authManager);
                var results = new List<OutputResultInfo>();
                // The folder id is read here, after any dialog has saved the user's choice.
                results.Add(await uploader.Upload(file.FilePath, uploadName, PreferencesManager.Prefs.UploadFolderId, listener, cancelToken));
                return results;
            }
            catch (Exception ex)
            {
                // An exception from sign-in, a dialog, a check or the upload becomes a failed
                // result that carries its message.
                return FailedResult(ex.Message);
            }
        }

        /// <summary>
        /// Returns true only when the user confirms, and only then is fileName replaced with the
        /// edited name.
        /// </summary>
        private bool ShowUploadSettingsDialog(bool promptForFileName, ref string fileName)
        {
            var viewModel = new OneDriveUploadSettingsVm(promptForFileName, fileName,
                new FileManagement.OneDriveFileProvider(_authManager, true));
            var dialogResult = viewModel.ShowDialog();

            if (dialogResult)
            {
                fileName = viewModel.FileName;
            }

            return dialogResult;
        }
        #endregion
    }
}
