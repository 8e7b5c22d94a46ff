// Stand-in for the host program's contract assembly: the real one comes with the host that
// loads this plug-in.
namespace Common
{
    using System;
    using System.ComponentModel.Composition;

    /// <summary>
    /// MEF metadata that the host reads from an exported plug-in.
    /// </summary>
    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class PluginMetadataAttribute : Attribute
    {
        public PluginMetadataAttribute(string name, string version, string application, string description)
        {
            Name = name;
            Version = version;
            Application = application;
            Description = description;
        }

        public string Name { get; private set; }
        public string Version { get; private set; }
        public string Application { get; private set; }
        public string Description { get; private set; }
    }
}
