/*
 * Brings files from the user's OneDrive into the host. ImportAsync signs in, lets the user pick
 * files in a dialog, downloads each into a fresh temporary folder under a progress window, and
 * returns the local paths of the files that arrived whole. The constructor points the shared
 * preferences and the token cache at the host's settings folder, and PickFiles later reads the
 * saved mail and root folder id from those preferences. A failed sign-in or an empty pick returns
 * an empty list, and failed or cancelled downloads are left out of the list.
 */
using FileSystemUI;
using FileSystemUI.ViewModels;
using OneDriveForBusiness.Authentication;
using OneDriveForBusiness.FileManagement;
using OneDriveForBusiness.Properties;
using OneDriveForBusiness.Windows;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Interop;
using TechSmith.ExtensibilityFramework.Plugins;
using TechSmith.ExtensibilityFramework.Plugins.Import;
using TechSmith.WPF;

namespace OneDriveForBusiness.Import
{
    /// <summary>
    /// Downloads files picked on the user's OneDrive into the host.
    /// </summary>
    public class OneDriveForBusinessImport : TechSmithImport, IDisposable
    {
        private readonly AuthenticationManager _authManager;

        public OneDriveForBusinessImport(TechSmithPlugin plugin, IAppContextProvider appContextProvider, string moduleId)
            : base(plugin, appContextProvider, moduleId)
        {
            PreferencesManager.Initialize(SettingsDirectory);
            TokenCacheHelper.SetCachePath(SettingsDirectory);

            _authManager = new AuthenticationManager(PluginContext);
        }

        public void Dispose()
        {
            _authManager?.Dispose();
        }

        protected override async Task<IEnumerable<string>> ImportAsync()
        {
            var paths = new List<string>();
            // Without a sign-in nothing is picked or downloaded; the empty list tells the host
            // that nothing was imported.
            if (!await _authManager.SignIn())
            {
                return paths;
            }

            var files = PickFiles();
            if (!files.Any())
            {
                return paths;
            }

            // Each import gets its own GUID-named folder under the temp path, so files from
            // separate imports never share a folder.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "OneDriveForBusiness", Guid.NewGuid().ToString())).FullName;
            var cancelSource = new CancellationTokenSource();
            var progressBar = new ProgressBar(files.Count) { Title = Resources.DownloadingProgressTitle };
            // Cancel only sets the token; the loop and the running download stop at their next
            // check of it, not at once.
            progressBar.Cancel += (s, a) => cancelSource.Cancel();
            new WindowInteropHelper(progressBar).Owner = PluginContext.GetParentWindowHwnd();
            progressBar.Show();

            var downloader = new Downloader(_authManager);
            // Files are fetched one at a time. With three files and a cancel during the second,
            // the second's partial file is deleted and the third is never started.
            for (var idx = 0; idx < files.Count && !cancelSource.IsCancellationRequested; idx++)
            {
                progressBar.MainLabel.Text = files[idx].Name;
                // The count label is one-based, so idx 0 shows as file 1.
                progressBar.UpdateCountLabel(idx + 1);
                // Progress restarts at 0 for each file, and Download then reports the percent of
                // that file only.
                progressBar.ReportProgress(0);

                var path = Path.Combine(folder, files[idx].Name);
                if (await downloader.Download(files[idx].Id, path, progressBar.ReportProgress, cancelSource.Token))
                {
                    paths.Add(path);
                }
                else if (!cancelSource.IsCancellationRequested)
                {
                    // A cancelled download also returns false, so the error box is shown only for
                    // a failure that was not a cancel, once for each such file.
                    ErrorMessageBox.ShowMessageBox(Resources.ErrorImportFormTitle, Resources.ErrorImportFailedHeader,
                        string.Join(Environment.NewLine, Resources.ErrorImportFailedReasonHeader, Resources.ErrorImportFailedReasonInternet,
                            Resources.ErrorImportFailedReasonLimit, Resources.ErrorImportFailedReasonPermission));
                }
            }

            progressBar.Close();
            return paths;
        }

        /// <summary>
        /// Shows the drive picker over the host window, opened on the saved root folder in open
        /// mode with multiple selection. It returns the chosen non-folder items, or an empty list
        /// when the dialog did not end with Ok.
        /// </summary>
        private List<FileSystemFolderViewModel> PickFiles()
        {
            var dialog = new FileSystemFileDialog(new OneDriveFileProvider(_authManager, false), PreferencesManager.Prefs.UserEmail, PreferencesManager.Prefs.RootFolderId, true)
            {
                FileSelectionMode = System.Windows.Controls.SelectionMode.Multiple,
                FileDialogMode = FileSystemFileDialog.DialogMode.Open
            };
            new WindowInteropHelper(dialog).Owner = PluginContext.GetParentWindowHwnd();
            dialog.ShowDialog();

            if (dialog.Result != FileSystemFileDialog.FileDialogResult.Ok)
            {
                return new List<FileSystemFolderViewModel>();
            }

            // Selected folders are dropped, so a pick of only folders gives an empty list, and
            // ImportAsync returns before it creates the temp folder.
            return dialog.ViewModel.SelectedItems.Cast<FileSystemFolderViewModel>().Where(x => !x.IsFolderType).ToList();
        }
    }
}
