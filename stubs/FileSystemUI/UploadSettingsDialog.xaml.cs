/*
 * Stand-in for FileSystemUI's upload settings dialog: a window bound to its UploadSettingsVm.
 */
using FileSystemUI.ViewModels;

namespace FileSystemUI
{
    public partial class UploadSettingsDialog
    {
        public UploadSettingsDialog(UploadSettingsVm viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
