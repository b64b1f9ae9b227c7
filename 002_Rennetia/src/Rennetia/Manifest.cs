using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Launcher
{
    /// <summary>manifest.json of Rennetia's feed, in the shape of SelveRo's UpdateManifest.</summary>
    [DataContract]
    internal class Manifest
    {
        [DataMember]
        public List<ManifestFile> Files { get; set; }
    }

    [DataContract]
    internal class ManifestFile
    {
        [DataMember]
        public string Path { get; set; }

        [DataMember]
        public string Sha256 { get; set; }

        /// <summary>A plugin shown only after the Konami code on the Plugins tab.</summary>
        [DataMember]
        public bool Hidden { get; set; }
    }
}
