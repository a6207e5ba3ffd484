/*
 * Builds a folder tree of the user's drive for the file-system UI and looks up single items by id
 * or name, sending every request through the authentication manager's authenticated helper.
 * GetFullDriveHierarchy loads the root and its children, then starts background loads for each
 * child folder, so one level beyond what is visible is ready. Each expandable child gets selected
 * and expanded handlers that unsubscribe themselves on first use and load the next level under
 * that folder. When _foldersOnly is set, files are left out of the tree.
 */
using FileSystemUI.Interfaces;
using FileSystemUI.ViewModels;
using Newtonsoft.Json.Linq;
using OneDriveForBusiness.Authentication;
using OneDriveForBusiness.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using TechSmith.ExtensibilityFramework.Plugins;
using TechSmith.WPF;

namespace OneDriveForBusiness.FileManagement
{
    internal class OneDriveFileProvider : IImportManager
    {
        private readonly AuthenticationManager _authManager;
        private readonly bool _foldersOnly;

        public OneDriveFileProvider(AuthenticationManager authManager, bool foldersOnly)
        {
            _authManager = authManager;
            _foldersOnly = foldersOnly;
        }

        public List<FileSystemFolderViewModel> GetFullDriveHierarchy()
        {
            // .Result blocks the caller until the root and its children are loaded, while the
            // grandchild loads started inside keep running after this returns.
            return new List<FileSystemFolderViewModel> {GetOneDriveHierarchyAsync().Result};
        }

        private async Task<FileSystemFolderViewModel> GetOneDriveHierarchyAsync()
        {
            var requestHelper = _authManager.GetAuthenticatedRequestHelper();
            var graphResponse = await requestHelper.SendGetRequestAsync(Utilities.Endpoints.RootDriveEndpoint);
            if (!string.IsNullOrEmpty(graphResponse))
            {
                // The expandable flag from the parsed JSON decides whether the root's children are
                // requested at all.
                var rootFolder = OneDriveFile.CreateFileObjectFromJson(graphResponse, out bool expandable);

                // The root is always shown under a resource name, whatever name Graph returned.
                rootFolder.Name = Resources.RootFolderName;

                // by default, we expand the root folder and load its children
                if (expandable)
                {
                    var childrenCollection = await requestHelper.SendGetRequestAsync(Utilities.Endpoints.DriveChildrenByIdEndpoint(rootFolder.Id));
                    AddChildrenToFolder(rootFolder, childrenCollection);

                    // also load first level of children
                    rootFolder.Items?.Where(x => x.IsFolderType).Cast<OneDriveFile>().ToList().ForEach(LoadChildItemsAsync);
                }

                return rootFolder;
            }

            // handle request error
            var httpError = requestHelper.LastHttpResponseMessageError;
            // The error box is marshalled to the UI dispatcher because this code may resume off
            // the UI thread. The status, reason and body of the last failed response come from the
            // helper.
            Application.Current.Dispatcher.Invoke(() => ErrorMessageBox.ShowMessageBox(Resources.ErrorRetrievingDriveHierarchyHeader, Resources.ErrorRetrievingDriveHierarchy, $"StatusCode: {httpError?.StatusCode}\nReasonPhrase: {httpError?.ReasonPhrase}\nContent: {httpError?.Content.ReadAsStringAsync().Result}"));

            // return empty folder
            return new FileSystemFolderViewModel(null, null, FileSystemFolderViewModel.FileType.Folder, "0", null, null, null, false) { IsSelectable = false };
        }

        private void OnFolderSelectedOrExpanded(object sender, EventArgs args)
        {
            if (!(sender is OneDriveFile folder))
            {
                return;
            }

            // remove event to make sure it doesnt get called repeatedly
            folder.FolderSelected -= OnFolderSelectedOrExpanded;
            folder.FolderExpanded -= OnFolderSelectedOrExpanded;

            // in case the folder is still loading, wait until it's finished before checking for children folders
            if (folder.IsLoadingChildren)
            {
                // If the folder's own children are still loading, the work waits for
                // ChildrenLoaded so Items holds the real children and not the loading placeholder.
                folder.ChildrenLoaded += (o, a) =>
                {
                    HandleFolderSelection(folder);
                };
            }
            else
            {
                HandleFolderSelection(folder);
            }
        }

        private void HandleFolderSelection(OneDriveFile folder)
        {
            // Loads the next level for every child folder, and OfType skips items that are not
            // OneDriveFile.
            folder.Items.Where(x => x.IsFolderType).OfType<OneDriveFile>().ToList().ForEach(LoadChildItemsAsync);
        }

        /// <summary>
        /// Loads children items asynchronously for a folder
        /// </summary>
        /// <param name="folder"></param>
        private async void LoadChildItemsAsync(OneDriveFile folder)
        {
            // This flag is what OnFolderSelectedOrExpanded checks to decide whether to wait for
            // ChildrenLoaded.
            folder.IsLoadingChildren = true;

            // A file-typed entry showing the loading text stands in the tree while the request is
            // in flight.
            var placeholder = new OneDriveFile(Resources.LoadingFoldersTempString, "") {IsLoadingPlaceholder = true, Type = FileSystemFolderViewModel.FileType.File};
            folder.Items.Add(placeholder);

            var items = await _authManager.GetAuthenticatedRequestHelper().SendGetRequestAsync(Utilities.Endpoints.DriveChildrenByIdEndpoint(folder.Id));
            // The placeholder is removed even when the response is empty. In that case the folder
            // keeps its other items and ChildrenLoaded still fires, so waiting handlers are never
            // left hanging.
            folder.Items.Remove(placeholder);
            if (!string.IsNullOrEmpty(items))
            {
                AddChildrenToFolder(folder, items);
            }

            folder.IsLoadingChildren = false;
            folder.OnChildrenLoaded();
        }

        private void AddChildrenToFolder(OneDriveFile parent, string childrenJson)
        {
            if (parent == null || string.IsNullOrWhiteSpace(childrenJson))
            {
                return;
            }

            // Clearing happens before "value" is checked, so a response without that array leaves
            // the parent with no items.
            parent.Items.Clear();

            // Graph children responses hold their items in a "value" array, and each entry is
            // parsed on its own below.
            var jResults = JObject.Parse(childrenJson)["value"];
            if (jResults == null)
            {
                return;
            }

            foreach (var j in jResults)
            {
                var child = OneDriveFile.CreateFileObjectFromJson(j.ToString(), out bool expandable);
                // Children that fail to parse are skipped, and with _foldersOnly any non-folder
                // type is dropped.
                if (child != null && (!_foldersOnly || child.Type == FileSystemFolderViewModel.FileType.Folder))
                {
                    child.Parent = parent;
                    parent.Items.Add(child);

                    if (expandable)
                    {
                        // Only expandable children get the handlers, so leaf items never trigger
                        // further requests.
                        child.FolderSelected += OnFolderSelectedOrExpanded;
                        child.FolderExpanded += OnFolderSelectedOrExpanded;
                    }
                }
            }
        }

        /// <summary>
        /// Get a Graph file object by its identifier.
        /// </summary>
        /// <param name="fileId">Identifier for the file (should contain the driveId as well for delegated permissions).</param>
        /// <returns>The Graph file object.</returns>
        public async Task<OneDriveFile> GetFileInfoAsync(string fileId)
        {
            var graphResponse = await _authManager.GetAuthenticatedRequestHelper().SendGetRequestAsync(Utilities.Endpoints.DriveFileByIdEndpoint(fileId));

            if (!string.IsNullOrEmpty(graphResponse))
            {
                // Returns null when the request produced an empty response, and the expandable
                // flag is discarded.
                return OneDriveFile.CreateFileObjectFromJson(graphResponse, out _);
            }

            return null;
        }

        public async Task<bool> GetFolderExistsAsync(string folderId)
        {
            var graphResponse = await _authManager.GetAuthenticatedRequestHelper().SendGetRequestAsync(Utilities.Endpoints.DriveFileByIdEndpoint(folderId));

            // if no response, return false. otherwise check response type
            return !string.IsNullOrEmpty(graphResponse) && OneDriveFile.CreateFileObjectFromJson(graphResponse, out _).IsFolderType;
        }

        public async Task<OneDriveFile> GetFileByNameAsync(string folderId, string fileName)
        {
            // Looks the item up by name inside the given folder, and an empty response yields null
            // below.
            var graphResponse = await _authManager.GetAuthenticatedRequestHelper().SendGetRequestAsync(Utilities.Endpoints.DriveFileByNameEndpoint(folderId, fileName));

            if (!string.IsNullOrEmpty(graphResponse))
            {
                return OneDriveFile.CreateFileObjectFromJson(graphResponse, out _);
            }

            return null;
        }
    }
}
