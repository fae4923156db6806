namespace Torrelio.Net.Module
{
    /// <summary>
    /// One named version of a module.
    /// </summary>
    public class VersionInfo
    {
        public VersionInfo(string name, string label)
        {
            Name = name;
            Label = label;
        }

        /// <summary>
        /// Gets what the version is of.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets the version text.
        /// </summary>
        public string Label { get; }
    }
}
