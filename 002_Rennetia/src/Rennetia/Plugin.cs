namespace Launcher
{
    /// <summary>A plugins/&lt;Name&gt;.dll of the feed.</summary>
    internal class Plugin
    {
        public Plugin(string name, bool hidden)
        {
            this.Name = name;
            this.Hidden = hidden;
        }

        public string Name { get; private set; }

        public bool Hidden { get; private set; }
    }
}
