using System;
using System.Linq;

namespace Launcher.Tasks
{
    /// <summary>Fetches an addon's files of the feed, each checked, into addons/&lt;name&gt;.</summary>
    internal class InstallAddonTask : Task
    {
        readonly Addon addon;

        public InstallAddonTask(Addon addon)
        {
            this.addon = addon;
        }

        protected override async System.Threading.Tasks.Task Run(Core core)
        {
            foreach (var file in core.Manifest.Files.Where(f => f.Path.StartsWith("addons/" + this.addon.Name + "/", StringComparison.OrdinalIgnoreCase)))
                await core.Fetch(file);
        }
    }
}
