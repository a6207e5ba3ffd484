using FileSystemUI.ViewModels;
using Newtonsoft.Json.Linq;
using System;

namespace OneDriveForBusiness.FileManagement
{
    /// <summary>
    /// A drive item of the user's OneDrive, a folder or a file, in the folder tree.
    /// </summary>
    internal class OneDriveFile : FileSystemFolderViewModel
    {
        public OneDriveFile(string name, string id)
            : base(name, id, FileType.File, null, null, null, null, false)
        {
        }

        public bool IsLoadingPlaceholder { get; set; }
        public bool IsLoadingChildren { get; set; }

        public event EventHandler ChildrenLoaded;

        public void OnChildrenLoaded()
        {
            ChildrenLoaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Makes a drive item from a Graph driveItem; a folder that has children is expandable.
        /// </summary>
        public static OneDriveFile CreateFileObjectFromJson(string json, out bool expandable)
        {
            var item = JObject.Parse(json);
            var folder = item["folder"];
            expandable = folder?.Value<int?>("childCount") > 0;

            return new OneDriveFile(item.Value<string>("name"), item.Value<string>("id"))
            {
                Type = folder != null ? FileType.Folder : FileType.File
            };
        }
    }
}
