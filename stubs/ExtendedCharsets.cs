// Stand-in for IKVM's sun.nio.cs.ext.ExtendedCharsets, the charsets type that marcxml keeps alive for Saxon.
// IKVM is not served here; nothing else uses it.
namespace sun.nio.cs.ext
{
    /// <summary>
    /// Empty, unlike the real class, which provides charsets.
    /// </summary>
    public class ExtendedCharsets
    {
    }
}
