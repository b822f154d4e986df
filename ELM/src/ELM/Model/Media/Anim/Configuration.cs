/*
 * Holds the adjustable parameters of one animation or media source as observable property objects,
 * each with an enabled flag, and stores them as XML attributes and child nodes. The constructor
 * builds every built-in property disabled, and callers enable and configure the ones they use.
 * save writes each enabled built-in property and every ISF parameter except events. load reads
 * each attribute back, passing the current value as the fallback, so a missing attribute leaves
 * that value unchanged. saveAsDefault keeps a copy of the save output as a string, and reset
 * replays it through loadWithCrossfade; evaluate must then be called repeatedly for those fades to
 * advance.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Xml;
using System.Windows.Media;
using System.ComponentModel;
using System.Collections.Generic;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Model.Media.GLSL.Isf;
using ELM.Model.Threading;
using ELM.View;

namespace ELM.Model.Media.Anim;

public class Configuration : IDisposable
{
    /// <summary>
    /// save writes these member names as text through ToString, and load parses them back, so
    /// renaming a member changes both what is written and what existing saves can be read as.
    /// </summary>
    public enum EColorMode { normal, grayscale, invert };
    public enum EDirection { none, right, left, up, down, both, random, rotate };
    public enum EShape { none, square, circle, triangle, diamond };
    public enum ETileMode { none, repeat, mirror, clip };

    public IntProperty NbItems { get; set; }
    public IntProperty NbItems2 { get; set; }
    public IntProperty NbItems3 { get; set; }
    public DoubleProperty Size1 { get; set; }
    public DoubleProperty Size2 { get; set; }
    public DoubleProperty Size3 { get; set; }
    public DoubleProperty Size4 { get; set; }
    public DoubleProperty Size5 { get; set; }
    public DoubleProperty Size6 { get; set; }
    public DoubleProperty Size7 { get; set; }
    public DoubleProperty Rotation { get; set; }
    public DoubleProperty Speed { get; set; }
    public DoubleProperty TimeOffset { get; set; }

    /// <summary>
    /// Enumerated fresh on every access, so the result reflects IsEnabled at that moment. The order
    /// is fixed: the ten built-in doubles, then the enabled ISF float parameters. loadWithCrossfade
    /// and evaluate both walk this sequence, so only the properties it yields can crossfade or
    /// advance.
    /// </summary>
    public IEnumerable<DoubleProperty> SizeProperties
    {
        get
        {
            if (Size1.IsEnabled)
                yield return Size1;
            if (Size2.IsEnabled)
                yield return Size2;
            if (Size3.IsEnabled)
                yield return Size3;
            if (Size4.IsEnabled)
                yield return Size4;
            if (Size5.IsEnabled)
                yield return Size5;
            if (Size6.IsEnabled)
                yield return Size6;
            if (Size7.IsEnabled)
                yield return Size7;
            if (Rotation.IsEnabled)
                yield return Rotation;
            if (Speed.IsEnabled)
                yield return Speed;
            if (TimeOffset.IsEnabled)
                yield return TimeOffset;
            foreach (var p in IsfParams)
                if (p is IsfFloatParameter fp && fp.Property.IsEnabled)
                    yield return fp.Property;
        }
    }

    /// <summary>
    /// Typed as ObservableObject because it mixes IntProperty and DoubleProperty entries. The order
    /// is the three enabled counts, then everything SizeProperties yields (ISF floats included),
    /// and then the enabled ISF ints last.
    /// </summary>
    public IEnumerable<ObservableObject> NumberProperties
    {
        get
        {
            if (NbItems.IsEnabled)
                yield return NbItems;
            if (NbItems2.IsEnabled)
                yield return NbItems2;
            if (NbItems3.IsEnabled)
                yield return NbItems3;
            foreach (var p in SizeProperties)
                yield return p;
            foreach (var p in IsfParams)
                if (p is IsfIntParameter ip && ip.Property.IsEnabled)
                    yield return ip.Property;
        }
    }

    /// <summary>
    /// Declared as the base type, but the constructor assigns a BoolProperty, so assignments are
    /// stored without any range check.
    /// </summary>
    public NumberProperty<bool> Toggle1 { get; set; }
    public NumberProperty<bool> Toggle2 { get; set; }
    public BoolProperty TempoSync { get; set; }
    public DoubleProperty TempoSyncDivider { get; set; }
    /// <summary>
    /// Every load overwrites this with the raw tempo_sync_divider attribute, read before
    /// TempoSyncDivider restrains it. If a saved divider of 32 is loaded, for example, this keeps
    /// 32 while TempoSyncDivider.Value holds the clamped result.
    /// </summary>
    public double? LegacyTempoDivider { get; set; }
    public ChoiceProperty<EDirection> Direction { get; set; }
    public ChoiceProperty<EShape> Shape { get; set; }
    public ChoiceProperty<EColorMode> ColorMode { get; set; }
    public ChoiceProperty<ETileMode> TileX { get; set; }
    public ChoiceProperty<ETileMode> TileY { get; set; }
    public ListProperty<AnimationColor> Colors { get; set; }
    public GenericProperty<string> Text { get; set; }
    /// <summary>
    /// Get-only and filled by the owner. load matches saved values to these entries by Name and
    /// stops at the first match, so when two parameters share a name, only the earlier one receives
    /// the saved value.
    /// </summary>
    public ObservableCollection<IIsfParameter> IsfParams { get; } = new();
    public bool HasIsfParams => IsfParams.Count > 0;
    /// <summary>
    /// These are the ISF kinds that are not plain numbers. Float and int parameters are exposed
    /// through SizeProperties and NumberProperties instead, so those two kinds never appear here.
    /// </summary>
    public IEnumerable<IIsfParameter> IsfComplexParams =>
        IsfParams.Where(a => a is IsfColorParameter or IsfPoint2DParameter or IsfBoolParameter or IsfEventParameter);
    public GenericProperty<string> FontFamily { get; set; }

    /// <summary>
    /// Builds a new array on each access. FontFamily starts on the first entry.
    /// </summary>
    public static string[] Fonts => new[] { "Arial", "Calibri", "Comic Sans MS", "Courier New", "Times New Roman", "Garamond", "Tahoma", "Impact", "Verdana", "Wingdings" };

    // Whether this animation exposes any user-tweakable configuration.
    public bool IsConfigurable =>
        NbItems.IsEnabled || NbItems2.IsEnabled || NbItems3.IsEnabled ||
        SizeProperties.Any(a => a.IsEnabled) ||
        Toggle1.IsEnabled || Toggle2.IsEnabled ||
        Direction.IsEnabled || Shape.IsEnabled || ColorMode.IsEnabled || Colors.IsEnabled || Text.IsEnabled ||
        IsfParams.Count > 0;

    public int MaxWidthOrHeight { get; set; }
    public bool NoWidth { get; set; }
    public bool NoHeight { get; set; }
    public bool ApplyFirstColorToThumbnail { get; set; }

    /// <summary>
    /// Everything starts disabled: each animation or source enables what it uses, and save, load
    /// and IsConfigurable read every property, so none may be null.
    /// </summary>
    public Configuration()
    {
        // Counts and sizes are replaced by the animations that use them. These stand-ins do not
        // clamp, so a copy made by saving and loading into a fresh Configuration (the thumbnail
        // render in AnimationMediaSource) keeps the saved values.
        NbItems = new IntProperty() { Min = int.MinValue, Max = int.MaxValue, DefaultValue = 0, IsEnabled = false };
        NbItems2 = new IntProperty() { Min = int.MinValue, Max = int.MaxValue, DefaultValue = 0, IsEnabled = false };
        NbItems3 = new IntProperty() { Min = int.MinValue, Max = int.MaxValue, DefaultValue = 0, IsEnabled = false };
        // Min and Max come before DefaultValue in these initializers because the DefaultValue
        // setter also assigns Value, which passes through restrainValue using whatever range is
        // set at that moment.
        Size1 = new DoubleProperty() { Min = double.MinValue, Max = double.MaxValue, DefaultValue = 0, IsEnabled = false };
        Size2 = new DoubleProperty() { Min = double.MinValue, Max = double.MaxValue, DefaultValue = 0, IsEnabled = false };
        Size3 = new DoubleProperty() { Min = double.MinValue, Max = double.MaxValue, DefaultValue = 0, IsEnabled = false };
        Size4 = new DoubleProperty() { Min = double.MinValue, Max = double.MaxValue, DefaultValue = 0, IsEnabled = false };
        Size5 = new DoubleProperty() { Min = double.MinValue, Max = double.MaxValue, DefaultValue = 0, IsEnabled = false };
        Size6 = new DoubleProperty() { Min = double.MinValue, Max = double.MaxValue, DefaultValue = 0, IsEnabled = false };
        Size7 = new DoubleProperty() { Min = double.MinValue, Max = double.MaxValue, DefaultValue = 0, IsEnabled = false };
        // Degrees for the text's RotateTransform, 0 being no turn.
        Rotation = new DoubleProperty() { DisplayName = new LocalizedString("Rotation", "Rotation"), Min = -180, Max = 180, DefaultValue = 0, IsEnabled = false };
        // A play-rate multiplier: 1 is normal speed and 0 holds the frame (VideoMediaSource
        // scrubs with the time offset then); 10 is the cap OSC and HTTP put on stage speed.
        Speed = new DoubleProperty() { DisplayName = new LocalizedString("Speed", "Speed"), Min = 0, Max = 10, DefaultValue = 1, IsEnabled = false };
        // Seconds from the start. The owner sets Max to the media's length, video and GIF sources
        // only after their saved offset is loaded, so until then it has no upper bound.
        TimeOffset = new DoubleProperty() { DisplayName = new LocalizedString("Time Offset", "Time Offset"), Min = 0, Max = double.MaxValue, DefaultValue = 0, IsEnabled = false };
        // Bool properties have no DefaultValue, so they start at false.
        Toggle1 = new BoolProperty() { DisplayName = new LocalizedString("Toggle 1", "Toggle 1"), IsEnabled = false };
        Toggle2 = new BoolProperty() { DisplayName = new LocalizedString("Toggle 2", "Toggle 2"), IsEnabled = false };
        // save writes tempo_sync_divider only when TempoSync is enabled and never consults
        // TempoSyncDivider.IsEnabled, so the divider is persisted together with the toggle.
        TempoSync = new BoolProperty() { DisplayName = new LocalizedString("Tempo Sync", "Tempo Sync"), IsEnabled = false };
        // How many of the shader's tempo periods pass per beat, 1 by default; the range reaches
        // the tap tempo divider's 16 both ways, so migrated legacy dividers are rarely clamped.
        TempoSyncDivider = new DoubleProperty() { DisplayName = new LocalizedString("Tempo Sync Divider", "Tempo Sync Divider"), Min = 1.0 / 16, Max = 16, DefaultValue = 1, IsEnabled = false };
        // Choices offer every member until a caller narrows them, and start on the one that
        // changes nothing.
        Direction = new ChoiceProperty<EDirection>() { DisplayName = new LocalizedString("Direction", "Direction"), Values = Enum.GetValues<EDirection>().ToLocalized(), Value = EDirection.none, IsEnabled = false };
        Shape = new ChoiceProperty<EShape>() { DisplayName = new LocalizedString("Shape", "Shape"), Values = Enum.GetValues<EShape>().ToLocalized(), Value = EShape.none, IsEnabled = false };
        ColorMode = new ChoiceProperty<EColorMode>() { DisplayName = new LocalizedString("Color Mode", "Color Mode"), Values = Enum.GetValues<EColorMode>().ToLocalized(), Value = EColorMode.normal, IsEnabled = false };
        TileX = new ChoiceProperty<ETileMode>() { DisplayName = new LocalizedString("Tile X", "Tile X"), Values = Enum.GetValues<ETileMode>().ToLocalized(), Value = ETileMode.none, IsEnabled = false };
        TileY = new ChoiceProperty<ETileMode>() { DisplayName = new LocalizedString("Tile Y", "Tile Y"), Values = Enum.GetValues<ETileMode>().ToLocalized(), Value = ETileMode.none, IsEnabled = false };
        // Empty: every caller that enables the colours fills them.
        Colors = new ListProperty<AnimationColor>() { DisplayName = new LocalizedString("Colors", "Colors"), IsEnabled = false };
        Text = new GenericProperty<string>() { DisplayName = new LocalizedString("Text", "Text"), Value = "", IsEnabled = false };
        // Fonts builds a new array on each access, so this reads the first name from a fresh copy.
        FontFamily = new GenericProperty<string>() { DisplayName = new LocalizedString("Font", "Font"), Value = Fonts[0], IsEnabled = false };
    }

    /// <summary>
    /// Shared base of the bool, double and int properties. Every write goes through
    /// setValueInternal, and each subclass supplies its own clamping through restrainValue.
    /// </summary>
    public abstract class NumberProperty<T> : ObservableObject
    {
        public LocalizedString DisplayName { get; set; }
        public virtual T Value { get => m_value; set => setValueInternal(value); }

        /// <summary>
        /// The equality test uses the unclamped input. Assigning 15 to a property already at its
        /// Max of 10 therefore stores 10 again and still raises PropertyChanged.
        /// </summary>
        protected virtual void setValueInternal(T value)
        {
            if (m_value.Equals(value))
                return;
            value = restrainValue(value);
            m_value = value;
            OnPropertyChanged(nameof(Value));
        }

        public T Min { get; set; }
        public T Max { get; set; }
        public bool IsEnabled { get; set; } = true;
        public bool NeedToUpdateThumbnail { get; set; }
        /// <summary>
        /// Tests the runtime type of Value, so DoubleProperty shows 2 decimals with steps of 0.01
        /// and 0.1, while int and bool properties show 0 decimals with steps of 1 and 5.
        /// </summary>
        public int DisplayDecimalPlaces => Value is double ? 2 : 0;
        public double DisplaySmallIncrement => Value is double ? 0.01 : 1;
        public double DisplayLargeIncrement => Value is double ? 0.1 : 5;

        /// <summary>
        /// The base does nothing; only DoubleProperty overrides this to advance a running
        /// crossfade.
        /// </summary>
        public virtual void evaluate()
        {
        }

        protected abstract T restrainValue(T value);

        public bool IsNotRemotelyControlled => !IsRemotelyControlled;
        /// <summary>
        /// Both names are raised so that bindings to IsNotRemotelyControlled update as well. While
        /// this is true, DoubleProperty ignores an armed crossfade and evaluate stops writing fade
        /// values.
        /// </summary>
        public bool IsRemotelyControlled
        {
            get => m_IsRemotelyControlled;
            set
            {
                if (m_IsRemotelyControlled == value)
                    return;
                m_IsRemotelyControlled = value;
                OnPropertyChanged(nameof(IsRemotelyControlled));
                OnPropertyChanged(nameof(IsNotRemotelyControlled));
            }
        }
        private bool m_IsRemotelyControlled;
        private string m_remoteName = "";
        public string RemoteName
        {
            get => m_remoteName;
            set
            {
                if (m_remoteName == value)
                    return;
                m_remoteName = value;
                OnPropertyChanged(nameof(RemoteName));
            }
        }
        private T m_value;
    }

    /// <summary>
    /// A bool has no range to enforce, so values are stored as given.
    /// </summary>
    public class BoolProperty : NumberProperty<bool>
    {
        protected override bool restrainValue(bool value) => value;
    }

    public class DoubleProperty : NumberProperty<double>
    {
        /// <summary>
        /// double.MinValue in the backing field means no default was set, and the getter then
        /// returns the midpoint of the range: Min -180 and Max 180 give 0, and Min 0 and Max 10
        /// give 5. The setter goes through the overridden Value, so if CrossfadeNextValue is armed,
        /// setting a default starts a fade instead of jumping.
        /// </summary>
        public double DefaultValue
        {
            get { return m_defaultValue == double.MinValue ? (Max - Min) / 2 + Min : m_defaultValue; }
            set { m_defaultValue = value; Value = value; }
        }

        /// <summary>
        /// A one-shot flag: the next assignment to Value clears it and fades instead of setting the
        /// value directly.
        /// </summary>
        public bool CrossfadeNextValue { get; set; } = false;
        /// <summary>
        /// Forwarded to the crossfader, which keeps the duration and curve for the next fade.
        /// </summary>
        public int CrossfadeMs
        {
            get => m_crossFader.CrossfadeMs;
            set => m_crossFader.CrossfadeMs = value;
        }
        public PositionTransformer.ETransform CrossfadePositionTransform
        {
            get => m_crossFader.PositionTransform;
            set => m_crossFader.PositionTransform = value;
        }

        /// <summary>
        /// Writes the crossfader's current output through setValueInternal rather than through
        /// Value, because the Value setter would stop the fade it is reading from. Under remote
        /// control, nothing is written.
        /// </summary>
        public override void evaluate()
        {
            if(m_crossFader.IsFading) {
                if(!IsRemotelyControlled)
                    setValueInternal(m_crossFader.evaluate());
            }
        }

        /// <summary>
        /// When armed, the setter starts a fade from the current Value to the new target and leaves
        /// Value unchanged for now; the repeated evaluate calls then move it. Otherwise a plain
        /// assignment cancels any running fade, passing the target to stop, and then stores the
        /// value at once.
        /// </summary>
        public override double Value
        {
            get => base.Value;
            set
            {
                if (CrossfadeNextValue && !IsRemotelyControlled)
                {
                    CrossfadeNextValue = false;
                    m_crossFader.crossfade(Value, value, false);
                } else {
                    if(m_crossFader.IsFading)
                        m_crossFader.stop(value);
                    setValueInternal(value);
                }
            }
        }

        /// <summary>
        /// Sets the fade curve used when no caller chooses one; loadWithCrossfade replaces it.
        /// </summary>
        public DoubleProperty()
        {
            m_crossFader.PositionTransform = PositionTransformer.ETransform.replaceGlitch;
        }

        protected override double restrainValue(double value) => Constants.restrainValue(value, Min, Max);

        /// <summary>
        /// double.MinValue is the marker for an unset default, which DefaultValue reads as a
        /// request for the midpoint.
        /// </summary>
        private double m_defaultValue = double.MinValue;
        private NumericCrossfader m_crossFader = new NumericCrossfader();
    }

    public class IntProperty : NumberProperty<int>
    {
        /// <summary>
        /// Same rule as the double version, but with integer division: Min 1 and Max 10 give (10 -
        /// 1) / 2 + 1 = 5.
        /// </summary>
        public int DefaultValue
        {
            get { return m_defaultValue == int.MinValue ? (Max - Min) / 2 + Min : m_defaultValue; }
            set { m_defaultValue = value; Value = value; }
        }
        /// <summary>
        /// Checks the lower bound first, so Min wins if a caller sets Min above Max.
        /// </summary>
        protected override int restrainValue(int value)
        {
            if (value < Min)
                return Min;
            if (value > Max)
                return Max;
            return value;
        }
        private int m_defaultValue = int.MinValue;
    }

    /// <summary>
    /// Holds a value with no range. When the stored value is null, any assignment, null included,
    /// stores it and raises PropertyChanged.
    /// </summary>
    public class GenericProperty<T> : ObservableObject
    {
        public LocalizedString DisplayName { get; set; }
        public T Value
        {
            get => m_value;
            set
            {
                if ((m_value != null) && m_value.Equals(value))
                    return;
                m_value = value;
                OnPropertyChanged(nameof(Value));
            }
        }
        public bool IsEnabled { get; set; } = true;
        public bool NeedToUpdateThumbnail { get; set; }
        private T m_value;
    }

    /// <summary>
    /// Value falls back to the first entry of Values when nothing has been assigned, so Values must
    /// be non-empty before Value or RawValue is read.
    /// </summary>
    public class ChoiceProperty<T> : ObservableObject
        where T:struct
    {
        public LocalizedString DisplayName { get; set; }
        public LocalizedEnum<T> Value
        {
            get => m_value ?? Values.First();
            set
            {
                if ((m_value != null) && m_value.Equals(value))
                    return;
                m_value = value;
                OnPropertyChanged(nameof(Value));
            }
        }
        /// <summary>
        /// Unwraps the localized choice to its enum member, which is what save writes and what load
        /// uses as its fallback.
        /// </summary>
        public T RawValue => Value.Value;
        public LocalizedEnum<T>[] Values { get; set; }
        public bool IsEnabled { get; set; } = true;
        public bool NeedToUpdateThumbnail { get; set; }
        private LocalizedEnum<T> m_value;
    }

    /// <summary>
    /// Keeps a private List as the model copy and an ObservableCollection for binding, and syncs
    /// them in both directions. Two flags stop each side from echoing a change back to the other.
    /// </summary>
    public class ListProperty<T> : ObservableObject
        where T : class
    {
        public LocalizedString DisplayName { get; set; }
        public int MinCount { get; set; }
        public int MaxCount { get; set; }
        /// <summary>
        /// Raised on every Values assignment and by incrementUpdateCounter, so consumers can detect
        /// a change by comparing the counter with the last one they saw.
        /// </summary>
        public long UpdateCounter { get; private set; }
        public bool CanMove { get; set; } = true;
        /// <summary>
        /// A MaxCount of 0 means there is no upper limit.
        /// </summary>
        public bool CanAdd => (MaxCount == 0) || (m_values.Count < MaxCount);
        public bool CanDelete => m_values.Count > MinCount;
        public int Count => m_values.Count;
        public T ValueAt(int index) => m_values[index];

        public IEnumerable<T> Values
        {
            get => m_values;
            set
            {
                // List equality compares references, so only passing the current list back, as in
                // Values = Values, is skipped. Any other sequence is always copied, so later
                // changes to the caller's collection do not reach this list.
                if (m_values.Equals(value))
                    return;
                m_values = new List<T>(value);
                incrementUpdateCounter();
                // The collection rebuild is handed to UiDispatch.CheckBeginInvokeOnUI. Inside it,
                // m_isUpdatingList keeps the Clear and Add calls from firing the handler below and
                // writing back into Values.
                UiDispatch.CheckBeginInvokeOnUI(() =>
                    {
                        m_isUpdatingList = true;
                        // When the change came from the observable collection itself, it already
                        // holds the items, so only the notifications are raised.
                        if (!m_isUpdatingObservable)
                        {
                            ObservableCollection.Clear();
                            foreach (var color in m_values)
                                ObservableCollection.Add(color);
                        }
                        OnPropertyChanged(nameof(ObservableCollection));
                        OnPropertyChanged(nameof(CanDelete));
                        OnPropertyChanged(nameof(CanAdd));
                        m_isUpdatingList = false;
                    });
            }
        }

        public ObservableCollection<T> ObservableCollection { get; private set; } = new();
        public bool IsEnabled { get; set; } = true;
        public void incrementUpdateCounter() { UpdateCounter++; }
        public bool NeedToUpdateThumbnail { get; set; }

        private bool m_isUpdatingList;
        private bool m_isUpdatingObservable;
        private List<T> m_values = new List<T>();

        public ListProperty()
        {
            ObservableCollection.CollectionChanged += ObservableCollection_CollectionChanged;
        }

        /// <summary>
        /// Any edit made through the bound collection copies the whole collection into Values and
        /// bumps UpdateCounter, so each single Add or Remove costs a full copy. Changes caused by
        /// the rebuild above are ignored.
        /// </summary>
        private void ObservableCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs a)
        {
            if (m_isUpdatingList) return;
            m_isUpdatingObservable = true;
            Values = ObservableCollection;
            m_isUpdatingObservable = false;
        }
    }

    /// <summary>
    /// Keeps a WPF Color and a System.Drawing copy in step. The copy is built from R, G and B only,
    /// so it is always opaque even if the WPF colour carries alpha.
    /// </summary>
    public class AnimationColor
    {
        public AnimationColor(byte r, byte g, byte b)
        {
            init(Color.FromRgb(r, g, b));
        }
        public AnimationColor(Color c)
        {
            init(c);
        }
        private void init(Color c)
        {
            Color = c;
            GDIColor = System.Drawing.Color.FromArgb(c.R, c.G, c.B);
        }
        /// <summary>
        /// Replaces both representations together, keeping them in sync.
        /// </summary>
        public void modify(Color c)
        {
            init(c);
        }

        public Color Color { get; private set; }
        public System.Drawing.Color GDIColor { get; private set; }
    }

    /// <summary>
    /// Null until saveAsDefault runs, and CanReset depends on that. The snapshot holds only the
    /// properties enabled at that moment, plus the ISF parameters.
    /// </summary>
    private string m_defaultConfig;

    public bool CanReset => m_defaultConfig != null;

    /// <summary>
    /// Serializes the current state with save under a fresh configuration element and keeps it as
    /// text, so later edits do not change the snapshot.
    /// </summary>
    public void saveAsDefault()
    {
        var cfg = XmlHelpers.createChild(new XmlDocument(), "configuration");
        save(cfg);
        m_defaultConfig = cfg.OuterXml;
    }

    /// <summary>
    /// Does nothing without a snapshot. Otherwise it parses the saved text and loads it with a 200
    /// ms sigmoid crossfade, so the enabled double properties glide back to their defaults.
    /// </summary>
    public void reset()
    {
        if (m_defaultConfig == null) return;
        // Keep the user's text across a reset.
        var text = Text.Value;
        var defaultDoc = new XmlDocument();
        defaultDoc.LoadXml(m_defaultConfig);
        var defaultNode = XmlHelpers.getMandatoryChild(defaultDoc, "configuration");
        loadWithCrossfade(defaultNode, 200, PositionTransformer.ETransform.sigmoid);
        // Written after the load, so any text held in the snapshot is replaced by the text
        // captured before it.
        Text.Value = text;
    }

    /// <summary>
    /// The attribute names here are the contract with load: a new property needs a matching line in
    /// both, or it will save but never come back.
    /// </summary>
    public void save(XmlNode node)
    {
        if (Text.IsEnabled)
            XmlHelpers.setAttribute(node, "text", Text.Value);
        if (FontFamily.IsEnabled)
            XmlHelpers.setAttribute(node, "font", FontFamily.Value);
        if (NbItems.IsEnabled)
            XmlHelpers.setAttribute(node, "nb_items", NbItems.Value);
        if (NbItems2.IsEnabled)
            XmlHelpers.setAttribute(node, "nb_items2", NbItems2.Value);
        if (NbItems3.IsEnabled)
            XmlHelpers.setAttribute(node, "nb_items3", NbItems3.Value);
        if (Size1.IsEnabled)
            XmlHelpers.setAttribute(node, "size", Size1.Value);
        if (Size2.IsEnabled)
            XmlHelpers.setAttribute(node, "size2", Size2.Value);
        if (Size3.IsEnabled)
            XmlHelpers.setAttribute(node, "size3", Size3.Value);
        if (Size4.IsEnabled)
            XmlHelpers.setAttribute(node, "size4", Size4.Value);
        if (Size5.IsEnabled)
            XmlHelpers.setAttribute(node, "size5", Size5.Value);
        if (Size6.IsEnabled)
            XmlHelpers.setAttribute(node, "size6", Size6.Value);
        if (Size7.IsEnabled)
            XmlHelpers.setAttribute(node, "size7", Size7.Value);
        if (Rotation.IsEnabled)
            XmlHelpers.setAttribute(node, "rotation", Rotation.Value);
        if (Speed.IsEnabled)
            XmlHelpers.setAttribute(node, "speed", Speed.Value);
        if (TimeOffset.IsEnabled)
            XmlHelpers.setAttribute(node, "time_offset", TimeOffset.Value);
        if (TempoSync.IsEnabled)
        {
            XmlHelpers.setAttribute(node, "tempo_sync", TempoSync.Value);
            XmlHelpers.setAttribute(node, "tempo_sync_divider", TempoSyncDivider.Value);
        }
        if (Toggle1.IsEnabled)
            XmlHelpers.setAttribute(node, "toggle1", Toggle1.Value);
        if (Toggle2.IsEnabled)
            XmlHelpers.setAttribute(node, "toggle2", Toggle2.Value);
        // Writes the enum member name, not the localized label, so saves do not depend on the UI
        // language.
        if (TileX.IsEnabled)
            XmlHelpers.setAttribute(node, "tile_x", TileX.RawValue.ToString());
        if (TileY.IsEnabled)
            XmlHelpers.setAttribute(node, "tile_y", TileY.RawValue.ToString());
        if (Direction.IsEnabled)
            XmlHelpers.setAttribute(node, "direction", Direction.RawValue.ToString());
        if (Shape.IsEnabled)
            XmlHelpers.setAttribute(node, "shape", Shape.RawValue.ToString());
        if (ColorMode.IsEnabled)
            XmlHelpers.setAttribute(node, "color_mode", ColorMode.RawValue.ToString());
        if (Colors.IsEnabled)
        {
            // Writes one color child per entry, in list order, which load rebuilds in the same
            // order.
            var colors = XmlHelpers.createChild(node, "colors");
            foreach (var c in Colors.Values)
            {
                var child = XmlHelpers.createChild(colors, "color");
                XmlHelpers.setAttribute(child, c.Color);
            }
        }
        foreach (var p in IsfParams)
        {
            // Event parameters carry no stored value, so they produce no child node.
            if (p is IsfEventParameter)
                continue;
            // Each remaining parameter becomes its own isf child, keyed by name. A colour with R
            // 1, G 0.5 and B 0 is written as value 1,0.5,0, and a point is written as X,Y.
            var pNode = XmlHelpers.createChild(node, "isf");
            XmlHelpers.setAttribute(pNode, "name", p.Name);
            switch (p)
            {
                case IsfFloatParameter f:
                    XmlHelpers.setAttribute(pNode, "value", f.Property.Value);
                    break;
                case IsfIntParameter i:
                    XmlHelpers.setAttribute(pNode, "value", i.Property.Value);
                    break;
                case IsfBoolParameter b:
                    XmlHelpers.setAttribute(pNode, "value", b.Property.Value);
                    break;
                case IsfColorParameter c:
                    XmlHelpers.setAttribute(pNode, "value", isfCsv(c.R.Value, c.G.Value, c.B.Value));
                    break;
                case IsfPoint2DParameter v:
                    XmlHelpers.setAttribute(pNode, "value", isfCsv(v.X.Value, v.Y.Value));
                    break;
            }
        }
    }

    /// <summary>
    /// Uses the invariant culture so the decimal separator is always a dot. In a culture that
    /// writes 0.5 as 0,5, the comma separator would otherwise become ambiguous.
    /// </summary>
    private static string isfCsv(params double[] a) => string.Join(",", a.Select(b => b.ToString(CultureInfo.InvariantCulture)));
    /// <summary>
    /// Parses each comma-separated piece on its own, and a piece that fails to parse leaves 0 in
    /// its slot. The length always equals the number of pieces, so 1,x,0 gives [1, 0, 0], and an
    /// empty string gives a single 0.
    /// </summary>
    private static double[] parseIsfCsv(string a)
    {
        var parts = a.Split(',');
        var r = new double[parts.Length];
        for (int i = 0; i < parts.Length; i++)
            double.TryParse(parts[i], NumberStyles.Any, CultureInfo.InvariantCulture, out r[i]);
        return r;
    }

    /// <summary>
    /// Arms every enabled double property, including the ISF floats, with the given duration and
    /// curve; the assignments that load then makes consume those flags. A property whose attribute
    /// is missing is reassigned its current value, so its fade starts and ends at the same number.
    /// </summary>
    public void loadWithCrossfade(XmlNode node, int crossfadeMs, PositionTransformer.ETransform transform)
    {
        foreach (var a in SizeProperties)
            if (a.IsEnabled)
            {
                a.CrossfadeNextValue = true;
                a.CrossfadeMs = crossfadeMs;
                a.CrossfadePositionTransform = transform;
            }
        load(node);
    }

    /// <summary>
    /// Assigns every built-in property whether or not it is enabled, and uses the current value as
    /// the fallback for each missing attribute. Loading an empty node therefore changes nothing
    /// except LegacyTempoDivider.
    /// </summary>
    public void load(XmlNode node)
    {
        Text.Value = XmlHelpers.getOptionalAttributeAsString(node, "text", Text.Value);
        FontFamily.Value = XmlHelpers.getOptionalAttributeAsString(node, "font", FontFamily.Value);
        NbItems.Value = XmlHelpers.getOptionalAttributeAsInt(node, "nb_items", NbItems.Value);
        NbItems2.Value = XmlHelpers.getOptionalAttributeAsInt(node, "nb_items2", NbItems2.Value);
        NbItems3.Value = XmlHelpers.getOptionalAttributeAsInt(node, "nb_items3", NbItems3.Value);
        Size1.Value = XmlHelpers.getOptionalAttributeAsDouble(node, "size", Size1.Value);
        Size2.Value = XmlHelpers.getOptionalAttributeAsDouble(node, "size2", Size2.Value);
        Size3.Value = XmlHelpers.getOptionalAttributeAsDouble(node, "size3", Size3.Value);
        Size4.Value = XmlHelpers.getOptionalAttributeAsDouble(node, "size4", Size4.Value);
        Size5.Value = XmlHelpers.getOptionalAttributeAsDouble(node, "size5", Size5.Value);
        Size6.Value = XmlHelpers.getOptionalAttributeAsDouble(node, "size6", Size6.Value);
        Size7.Value = XmlHelpers.getOptionalAttributeAsDouble(node, "size7", Size7.Value);
        Rotation.Value = XmlHelpers.getOptionalAttributeAsDouble(node, "rotation", Rotation.Value);
        Speed.Value = XmlHelpers.getOptionalAttributeAsDouble(node, "speed", Speed.Value);
        TimeOffset.Value = XmlHelpers.getOptionalAttributeAsDouble(node, "time_offset", TimeOffset.Value);
        TempoSync.Value = XmlHelpers.getOptionalAttributeAsBool(node, "tempo_sync", TempoSync.Value);
        // Read before the next line so the unclamped number is kept; the assignment below may be
        // restrained to the 1/16 to 16 range.
        LegacyTempoDivider = XmlHelpers.getOptionalAttributeAsDouble(node, "tempo_sync_divider");
        TempoSyncDivider.Value = XmlHelpers.getOptionalAttributeAsDouble(node, "tempo_sync_divider", TempoSyncDivider.Value);
        Toggle1.Value = XmlHelpers.getOptionalAttributeAsBool(node, "toggle1", Toggle1.Value);
        Toggle2.Value = XmlHelpers.getOptionalAttributeAsBool(node, "toggle2", Toggle2.Value);
        TileX.Value = XmlHelpers.getOptionalAttributeAsEnum<ETileMode>(node, "tile_x", TileX.RawValue);
        TileY.Value = XmlHelpers.getOptionalAttributeAsEnum<ETileMode>(node, "tile_y", TileY.RawValue);
        Direction.Value = XmlHelpers.getOptionalAttributeAsEnum<EDirection>(node, "direction", Direction.RawValue);
        Shape.Value = XmlHelpers.getOptionalAttributeAsEnum<EShape>(node, "shape", Shape.RawValue);
        ColorMode.Value = XmlHelpers.getOptionalAttributeAsEnum<EColorMode>(node, "color_mode", ColorMode.RawValue);
        // Colors are replaced only when a colors child exists. Without one, the current list
        // stays. With an empty one, the list becomes empty. Children with other names are ignored.
        var colors = XmlHelpers.getOptionalChild(node, "colors");
        if (colors != null)
        {
            var newColors = new List<AnimationColor>();
            foreach (XmlNode child in colors.ChildNodes)
                if (child.Name == "color")
                    newColors.Add(new AnimationColor(XmlHelpers.getMandatoryAttributeAsColor(child)));
            Colors.Values = newColors;
        }

        // Match loaded ISF values back onto the parameters by name. Unknown or
        // unparseable values are skipped and the parameter keeps its current value.
        if (IsfParams.Count > 0)
        {
            // Each isf child is matched to at most one parameter. A child with no name is skipped,
            // and a missing value stops the search for that child.
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.Name != "isf")
                    continue;
                var name = child.Attributes?["name"]?.Value;
                if (name == null)
                    continue;
                foreach (var p in IsfParams)
                {
                    if (p.Name != name)
                        continue;
                    var raw = child.Attributes?["value"]?.Value;
                    if (raw == null)
                        break;
                    switch (p)
                    {
                        // The when guards let a failed parse fall through every case, and the
                        // break after the switch then ends the search for this child.
                        case IsfFloatParameter f when double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var d):
                            f.Property.Value = d;
                            break;
                        case IsfIntParameter i when int.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var n):
                            i.Property.Value = n;
                            break;
                        case IsfBoolParameter b when bool.TryParse(raw, out var v):
                            b.Property.Value = v;
                            break;
                        // Needs at least three numbers; any extra numbers are ignored. Because of
                        // parseIsfCsv, an unreadable component is loaded as 0.
                        case IsfColorParameter c:
                            var rgb = parseIsfCsv(raw);
                            if (rgb.Length >= 3)
                            {
                                c.R.Value = rgb[0];
                                c.G.Value = rgb[1];
                                c.B.Value = rgb[2];
                            }
                            break;
                        case IsfPoint2DParameter v2:
                            var xy = parseIsfCsv(raw);
                            if (xy.Length >= 2)
                            {
                                v2.X.Value = xy[0];
                                v2.Y.Value = xy[1];
                            }
                            break;
                    }
                    // Ends the search once the first parameter with this name has been handled.
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Fades only progress when this runs. Each call moves every running crossfade in
    /// SizeProperties one step; disabled properties are not visited.
    /// </summary>
    public void evaluate()
    {
        foreach (var a in SizeProperties)
            a.evaluate();
    }

    public event EventHandler Disposing;

    /// <summary>
    /// Holds no resources of its own and only raises Disposing so that subscribers can release
    /// theirs.
    /// </summary>
    public void Dispose()
    {
        Disposing?.Invoke(this, EventArgs.Empty);
    }
}
