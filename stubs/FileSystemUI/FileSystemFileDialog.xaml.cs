/*
 * Stand-in for FileSystemUI's file dialog: shows an IImportManager's drive hierarchy as a tree, and the items of the
 * selected folder beside it when files are shown. A save target is the selected folder; an open picks from the list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using FileSystemUI.Interfaces;
using FileSystemUI.ViewModels;

namespace FileSystemUI
{
    public partial class FileSystemFileDialog
    {
        public enum DialogMode { Open, SaveTarget }

        public enum FileDialogResult { Cancel, Ok }

        private readonly IImportManager _importManager;
        private readonly string _selectedFolderId;

        static FileSystemFileDialog()
        {
            // the drive items are loaded on other threads
            BindingOperations.CollectionRegistering += (s, e) => BindingOperations.EnableCollectionSynchronization(e.Collection, e.Collection);
        }

        public FileSystemFileDialog(IImportManager importManager, string userEmail, string selectedFolderId, bool showFiles)
        {
            InitializeComponent();
            _importManager = importManager;
            _selectedFolderId = selectedFolderId;
            UserLabel.Text = userEmail;
            FileList.Visibility = showFiles ? Visibility.Visible : Visibility.Collapsed;
        }

        public FileSystemFileDialogViewModel ViewModel { get; } = new FileSystemFileDialogViewModel();
        public FileDialogResult Result { get; private set; } = FileDialogResult.Cancel;
        public DialogMode FileDialogMode { get; set; }

        public SelectionMode FileSelectionMode
        {
            get => FileList.SelectionMode;
            set => FileList.SelectionMode = value;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // the hierarchy is fetched synchronously, so not on this thread
            var hierarchy = await Task.Run(() => _importManager.GetFullDriveHierarchy());
            var selected = Flatten(hierarchy).FirstOrDefault(x => x.Id == _selectedFolderId);
            if (selected != null)
            {
                selected.IsSelected = true;
            }

            FolderTree.ItemsSource = hierarchy;
        }

        private static IEnumerable<FileSystemFolderViewModel> Flatten(IEnumerable<FileSystemFolderViewModel> items) =>
            items.SelectMany(x => new[] { x }.Concat(Flatten(x.Items)));

        private void OnOk(object sender, RoutedEventArgs e)
        {
            ViewModel.SelectedItems.Clear();
            if (FileDialogMode == DialogMode.SaveTarget)
            {
                if (FolderTree.SelectedItem is FileSystemFolderViewModel folder && folder.IsFolderType && folder.IsSelectable)
                {
                    ViewModel.SelectedItems.Add(folder);
                }
            }
            else
            {
                ViewModel.SelectedItems.AddRange(FileList.SelectedItems.Cast<object>());
            }

            if (ViewModel.SelectedItems.Any())
            {
                Result = FileDialogResult.Ok;
                DialogResult = true;
            }
        }
    }
}
