/*
 * Does the host application's part and no more: loads the plug-in with a settings folder, prints its name and
 * modules, and runs its output on each file named on the command line.
 * Start: Host <settings folder> <file>...
 */
using OneDriveForBusiness;
using System;
using System.Linq;
using System.Threading;
using TechSmith.ExtensibilityFramework.Plugins;
using TechSmith.ExtensibilityFramework.Plugins.Output;

namespace Host
{
    internal class Program : IAppContextProvider, IPluginContext, IOutputListener
    {
        private readonly string _settingsDirectory;

        private Program(string settingsDirectory)
        {
            _settingsDirectory = settingsDirectory;
        }

        public IPluginContext PluginContext => this;

        public string GetSettingsDirectory(string moduleId) => _settingsDirectory;

        public IntPtr GetParentWindowHwnd() => IntPtr.Zero;

        public void ReportOutputProgress(int percent, int fileIndex) => Console.WriteLine($"progress: {percent}%");

        private static void Main(string[] args)
        {
            var host = new Program(args[0]);
            var plugin = new OneDriveForBusinessPlugin();
            var modules = plugin.Load(host).ToList();
            Console.WriteLine($"{plugin.Name}: {string.Join(", ", modules.Select(m => m.GetType().Name))}");

            var output = modules.OfType<TechSmithOutput>().First();
            foreach (var file in args.Skip(1))
            {
                foreach (var result in output.Output(new[] { new FileMetadata(file) }, host, CancellationToken.None).Result)
                {
                    Console.WriteLine($"{result.Result}: {result.Message} {result.ClipboardData}");
                }
            }
        }
    }
}
