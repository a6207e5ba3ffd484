/*
 * Stand-in for the output part of the host's plug-in SDK (TechSmith.ExtensibilityFramework).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TechSmith.ExtensibilityFramework.Plugins.Output
{
    public enum OutputThreadingMode { Background }

    public enum OutputResult { Success, Failed, Cancelled }

    public enum MenuItemOutputTiming { Immediate, ImmediateDisabled }

    public sealed class FileFormat
    {
        private static readonly List<FileFormat> All = new List<FileFormat>();
        public static readonly FileFormat Avi = new FileFormat(".avi"), M4v = new FileFormat(".m4v"), Mp4 = new FileFormat(".mp4"),
            Png = new FileFormat(".png"), Jpeg = new FileFormat(".jpg", ".jpeg"), Bmp = new FileFormat(".bmp"), Gif = new FileFormat(".gif"),
            Tiff = new FileFormat(".tif", ".tiff"), Pdf = new FileFormat(".pdf"), Html = new FileFormat(".html", ".htm"),
            Doc = new FileFormat(".doc"), Docx = new FileFormat(".docx"), Rtf = new FileFormat(".rtf"), Txt = new FileFormat(".txt"),
            Xlsx = new FileFormat(".xlsx"), Csv = new FileFormat(".csv"), Xls = new FileFormat(".xls"), Ppt = new FileFormat(".ppt"),
            Pptx = new FileFormat(".pptx");

        private readonly string[] _extensions;

        private FileFormat(params string[] extensions)
        {
            _extensions = extensions;
            All.Add(this);
        }

        public IEnumerable<string> GetExtensions() => _extensions;

        /// <summary>
        /// The format of a file by its extension, as the host finds it; null when it knows none.
        /// </summary>
        public static FileFormat FromExtension(string extension) =>
            All.FirstOrDefault(f => f._extensions.Contains(extension, StringComparer.OrdinalIgnoreCase));
    }

    public class FileMetadata
    {
        public FileMetadata(string filePath)
        {
            FilePath = filePath;
            FileSize = new FileInfo(filePath).Length;
            Format = FileFormat.FromExtension(Path.GetExtension(filePath));
        }

        public string FilePath { get; }
        public long FileSize { get; set; }
        public FileFormat Format { get; }
    }

    public interface IOutputListener
    {
        void ReportOutputProgress(int percent, int fileIndex);
    }

    public class OutputResultInfo
    {
        public OutputResult Result { get; set; }
        public string Message { get; set; }
        public string ClipboardData { get; set; }
        public string OutputLocation { get; set; }
        public Action OpenOutputDestinationAction { get; set; }
    }

    public interface IOutputMenuItem
    {
    }

    public class ButtonOutputMenuItem : IOutputMenuItem
    {
        public ButtonOutputMenuItem(string text, Action action, MenuItemOutputTiming timing)
        {
            Text = text;
            Action = action;
            Timing = timing;
        }

        public string Text { get; }
        public Action Action { get; }
        public MenuItemOutputTiming Timing { get; }
    }

    public class SeparatorOutputMenuItem : IOutputMenuItem
    {
    }

    public abstract class TechSmithOutput : FeatureModule
    {
        protected TechSmithOutput(TechSmithPlugin plugin, IAppContextProvider appContextProvider, string moduleId)
            : base(plugin, appContextProvider, moduleId)
        {
        }

        public abstract bool CanCancel { get; }
        public abstract bool CanReportProgress { get; }
        public abstract bool CanShowOptions { get; }
        public abstract bool CanOutputMultiple { get; }
        public abstract bool HasMenu { get; }
        public abstract OutputThreadingMode ThreadingMode { get; }
        public abstract IEnumerable<FileFormat> SupportedFileFormats { get; }

        public abstract void ShowOptions();
        public abstract List<IOutputMenuItem> GetMenu();

        protected abstract Task<IEnumerable<OutputResultInfo>> OutputAsync(IEnumerable<FileMetadata> files, IOutputListener listener, CancellationToken cancelToken);

        protected IEnumerable<OutputResultInfo> CancelledResult => new[] { new OutputResultInfo { Result = OutputResult.Cancelled } };

        protected IEnumerable<OutputResultInfo> FailedResult(string message) =>
            new[] { new OutputResultInfo { Result = OutputResult.Failed, Message = message } };

        /// <summary>
        /// The host's call that runs the output on the files of a capture.
        /// </summary>
        public Task<IEnumerable<OutputResultInfo>> Output(IEnumerable<FileMetadata> files, IOutputListener listener, CancellationToken cancelToken) =>
            OutputAsync(files, listener, cancelToken);
    }
}

namespace TechSmith.ExtensibilityFramework.Plugins.Import
{
    public abstract class TechSmithImport : FeatureModule
    {
        protected TechSmithImport(TechSmithPlugin plugin, IAppContextProvider appContextProvider, string moduleId)
            : base(plugin, appContextProvider, moduleId)
        {
        }

        /// <summary>
        /// Brings files into the host and returns their local paths.
        /// </summary>
        protected abstract Task<IEnumerable<string>> ImportAsync();

        /// <summary>
        /// The host's call that runs the import.
        /// </summary>
        public Task<IEnumerable<string>> Import() => ImportAsync();
    }
}
