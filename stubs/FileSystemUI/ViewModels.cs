/*
 * Stand-in for the FileSystemUI file-dialog library, which can't be had: its import interface and view models.
 * These name no WPF type, so that the plug-in's drive items load where WPF doesn't run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using FileSystemUI.ViewModels;
using TechSmith.WPF;

namespace FileSystemUI.Interfaces
{
    public interface IImportManager
    {
        List<FileSystemFolderViewModel> GetFullDriveHierarchy();
    }
}

namespace FileSystemUI.ViewModels
{
    /// <summary>
    /// A folder or file in the dialog's tree.
    /// </summary>
    public class FileSystemFolderViewModel
    {
        public enum FileType { Folder, File }

        private bool _isSelected;
        private bool _isExpanded;

        public FileSystemFolderViewModel(string name, string id, FileType type, string size, string dateModified, string owner,
            FileSystemFolderViewModel parent, bool isExpanded)
        {
            Name = name;
            Id = id;
            Type = type;
            Size = size;
            DateModified = dateModified;
            Owner = owner;
            Parent = parent;
            _isExpanded = isExpanded;
        }

        public string Name { get; set; }
        public string Id { get; }
        public FileType Type { get; set; }
        public string Size { get; }
        public string DateModified { get; }
        public string Owner { get; }
        public FileSystemFolderViewModel Parent { get; set; }
        public ObservableCollection<FileSystemFolderViewModel> Items { get; } = new ObservableCollection<FileSystemFolderViewModel>();
        public bool IsSelectable { get; set; } = true;
        public bool IsFolderType => Type == FileType.Folder;

        public event EventHandler FolderSelected;
        public event EventHandler FolderExpanded;

        /// <summary>
        /// Set by the tree when it selects this item.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                if (value) FolderSelected?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Set by the tree when it expands this item.
        /// </summary>
        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                _isExpanded = value;
                if (value) FolderExpanded?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class FileSystemFileDialogViewModel
    {
        public List<object> SelectedItems { get; } = new List<object>();
    }

    /// <summary>
    /// The view model of the upload settings dialog: an output fills it and supplies its commands.
    /// </summary>
    public abstract class UploadSettingsVm : INotifyPropertyChanged
    {
        private string _fileName, _windowTitle, _okButtonText, _folderName;
        private bool _showFileNamePrompt, _promptForSettings, _doneLoadingFolders;

        public event PropertyChangedEventHandler PropertyChanged;

        public string FileName { get => _fileName; set => Set(ref _fileName, value); }
        public string WindowTitle { get => _windowTitle; set => Set(ref _windowTitle, value); }
        public string OkButtonText { get => _okButtonText; set => Set(ref _okButtonText, value); }
        public string FolderName { get => _folderName; set => Set(ref _folderName, value); }
        public bool ShowFileNamePrompt { get => _showFileNamePrompt; set => Set(ref _showFileNamePrompt, value); }
        public bool PromptForSettings { get => _promptForSettings; set => Set(ref _promptForSettings, value); }
        public bool DoneLoadingFolders { get => _doneLoadingFolders; set => Set(ref _doneLoadingFolders, value); }

        public abstract RelayCommand OkCommand { get; }
        public abstract RelayCommand CancelCommand { get; }
        public abstract RelayCommand SelectFolderCommand { get; }

        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
