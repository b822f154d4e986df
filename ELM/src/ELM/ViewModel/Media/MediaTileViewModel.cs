using System;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Model.Media;
using ELM.Model.Media.Anim;
using ELM.Model.Media.Library;
using Application    = System.Windows.Application;
using ImageSource    = System.Windows.Media.ImageSource;

namespace ELM.ViewModel.Media;

/// <summary>
/// One tile in the media picker — the view-model behind a
/// <see cref="ELM.Model.Media.Library.MediaCatalogEntry"/>. Thumbnails are resolved lazily
/// from the model-side caches (so PNGs only decode for visible tiles; the gray variant
/// flips instantly via <see cref="Grayscale"/>).
/// </summary>
public partial class MediaTileViewModel : ObservableObject
{
    public MediaTileViewModel(ELM.Model.Media.Library.MediaCatalogEntry entry)
    {
        Entry = entry ?? throw new ArgumentNullException(nameof(entry));
    }
    public ELM.Model.Media.Library.MediaCatalogEntry Entry { get; }

    public string DisplayName      => Entry.DisplayName;
    public bool Is3D               => Entry.Is3D;
    public bool IsAudioReactive    => Entry.IsAudioReactive;
    public bool IsCustom           => Entry.IsCustom;
    public bool NeedsDialog        => Entry.NeedsDialog;

    public bool IsIcon => Entry.Kind == MediaEntryKind.Launcher || Entry.Kind == MediaEntryKind.FileDialog;

    [ObservableProperty]
    private bool _isSelected;

    private bool m_grayscale;

    public bool Grayscale
    {
        get => m_grayscale;
        set
        {
            if (m_grayscale == value) return;
            m_grayscale = value;
            OnPropertyChanged(nameof(Grayscale));
            // Only shader thumbnails have a gray variant, so other kinds skip the Thumbnail
            // notification.
            if (Entry.Kind == MediaEntryKind.Shader)
                OnPropertyChanged(nameof(Thumbnail));
        }
    }

    public ImageSource? Thumbnail
    {
        get
        {
            switch (Entry.Kind)
            {
                case MediaEntryKind.BasicAnimation:
                    // Animation and launcher thumbnails ignore Grayscale.
                    return animationThumbnail(Entry.AnimationType);
                case MediaEntryKind.Shader:
                    // Shader thumbnails come from the model-side cache, keyed by id and grayscale,
                    // at size 128.
                    return ShaderThumbnails.thumbnail(Entry.Id, m_grayscale, 128);
                default:
                    // Any kind other than animation or shader, including FileDialog, takes a
                    // launcher icon from LauncherTag.
                    return launcherIcon(Entry.LauncherTag);
            }
        }
    }

    /// <summary>
    /// Animation thumbnails are deterministic, so we cache one per EAnimation forever.
    /// </summary>
    private static readonly ConcurrentDictionary<AnimationMediaSource.EAnimation, ImageSource?> s_animationThumbnails
        = new();

    private static ImageSource? animationThumbnail(AnimationMediaSource.EAnimation type)
    {
        // GetOrAdd may run the factory more than once under contention, but only one result is
        // kept for each type.
        return s_animationThumbnails.GetOrAdd(type, t =>
        {
            try
            {
                var anim = AnimationMediaSource.animationFromType(t);
                var frame = AnimationMediaSource.thumbnailFor(anim, null);
                // A frozen image can be shared across threads and tiles; the CanFreeze check
                // avoids the exception Freeze throws otherwise.
                if (frame != null && frame.CanFreeze) frame.Freeze();
                return frame;
            }
            catch
            {
                // A failed render is cached as null, so that type never retries and its tile shows
                // no thumbnail.
                return null;
            }
        });
    }

    /// <summary>
    /// Launcher icons come from named application resources. Returns null when the tag has no
    /// key, there is no application, or the resource isn't found.
    /// </summary>
    private static ImageSource? launcherIcon(int tag)
    {
        string? key = resourceKeyForLauncher(tag);
        if (key == null) return null;

        Application? app = Application.Current;
        // Without a running Application, as in unit tests, there are no resources to look up.
        if (app == null) return null;

        // TryFindResource gives null when the key is absent, and the cast gives null if the
        // resource is not an ImageSource.
        return app.TryFindResource(key) as ImageSource;
    }

    /// <summary>Maps a launcher's tag value to its icon resource key.</summary>
    private static string? resourceKeyForLauncher(int tag) => tag switch
    {
        0  => "IconClockFg",
        1  => "IconMonitorFg",
        2  => "IconClockFg",
        4  => "IconUiFg",
        6  => "IconCellsFg",
        7  => "IconSoftwareFg",
        8  => "IconFolderFg",
        9  => "IconClockFg",
        10 => "IconPhotoFg",
        _  => null
    };

    /// <summary>
    /// Entry is never null once constructed; the null-conditional only adds caution.
    /// </summary>
    public override string ToString() => (IsSelected ? "(s) " : "") + Entry?.ToString();
}
