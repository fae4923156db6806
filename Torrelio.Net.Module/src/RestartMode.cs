namespace Torrelio.Net.Module
{
    /// <summary>
    /// How a module is restarted.
    /// </summary>
    public enum RestartMode
    {
        Default,
        Delayed,
        Standard,
    }
}
