/*
 * Presents one pool or decks row in one of three modes, fixed by the constructor: an editable
 * effect layer, a stage's base (shown through its most active media zone, else its first zone), or
 * a read-only mirror of a composite source's layer with an already resolved media slot. Getters
 * check read-only first, then base, then the layer, so one instance never mixes sources. Setters
 * ignore read-only entries, write straight into the model objects and raise change notifications
 * for every property derived from the changed value. Media-derived properties only re-read the
 * model when refreshMedia raises their notifications.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Model;
using ELM.Model.Media;
using static ELM.Model.StageMerger;

using Point = System.Windows.Point;

namespace ELM.ViewModel.Live
{
    // ObservableObject so the decks row can follow the media a zone is switched to without waiting for
    // an explicit rebind.
    public sealed class EffectLayerViewModel : ObservableObject
    {
        private readonly EffectLayer m_layer;
        private readonly Model.Stage m_baseStage;
        private readonly bool m_readOnly;
        private readonly MediaSlot m_readOnlySlot;
        // The layer this pool entry mirrors.
        private readonly CompositeMediaSource.LayerInfo m_readOnlyInfo;
        private bool m_isActive;

        /// <summary>
        /// Editable mode: m_baseStage stays null and m_readOnly false, so ShowLayerControls is true
        /// and every setter writes into this layer.
        /// </summary>
        public EffectLayerViewModel(EffectLayer layer) => m_layer = layer;

        /// <summary>
        /// Base mode: m_layer stays null, so Model returns null and the region, visibility and solo
        /// members fall back to their base answers.
        /// </summary>
        public EffectLayerViewModel(Model.Stage baseStage) => m_baseStage = baseStage;

        /// <summary>
        /// Read-only mode: values come from the snapshot and slot passed in, and no setter writes
        /// anything.
        /// </summary>
        public EffectLayerViewModel(CompositeMediaSource.LayerInfo info, MediaSlot resolvedSlot)
        {
            m_readOnly = true;
            m_readOnlyInfo = info;
            m_readOnlySlot = resolvedSlot;
        }

        public EffectLayer Model => m_layer;

        /// <summary>
        /// A read-only mirror can still count as base when the mirrored layer was the base, even
        /// though m_baseStage is null.
        /// </summary>
        public bool IsBase => m_baseStage != null || (m_readOnly && m_readOnlyInfo.IsBase);

        public bool IsReadOnly => m_readOnly;

        public bool ShowLayerControls => m_baseStage == null && !m_readOnly;

        public bool ShowBlendOpacityRow => !m_readOnly;

        /// <summary>
        /// The three intensity variants share one label, and any mode not listed falls back to its
        /// enum name, so a new mode still shows something readable.
        /// </summary>
        public static string LabelFor(EMergeMode mode) => mode switch
        {
            EMergeMode.overwrite => Localisation.L.LT_MergeOverwrite,
            EMergeMode.add => Localisation.L.LT_MergeAdd,
            EMergeMode.multiply => Localisation.L.LT_MergeMultiply,
            EMergeMode.lighten => Localisation.L.LT_MergeLighten,
            EMergeMode.screen => Localisation.L.LT_MergeScreen,
            EMergeMode.subtract => Localisation.L.LT_MergeSubtract,
            EMergeMode.darken => Localisation.L.LT_MergeDarken,
            EMergeMode.overlay => Localisation.L.LT_MergeOverlay,
            EMergeMode.difference => Localisation.L.LT_MergeDifference,
            EMergeMode.blackkey => Localisation.L.LT_MergeBlackKey,
            EMergeMode.intensity or EMergeMode.intensityCrossFade or EMergeMode.intensityWhiteFade => Localisation.L.LT_MergeIntensity,
            _ => mode.ToString(),
        };

        public string Name
        {
            get
            {
                if (m_readOnly)
                    return m_readOnlySlot?.Source?.Name ?? Localisation.L.Live_Undefined;
                if (IsBase)
                {
                    // With no active zone the first zone is used; if both are null, or the zone
                    // has no media source, the base shows the generic base label.
                    MediaZone zone = m_baseStage.MostActiveZone ?? m_baseStage.MediaZone1;
                    return zone?.Media?.Source?.Name ?? Localisation.L.Stages_Base;
                }
                // A layer's pool title is its media name; an empty layer shows its user-set name, which the
                // decks can rename inline.
                return m_layer.Media?.Source?.Name ?? m_layer.Name;
            }
            set
            {
                // Base and read-only names are derived from media and cannot be set. The
                // notification is raised even when the name is unchanged. While the layer has
                // media the getter still returns the media name, so the new name only shows once
                // the media is cleared.
                if (!IsBase && !m_readOnly)
                {
                    m_layer.Name = value;
                    OnPropertyChanged();
                }
            }
        }

        // The blend-mode choices the per-layer dropdown offers.
        public IReadOnlyList<BlendModeOption> AvailableBlendModes
        {
            get
            {
                // Linear scan of the five curated options. For example, if the layer uses overlay,
                // no option matches, and the dropdown gets a new six-entry list ending with
                // overlay, labelled by LabelFor.
                EMergeMode current = BlendMode;
                bool known = false;
                foreach (BlendModeOption o in CuratedBlendModes)
                {
                    if (o.Mode == current)
                    {
                        known = true;
                        break;
                    }
                }
                if (known)
                    return CuratedBlendModes;
                // Keep an uncommon mode selectable so the dropdown never silently switches it on display.
                return new List<BlendModeOption>(CuratedBlendModes)
                {
                    new BlendModeOption(current, LabelFor(current)),
                };
            }
        }

        /// <summary>
        /// Array order is the order the dropdown lists the options.
        /// </summary>
        private static readonly BlendModeOption[] CuratedBlendModes =
        {
            new BlendModeOption(EMergeMode.overwrite, Localisation.L.LT_BlendOverwrite),
            new BlendModeOption(EMergeMode.add, Localisation.L.LT_BlendAdditive),
            new BlendModeOption(EMergeMode.multiply, Localisation.L.LT_BlendMultiply),
            new BlendModeOption(EMergeMode.lighten, Localisation.L.LT_BlendLighten),
            new BlendModeOption(EMergeMode.screen, Localisation.L.LT_BlendScreen),
        };

        public EMergeMode BlendMode
        {
            // The base always reports overwrite, and the setter below refuses to change it.
            get => m_readOnly ? m_readOnlyInfo.Blend
                              : IsBase ? EMergeMode.overwrite
                              : m_layer.BlendMode;
            set
            {
                // Returning early on an equal value avoids a redundant notification each time the
                // dropdown echoes back the current selection.
                if (m_readOnly || IsBase || m_layer.BlendMode == value)
                    return;
                m_layer.BlendMode = value;
                OnPropertyChanged();
            }
        }

        public double Opacity
        {
            // The base's opacity lives on the stage itself rather than on a layer.
            get => m_readOnly ? m_readOnlyInfo.Opacity : IsBase ? m_baseStage.Opacity : m_layer.Opacity;
            set
            {
                if (m_readOnly)
                    return;
                if (IsBase)
                {
                    if (m_baseStage.Opacity != value)
                    {
                        m_baseStage.Opacity = value;
                        // OpacityPercent is computed from Opacity, so both are raised together or
                        // the percentage label would go stale.
                        OnPropertyChanged(nameof(Opacity));
                        OnPropertyChanged(nameof(OpacityPercent));
                    }
                    return;
                }
                if (m_layer.Opacity == value)
                    return;
                m_layer.Opacity = value;
                OnPropertyChanged(nameof(Opacity));
                OnPropertyChanged(nameof(OpacityPercent));
            }
        }

        /// <summary>
        /// Truncates rather than rounds: an opacity of 0.456 becomes 45 followed by the localised
        /// percent suffix.
        /// </summary>
        public string OpacityPercent => ((int)(Opacity * 100)).ToString(CultureInfo.CurrentCulture) + Localisation.L.LT_PercentSuffix;

        // The curated layer rectangles the per-layer region row offers; a "custom" override (beyond these
        // presets) still displays as Full.
        public static IReadOnlyList<ELayerRegion> Regions { get; } = new ELayerRegion[]
        {
            ELayerRegion.Full, ELayerRegion.Left, ELayerRegion.Right, ELayerRegion.Top, ELayerRegion.Bottom,
        };

        public IReadOnlyList<ELayerRegion> AvailableRegions => Regions;

        public ELayerRegion Region
        {
            get
            {
                // A layer without a region override, like base and read-only entries, reads as
                // Full.
                if (IsBase || m_readOnly || m_layer == null || !m_layer.HasRegion)
                    return ELayerRegion.Full;
                // The checks run in this order with small tolerances, so the first match wins. X
                // 0, Y 0, W 0.5, H 1 reads Left; a quarter at X 0, Y 0, W 0.5, H 0.5 also reads
                // Left. A narrowed rectangle with X between 0.0001 and 0.4999 fails both width
                // checks and can only match Top, Bottom or Full.
                if (m_layer.RegionW < 0.9999 && m_layer.RegionX < 0.0001) return ELayerRegion.Left;
                if (m_layer.RegionW < 0.9999 && m_layer.RegionX > 0.4999) return ELayerRegion.Right;
                if (m_layer.RegionH < 0.9999 && m_layer.RegionY < 0.0001) return ELayerRegion.Top;
                if (m_layer.RegionH < 0.9999 && m_layer.RegionY > 0.4999) return ELayerRegion.Bottom;
                return ELayerRegion.Full;
            }
            set
            {
                if (IsBase || m_readOnly || m_layer == null)
                    return;
                // Full and any unlisted value both reset the rectangle to the whole area, which
                // the getter then reads back as Full.
                switch (value)
                {
                    case ELayerRegion.Left:   setRegion(0.0, 0.0, 0.5, 1.0); break;
                    case ELayerRegion.Right:  setRegion(0.5, 0.0, 0.5, 1.0); break;
                    case ELayerRegion.Top:    setRegion(0.0, 0.0, 1.0, 0.5); break;
                    case ELayerRegion.Bottom: setRegion(0.0, 0.5, 1.0, 0.5); break;
                    default:                  setRegion(0.0, 0.0, 1.0, 1.0); break;
                }
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Writes all four coordinates, so a preset fully replaces any earlier custom rectangle.
        /// </summary>
        private void setRegion(double x, double y, double w, double h)
        {
            m_layer.RegionX = x; m_layer.RegionY = y;
            m_layer.RegionW = w; m_layer.RegionH = h;
        }

        // Per-layer visibility and solo (only soloed layers render).
        public bool IsEnabled
        {
            // Base and read-only entries always report visible, and the setter leaves them
            // unchanged.
            get => IsBase || m_readOnly || m_layer == null || m_layer.IsEnabled;
            set
            {
                if (IsBase || m_readOnly || m_layer == null || m_layer.IsEnabled == value)
                    return;
                m_layer.IsEnabled = value;
                OnPropertyChanged();
                // IsHidden reads the same model flag, so its binding must be told about the change
                // as well.
                OnPropertyChanged(nameof(IsHidden));
            }
        }

        // "H" (hidden) bypass flag: the inverse of IsEnabled, surfaced separately so the pool strip can show a
        // dedicated "H" column with its own tooltip and visual state.
        public bool IsHidden
        {
            // False for base and read-only entries, which keeps it the exact inverse of IsEnabled
            // in every mode.
            get => !IsBase && !m_readOnly && m_layer != null && !m_layer.IsEnabled;
            set
            {
                if (IsBase || m_readOnly || m_layer == null)
                    return;
                bool newIsEnabled = !value;
                if (m_layer.IsEnabled == newIsEnabled)
                    return;
                m_layer.IsEnabled = newIsEnabled;
                OnPropertyChanged();
                // Mirrors the IsEnabled setter so the two columns stay in step whichever one the
                // user toggles.
                OnPropertyChanged(nameof(IsEnabled));
            }
        }

        public bool IsSolo
        {
            // Base and read-only entries can never be soloed.
            get => !IsBase && !m_readOnly && m_layer != null && m_layer.IsSolo;
            set
            {
                if (IsBase || m_readOnly || m_layer == null || m_layer.IsSolo == value)
                    return;
                m_layer.IsSolo = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// View-only state held on this object and never written to the model; read-only mirrors
        /// refuse to become active.
        /// </summary>
        public bool IsActive
        {
            get => m_isActive;
            set
            {
                if (m_readOnly || m_isActive == value)
                    return;
                m_isActive = value;
                OnPropertyChanged();
            }
        }

        public BitmapSource Thumbnail
        {
            get
            {
                // Uses the same zone fallback as Name, so the thumbnail and title describe the
                // same media.
                if (m_readOnly)
                    return m_readOnlySlot?.Thumbnail;
                if (IsBase)
                {
                    MediaZone zone = m_baseStage.MostActiveZone ?? m_baseStage.MediaZone1;
                    return zone?.Media?.Source?.Thumbnail;
                }
                return m_layer.Media?.Source?.Thumbnail;
            }
        }

        public bool HasMedia
        {
            get
            {
                // Read-only mode tests the resolved slot, so an unresolved slot reads as having no
                // media.
                if (m_readOnly)
                    return m_readOnlySlot?.Source != null;
                if (IsBase)
                {
                    MediaZone zone = m_baseStage.MostActiveZone ?? m_baseStage.MediaZone1;
                    return zone?.Media?.Source != null;
                }
                return m_layer.Media?.Source != null;
            }
        }

        /// <summary>
        /// Thumbnail, HasMedia and Name compute from the model on each read but raise no
        /// notifications on their own, so the owner calls this after a layer or zone switches
        /// media.
        /// </summary>
        public void refreshMedia()
        {
            OnPropertyChanged(nameof(Thumbnail));
            OnPropertyChanged(nameof(HasMedia));
            OnPropertyChanged(nameof(Name));
        }

        /// <summary>
        /// Immutable pairing of a merge mode with its dropdown label.
        /// </summary>
        public sealed class BlendModeOption
        {
            public BlendModeOption(EMergeMode mode, string label)
            {
                Mode = mode;
                Label = label;
            }

            public EMergeMode Mode { get; }
            public string Label { get; }
        }

        // The curated set of composition rectangles a layer can be cropped to.
        public enum ELayerRegion
        {
            Full,
            Left,
            Right,
            Top,
            Bottom,
        }
    }
}
