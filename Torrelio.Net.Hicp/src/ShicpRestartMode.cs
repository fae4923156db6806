/*
 * Native restart timing; RestartMode.Default maps to Now.
 */
namespace Torrelio.Net.Hicp
{
    internal enum ShicpRestartMode
    {
        Now,
        Delayed,
    }
}
