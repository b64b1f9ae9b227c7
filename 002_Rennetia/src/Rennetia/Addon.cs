using System;

namespace Launcher
{
    /// <summary>An addon of the feed (addons/&lt;Name&gt;/…) or of Rennetia's addons folder.</summary>
    internal class Addon
    {
        public Addon(string name)
        {
            this.Name = name;
        }

        public string Name { get; private set; }

        /// <summary>The addon's page in Rennetia's Lua repository.</summary>
        public Uri Uri
        {
            get
            {
                return new Uri("https://github.com/Rennetia/Lua/tree/dev/addons/" + this.Name);
            }
        }
    }
}
