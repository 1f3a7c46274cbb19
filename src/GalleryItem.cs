/*
 * One entry of the gallery list: the source it opens and the thumbnail shown for it. The
 * thumbnail arrives later from a background pass, so setting it raises change notification and
 * the list redraws the entry; a failed thumbnail leaves the image empty but still counts as tried.
 */
using System.ComponentModel;
using System.Windows.Media.Imaging;

namespace nfo_viewer;

internal sealed class GalleryItem(ArtSource source) : INotifyPropertyChanged
{
    public ArtSource Source { get; } = source;

    public BitmapSource? Thumbnail { get; private set; }

    /// <summary>True once a thumbnail pass has tried this entry, whether or not it succeeded.</summary>
    public bool ThumbnailAttempted { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void SetThumbnail(BitmapSource? image)
    {
        Thumbnail = image;
        ThumbnailAttempted = true;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Thumbnail)));
    }
}
