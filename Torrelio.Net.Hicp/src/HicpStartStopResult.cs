/*
 * Two-value outcome, where Error is 0 and Success is 1.
 */
namespace Torrelio.Net.Hicp
{
    public enum HicpStartStopResult
    {
        Error = 0,
        Success
    }
}
