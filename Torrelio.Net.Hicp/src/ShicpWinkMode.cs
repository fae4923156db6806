/*
 * Native wink modes; ShicpModule sends only Default.
 */
namespace Torrelio.Net.Hicp
{
    internal enum ShicpWinkMode
    {
        Default        
    }
}
