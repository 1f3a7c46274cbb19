/*
 * Treats every ArtFormat from Gif onward, in enum order, as an image.
 */
using nfo_viewer.Images;

namespace nfo_viewer;

internal static class ArtFormats
{
    public static bool IsImage(this ArtFormat format) => format >= ArtFormat.Gif;
}
