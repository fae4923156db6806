/*
 * Two outcomes; OK comes first, so default(AtMessageResult) is OK.
 */
namespace Torrelio.Net.At
{
    internal enum AtMessageResult
    {
        OK,
        Error,
    }
}
