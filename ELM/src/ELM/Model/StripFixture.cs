using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Xml;

namespace ELM.Model;

public class StripFixture
{
    public delegate void DMXChangedHandler(StripFixture fixture);

    /// <summary>
    /// DMX universe type for a strip
    /// </summary>
    public enum EDMXUniverseType
    {
        ArtNet,
        sACN,
        KiNet,
        KiNetV1,
        KiNetV2,
        none
    };

    /// <summary>
    /// Valid DMX Color types for a strip.
    /// !! If you change this, also change in DMXPatcher
    /// </summary>
    public enum ELEDType
    {
        RGB,
        RBG,
        BGR,
        BRG,
        GRB,
        GBR,
        RGBW,
        RGBWmax,
        RBGW,
        GRBW,
        WRGB,
        WBGR,
        RGBA,
        RGBWA,
        RGBAW,
        White, // Legacy dedicated white emitter, treated as a single CCT white channel
        WhiteCool, // Legacy dedicated white emitter, treated as a single CCT white channel
        WhiteNeutral, // Legacy dedicated white emitter, treated as a single CCT white channel
        WhiteWarm, // Legacy dedicated white emitter, treated as a single CCT white channel
        WWA, // Legacy 2 channel 1 is warm, 2 is cool + amber
        WAW, // Legacy 2 channel 1 is cool, 2 is warm + amber
        AWW, // Legacy 2 channel 1 is amber, 2 is warm and cool
        WhiteSingle, // CCT-aware: 1 CCT emitter + intensity only
        WhiteDual, // CCT-aware: 2 CCT emitters, intensity + balance
        WhiteTriple, // CCT-aware: 3 CCT emitters, intensity + 2D balance
        last
    };

    /// <summary>
    /// Whether multi-emitter white strips dim with colour preservation or by
    /// fading towards a warm-only state.
    /// </summary>
    public enum EWhiteDimBehaviour
    {
        constantColour,
        dimToWarm
    }

    /// <summary>
    /// Whether to use 8/16 bit colors:
    /// - 1 byte for Red, Green, Blue or Red, Green, Blue, White
    /// - 2 bytes for Red, Green, Blue or Red, Green, Blue, White
    /// </summary>
    public enum EBitDepth
    {
        Bit8 = 8,
        Bit16 = 16
    }

    public delegate void GroupChangedHandler(StripFixture fixture);

    public delegate void LEDTypeChangedHandler(StripFixture fixture);

    public delegate void UpdateVersionChangedHandler(StripFixture fixture);

    public delegate void WhiteConfigChangedHandler(StripFixture fixture);

    #region Constructors

    /// <summary>
    /// Used by createFromNode and clone; load is expected to fill every field afterwards.
    /// </summary>
    protected StripFixture()
    {
        // Need an empty constructor for clone
        m_geometry = new StripGeometry(0, new(), StripGeometry.EStripType.curve, false);
        m_geometry.PointsOnPathChanged += m_geometry_PointsOnPathChanged;
        m_pointsOnPath = m_geometry.PointsOnPath;

        // we need to update DMX addresses in case group was loaded first
        updateDMXAddresses();
    }

    public StripFixture(
        DMXPatcher.Config dmxConfig, EDMXUniverseType universeType,
        List<Point> controlPoints, StripGeometry.EStripType stripType, bool loop)
    {
        // DMX Properties
        m_dmxUniverseType = universeType;
        m_dmxStartAddress = dmxConfig.startAddress;
        m_dmxStartUniverse = dmxConfig.startUniverse;
        m_ledType = dmxConfig.ledType;
        m_bitDepth = dmxConfig.bitDepth;
        ensureWhiteEmitterDefaults();

        m_dmxBreakUniverseAfter = dmxConfig.breakUniverseAfter;
        m_dmxStartAddressInNextUniverse = dmxConfig.startAddressInNextUniverse;
        m_dmxAddressOffset = dmxConfig.addressOffset;

        // Geometry
        m_geometry = new StripGeometry(dmxConfig.nbLeds, controlPoints, stripType, loop);
        m_geometry.PointsOnPathChanged += m_geometry_PointsOnPathChanged;
        m_pointsOnPath = m_geometry.PointsOnPath;

        // this will also update m_dmxAddresses
        updateDMXAddresses();
    }

    #endregion Constructors

    #region Save and load XML

    public virtual void save(XmlNode node, bool saveControlPoints = true)
    {
        XmlHelpers.setAttribute(node, nameof(m_group), m_group);
        XmlHelpers.setAttribute(node, nameof(m_group2), m_group2);
        XmlHelpers.setAttribute(node, "type", m_ledType.ToString());
        XmlHelpers.setAttribute(node, "depth", (int)BitDepth);
        // Emitter CCTs use the invariant culture so that "2700.5" reads back the same regardless
        // of the machine locale. Values are joined with commas, e.g. "2700,4500,6500".
        if (isMultiEmitterWhite(m_ledType))
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < m_whiteEmitterCCTs.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(m_whiteEmitterCCTs[i].ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            XmlHelpers.setAttribute(node, "whiteEmitterCCTs", sb.ToString());
            if (m_whiteDimBehaviour != EWhiteDimBehaviour.constantColour)
            {
                XmlHelpers.setAttribute(node, "whiteDimBehaviour", m_whiteDimBehaviour.ToString());
            }
        }
        XmlHelpers.setAttribute(node, "universeType", m_dmxUniverseType.ToString());
        XmlHelpers.setAttribute(node, nameof(m_dmxStartUniverse), m_dmxStartUniverse);
        XmlHelpers.setAttribute(node, nameof(m_dmxStartAddress), m_dmxStartAddress);
        XmlHelpers.setAttribute(node, nameof(m_dmxBreakUniverseAfter), m_dmxBreakUniverseAfter);
        // Optional attributes are written only when they differ from the defaults that load
        // supplies: offset 1, next-universe address 0, intensity 1, adjustments 0, blur 0.
        if (m_dmxAddressOffset > 1) XmlHelpers.setAttribute(node, nameof(m_dmxAddressOffset), m_dmxAddressOffset);
        if (m_dmxStartAddressInNextUniverse != 0) XmlHelpers.setAttribute(node, nameof(m_dmxStartAddressInNextUniverse), m_dmxStartAddressInNextUniverse);
        if (IntensityMult != 1f) XmlHelpers.setAttribute(node, nameof(m_intensityMult), m_intensityMult);
        if (TemperatureAdjust != 0f) XmlHelpers.setAttribute(node, nameof(m_temperatureAdjust), m_temperatureAdjust);
        if (TintAdjust != 0f) XmlHelpers.setAttribute(node, nameof(m_tintAdjust), m_tintAdjust);
        if (Blur != 0) XmlHelpers.setAttribute(node, nameof(m_blur), (int)m_blur);
        if (TagColor != null) XmlHelpers.setChildValue(node, nameof(TagColor), TagColor.Value);

        // geometry
        var geometryNode = XmlHelpers.createChild(node, "geometry");
        m_geometry.save(geometryNode, saveControlPoints);
    }

    #region Create with scale

    /// <summary>
    /// Create a new StripFixture based on a XML representation
    /// Pixels are positioned relative to 0,0 to 1,1
    /// </summary>
    public static StripFixture create(XmlNode node, double scaleX, double scaleY)
    {
        var fixture = createFromNode(node);
        fixture.load(node, scaleX, scaleY);
        return fixture;
    }

    /// <summary>
    /// Create a new StripFixture based on a XML representation
    /// The coordinates are manually moved by offsetX and offsetY
    /// </summary>
    public static StripFixture create(XmlNode node, double scaleX, double scaleY, double offsetX, double offsetY)
    {
        var fixture = createFromNode(node);
        fixture.load(node, scaleX, scaleY, offsetX, offsetY);
        return fixture;
    }

    private static StripFixture createFromNode(XmlNode node)
    {
        StripFixture? fixture;
        // A missing isComposite attribute means a plain fixture.
        var isComposite = XmlHelpers.getOptionalAttributeAsBool(node, "isComposite", false);
        if (isComposite)
            fixture = new StripFixtureComposite();
        else
            fixture =
                new StripFixture(); // Use parameterless constructor instead of CreateUninitialized() to avoid null GroupChanged
        return fixture;
    }

    /// <summary>
    /// Load the StripFixture from an XML node
    /// Pixels can be positioned between 0,0 and 1,1
    /// </summary>
    public virtual void load(XmlNode node, double scaleX, double scaleY)
    {
        load(node, scaleX, scaleY, 0, 0);
    }

    /// <summary>
    /// Load the StripFixture from an XML node
    /// The coordinates will be moved by offsetX and offsetY
    /// </summary>
    public virtual void load(XmlNode node, double scaleX, double scaleY, double offsetX, double offsetY)
    {
        // Holds the loading lock for the whole load so getDMXAddressesAndPoints never sees
        // addresses and points from different states. The dirty flag is set first so addresses are
        // recomputed at the end even if nothing else triggers it.
        lock (m_loadingLock)
        {
            m_isDmxAddressesDirty = true;
            m_group = XmlHelpers.getMandatoryAttributeAsString(node, nameof(m_group));
            m_group2 = XmlHelpers.getOptionalAttributeAsString(node, nameof(m_group2), "");

            string ledType = XmlHelpers.getMandatoryAttributeAsString(node, "type");
            bool legacy16TypeTag = false;
            // Older files wrote 16-bit types as a suffix on the type name, e.g. "RGBW16". The
            // suffix is stripped before parsing the enum and only sets the default depth. An
            // explicit "depth" attribute still wins.
            if (ledType.EndsWith("16", StringComparison.OrdinalIgnoreCase))
            {
                legacy16TypeTag = true;
                ledType = ledType.Substring(0, ledType.Length - 2);
            }
            m_ledType = (ELEDType)Enum.Parse(typeof(ELEDType), ledType, true);

            var defaultBitDepth = legacy16TypeTag ? EBitDepth.Bit16 : EBitDepth.Bit8;
            m_bitDepth = (EBitDepth)XmlHelpers.getOptionalAttributeAsInt(node, "depth", (int)defaultBitDepth);
            // Emitter CCTs and dim behaviour are read only for multi-emitter white types, matching
            // save, which writes them only for those types.
            if (isMultiEmitterWhite(m_ledType))
            {
                string cctsStr = XmlHelpers.getOptionalAttributeAsString(node, "whiteEmitterCCTs", "");
                if (!string.IsNullOrEmpty(cctsStr))
                {
                    string[] parts = cctsStr.Split(',');
                    var ccts = new float[parts.Length];
                    bool parsed = true;
                    for (int i = 0; i < parts.Length; i++)
                    {
                        // If any entry fails to parse, the whole list is dropped and the previous
                        // array is kept. A partly parsed list is never stored.
                        if (!float.TryParse(parts[i], System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out ccts[i]))
                        {
                            parsed = false;
                            break;
                        }
                    }
                    // A list of the wrong length is not rejected here. ensureWhiteEmitterDefaults
                    // below replaces it with the defaults when its length differs from the emitter
                    // count, e.g. two values on a WhiteTriple strip.
                    if (parsed) m_whiteEmitterCCTs = ccts;
                }
                // An unknown dim behaviour name falls back to constantColour instead of throwing.
                // Enum.TryParse would otherwise leave the default enum value in the out field
                // anyway.
                if (!Enum.TryParse(XmlHelpers.getOptionalAttributeAsString(node, "whiteDimBehaviour",
                        EWhiteDimBehaviour.constantColour.ToString()), true, out m_whiteDimBehaviour))
                {
                    m_whiteDimBehaviour = EWhiteDimBehaviour.constantColour;
                }
            }
            // Runs for every type, so a legacy type loaded over a fixture that had CCTs ends with
            // an empty array.
            ensureWhiteEmitterDefaults();

            TagColor = XmlHelpers.getOptionalChildAsColor(node, nameof(TagColor));

            m_dmxUniverseType = (EDMXUniverseType)Enum.Parse(typeof(EDMXUniverseType),
                XmlHelpers.getMandatoryAttributeAsString(node, "universeType"), true);
            // Plain KiNet from older files is read as KiNetV2, so a save after load writes
            // "KiNetV2".
            if (m_dmxUniverseType == EDMXUniverseType.KiNet) m_dmxUniverseType = EDMXUniverseType.KiNetV2;
            m_dmxStartUniverse =
                XmlHelpers.getMandatoryAttributeAsInt(node, nameof(m_dmxStartUniverse));
            m_dmxStartAddress =
                XmlHelpers.getMandatoryAttributeAsInt(node, nameof(m_dmxStartAddress));
            m_dmxBreakUniverseAfter =
                XmlHelpers.getMandatoryAttributeAsInt(node, nameof(m_dmxBreakUniverseAfter));
            m_dmxAddressOffset =
                XmlHelpers.getOptionalAttributeAsInt(node, nameof(m_dmxAddressOffset), 1);
            m_dmxStartAddressInNextUniverse =
                XmlHelpers.getOptionalAttributeAsInt(node, nameof(m_dmxStartAddressInNextUniverse), 0);
            m_intensityMult =
                XmlHelpers.getOptionalAttributeAsFloat(node, nameof(m_intensityMult), 1f);
            m_temperatureAdjust =
               XmlHelpers.getOptionalAttributeAsFloat(node, nameof(m_temperatureAdjust), 0f);
            m_tintAdjust =
                XmlHelpers.getOptionalAttributeAsFloat(node, nameof(m_tintAdjust), 0f);

            // Goes through the Blur setter, so loading bumps the shared blur version only when the
            // value differs.
            loadBlur(node);

            // Multipliers are derived values and are never saved, so they must be rebuilt from the
            // three loaded adjustments.
            updateMults();

            // Geometry
            m_geometry.load(XmlHelpers.getMandatoryChild(node, "geometry"), scaleX, scaleY, offsetX, offsetY);

            // Order is important
            GroupChanged?.Invoke(this);
            LEDTypeChanged?.Invoke(this);

            // Geometry loading can already recompute addresses through PointsOnPathChanged when
            // the LED count changes. That clears the flag and avoids a second pass.
            if (m_isDmxAddressesDirty)
                updateDMXAddresses();
        }
    }

    protected void loadBlur(XmlNode node)
    {
        Blur = (byte)XmlHelpers.getOptionalAttributeAsInt(node, nameof(m_blur), 0);
    }

    /// <summary>
    /// Clone the StripFixture using the XML representation
    /// Pixels can be positioned between 0,0 and 1,1
    /// The coordinates will be moved by offsetX and offsetY
    /// </summary>
    public virtual StripFixture clone(double scaleX, double scaleY, double offsetX, double offsetY)
    {
        // Cloning round-trips through XML, so the clone gets only what save writes. Selection
        // state and event subscribers are not carried over.
        var node = XmlHelpers.createChild(new XmlDocument(), "clone");
        save(node);
        var clone = new StripFixture();
        clone.load(node, scaleX, scaleY, offsetX, offsetY);
        return clone;
    }

    #endregion Create with scale

    #endregion Save and load XML

    #region Properties

    public virtual event EventHandler<Color?>? TagColorChanged;

    public virtual Color? TagColor
    {
        get => m_tagColor;
        set
        {
            if (m_tagColor == value) return;

            m_tagColor = value;
            TagColorChanged?.Invoke(this, m_tagColor);
        }
    }


    public virtual string Group
    {
        get => m_group;
        set
        {
            if (m_group == value) return;

            m_group = value;
            GroupChanged?.Invoke(this);
        }
    }

    public virtual string Group2
    {
        get => m_group2;
        set
        {
            if (m_group2 == value) return;

            m_group2 = value;
            GroupChanged?.Invoke(this);
        }
    }

    public virtual event GroupChangedHandler? GroupChanged;

    /// <summary>
    /// Number of CCT emitters a LEDType produces.
    /// 0 for all legacy types (RGB, RGBW, White, WhiteWarm, WWA, WAW, AWW),
    /// 1 for WhiteSingle, 2 for WhiteDual, 3 for WhiteTriple.
    /// </summary>
    public static int whiteEmitterCount(ELEDType type)
    {
        return type switch
        {
            ELEDType.WhiteSingle => 1,
            ELEDType.WhiteDual => 2,
            ELEDType.WhiteTriple => 3,
            _ => 0
        };
    }

    /// <summary>
    /// True for LED types backed by N CCT emitters (WhiteSingle/Dual/Triple).
    /// False for every legacy white-ish LED type (including the pre-existing
    /// `White`, `WhiteCool`, ..., `WWA`, `WAW`, `AWW`).
    /// </summary>
    public static bool isMultiEmitterWhite(ELEDType type)
    {
        return whiteEmitterCount(type) > 0;
    }

    /// <summary>
    /// Default CCT values (Kelvin) per emitter for newly configured
    /// multi-emitter white LED types.
    /// WhiteSingle [4000K], WhiteDual [2700K, 6500K], WhiteTriple [2700K, 4500K, 6500K].
    /// </summary>
    public static float[] defaultWhiteEmitterCCTs(ELEDType type)
    {
        return type switch
        {
            ELEDType.WhiteSingle => new[] { 4000f },
            ELEDType.WhiteDual => new[] { 2700f, 6500f },
            ELEDType.WhiteTriple => new[] { 2700f, 4500f, 6500f },
            _ => System.Array.Empty<float>()
        };
    }

    public virtual ELEDType LEDType
    {
        get => m_ledType;
        set
        {
            if (m_ledType == value) return;

            m_ledType = value;
            ensureWhiteEmitterDefaults();
            LEDTypeChanged?.Invoke(this);

            // Recompute addresses now that LEDType has changed
            updateDMXAddresses();
        }
    }

    public virtual float[] WhiteEmitterCCTs
    {
        get => m_whiteEmitterCCTs;
        set
        {
            // Treat null as empty so sampling doesn't NPE on legacy strips.
            m_whiteEmitterCCTs = value ?? System.Array.Empty<float>();
            bumpWhiteConfigVersion();
            WhiteConfigChanged?.Invoke(this);
        }
    }

    public virtual EWhiteDimBehaviour WhiteDimBehaviour
    {
        get => m_whiteDimBehaviour;
        set
        {
            if (m_whiteDimBehaviour == value) return;

            m_whiteDimBehaviour = value;
            bumpWhiteConfigVersion();
            WhiteConfigChanged?.Invoke(this);
        }
    }

    public virtual event WhiteConfigChangedHandler? WhiteConfigChanged;

    // Keep m_whiteEmitterCCTs in sync with the LED type: multi-emitter types
    // need exactly emitterCount entries; legacy types have none.
    private void ensureWhiteEmitterDefaults()
    {
        int count = whiteEmitterCount(m_ledType);
        if (count == 0)
        {
            if (m_whiteEmitterCCTs.Length != 0)
                m_whiteEmitterCCTs = System.Array.Empty<float>();
        }
        else if (m_whiteEmitterCCTs.Length != count)
        {
            m_whiteEmitterCCTs = defaultWhiteEmitterCCTs(m_ledType);
        }
        // Bumps even when nothing changed. It also runs from the constructor and from every load.
        bumpWhiteConfigVersion();
    }

    /// <summary>
    /// A single static counter for every fixture. Callers can only tell that some white
    /// configuration changed, not which fixture.
    /// </summary>
    private static void bumpWhiteConfigVersion()
    {
        Interlocked.Increment(ref s_whiteConfigVersion);
    }

    internal static int WhiteConfigVersion => Volatile.Read(in s_whiteConfigVersion);

    public static bool isLegacyWhiteType(ELEDType type)
    {
        return type == ELEDType.White
            || type == ELEDType.WhiteWarm
            || type == ELEDType.WhiteNeutral
            || type == ELEDType.WhiteCool
            || type == ELEDType.WWA
            || type == ELEDType.WAW
            || type == ELEDType.AWW;
    }

    public virtual event LEDTypeChangedHandler? LEDTypeChanged;

    /// <summary>
    /// True for every real type. Only the sentinel last has no 16-bit variant.
    /// </summary>
    public static bool has16BitVariant(ELEDType type)
    {
        return type != ELEDType.last;
    }

    public virtual EBitDepth BitDepth
    {
        get => m_bitDepth;
        set
        {
            if (m_bitDepth == value) return;

            m_bitDepth = value;
            LEDTypeChanged?.Invoke(this);

            // Recompute addresses now that bit depth changed
            updateDMXAddresses();
        }
    }

    public virtual float IntensityMult
    {
        get => m_intensityMult;
        set
        {
            if (m_intensityMult == value) return;

            m_intensityMult = value;
            updateMults();
        }
    }

    public virtual float TemperatureAdjust
    {
        get => m_temperatureAdjust;
        set
        {
            if (m_temperatureAdjust == value) return;

            m_temperatureAdjust = value;
            updateMults();
        }
    }

    public virtual float TintAdjust
    {
        get => m_tintAdjust;
        set
        {
            if (m_tintAdjust == value) return;

            m_tintAdjust = value;
            updateMults();
        }
    }

    public virtual float RedMult { get; private set; } = 1f;
    public virtual float GreenMult { get; private set; } = 1f;
    public virtual float BlueMult { get; private set; } = 1f;

    /// <summary>
    /// Temperature moves red and blue in opposite directions and tint moves green. All three are
    /// then rescaled together so relative balance is kept. Example: temperature 0.5 and tint 0 give
    /// red 0.5, green 1, blue 1.5, so upper is 1.5 and lower is 0 before scaling.
    /// </summary>
    private void updateMults()
    {
        float redMult = 1f;
        float greenMult = 1f;
        float blueMult = 1f;

        redMult -= m_temperatureAdjust;
        blueMult += m_temperatureAdjust;

        greenMult += m_tintAdjust;

        // Upper is never below 1 and lower never above 0. With no adjustment the range is 0..1 and
        // the multipliers stay at 1 times intensity.
        double upper = Math.Max(1d, Math.Max(redMult, Math.Max(greenMult, blueMult)));
        float lower = Math.Min(0f, Math.Min(redMult, Math.Min(greenMult, blueMult)));

        redMult = (float)Constants.scale(redMult, lower, upper, 0, 1) * m_intensityMult;
        greenMult = (float)Constants.scale(greenMult, lower, upper, 0, 1) * m_intensityMult;
        blueMult = (float)Constants.scale(blueMult, lower, upper, 0, 1) * m_intensityMult;


        RedMult = redMult;
        GreenMult = greenMult;
        BlueMult = blueMult;

        // Invalidate any cached render output keyed on the colour-mult version.
        Interlocked.Increment(ref s_colorMultVersion);
    }

    internal static int ColorMultVersion => Volatile.Read(in s_colorMultVersion);

    public virtual byte Blur
    {
        get => m_blur;
        set
        {
            if (m_blur == value) return;

            m_blur = value;
            Interlocked.Increment(ref s_blurVersion);
        }
    }

    internal static int BlurVersion => Volatile.Read(in s_blurVersion);

    /// <summary>
    /// Blur Region Size tappers with strip size
    /// </summary>
    public int ComputedBlur
    {
        // The factor is scaled from NbLeds over 1..20 onto 5..1, so short strips get a larger blur
        // region. The result is truncated to a byte.
        get => Blur != 0 ? (byte)(Blur * Constants.scale(Geometry.NbLeds, 1,  20, 5, 1)) : 0;
    }

    public DMXAddress[] DMXAddresses => m_dmxAddresses;

    public virtual EDMXUniverseType DMXUniverseType
    {
        get => m_dmxUniverseType;
        set
        {
            if (m_dmxUniverseType == value) return;

            m_dmxUniverseType = value;
            updateDMXAddresses();
        }
    }

    /// <summary>
    /// Sets all four patch fields before a single recompute, instead of one recompute per property
    /// setter.
    /// </summary>
    public virtual void repatch(int universe, int startAddress, int offset, int startAddressInNextUniverse)
    {
        if (universe == DMXStartUniverse
            && startAddress == DMXStartAddress
            && offset == DMXAddressOffset
            && startAddressInNextUniverse == DMXStartAddressInNextUniverse)
            return;
        m_dmxStartUniverse = universe;
        m_dmxStartAddress = startAddress;
        m_dmxAddressOffset = offset;
        m_dmxStartAddressInNextUniverse = startAddressInNextUniverse;
        updateDMXAddresses();
    }

    public virtual int DMXStartUniverse
    {
        get => m_dmxStartUniverse;
        set
        {
            if (m_dmxStartUniverse == value) return;

            m_dmxStartUniverse = value;
            updateDMXAddresses();
        }
    }

    public virtual int DMXStartAddress
    {
        get => m_dmxStartAddress;
        set
        {
            if (m_dmxStartAddress == value) return;

            m_dmxStartAddress = value;
            updateDMXAddresses();
        }
    }

    public virtual int DMXLastUniverse => m_dmxLastUniverse;
    public virtual int DMXLastAddress => m_dmxLastAddress;

    public virtual int DMXAddressOffset => m_dmxAddressOffset;
    public virtual int DMXStartAddressInNextUniverse => m_dmxStartAddressInNextUniverse;

    public virtual int DMXBreakUniverseAfter
    {
        get => m_dmxBreakUniverseAfter;
        set
        {
            if (m_dmxBreakUniverseAfter == value) return;

            m_dmxBreakUniverseAfter = value;
            updateDMXAddresses();
        }
    }

    public virtual event DMXChangedHandler? DMXChanged;

    public virtual bool IsSelected { get; set; }
    public virtual bool IsComposite { get => false; }

    public virtual List<StripFixture> InnerFixtures => new();

    /// <summary>
    /// Get the DMX addresses and points (dependent on length but not color types)
    /// </summary>
    /// <param name="addresses">The DMX Addresses</param>
    /// <param name="points">The corresponding Points on Path</param>
    public virtual void getDMXAddressesAndPoints(out DMXAddress[] addresses, out Point[] points)
    {
        // Returns both arrays under the lock so they match in length with each other.
        lock (m_loadingLock)
        {
            addresses = m_dmxAddresses;
            points = m_pointsOnPath;
        }
    }

    public virtual bool IsProxy => false;
    public virtual StripFixture? ProxiedFixture => null;

    public virtual StripGeometry Geometry => m_geometry;

    // Return a point from where the fixture should be selected
    public virtual Point getFocusPoint()
    {
        Point p;
        // Prefers the first control point, then the first sampled point, then the origin for an
        // empty strip.
        if (m_geometry.ControlPoints.Any())
        {
            var p1 = m_geometry.ControlPoints.First();
            p = new Point(p1.X, p1.Y);
        }
        else if (m_pointsOnPath != null && m_pointsOnPath.Length > 0)
            p = m_pointsOnPath.First();
        else
            p = new Point();
        return p;
    }

    public virtual uint UpdateVersion => m_updateVersion;

    public virtual event UpdateVersionChangedHandler? UpdateVersionChanged;

    #endregion Properties

    public static bool areAllStripsPatchedOneAfterAnother(IEnumerable<StripFixture> fixtures)
    {
        if (!fixtures.Any()) return false;
        // The sort key assumes at most 512 channels per universe, so universe 2 address 1 sorts
        // after universe 1 address 512.
        var sortedStrips = fixtures.OrderBy(f => f.DMXStartUniverse * 512 + f.DMXStartAddress).ToList();
        var strip1 = sortedStrips.First();
        foreach (var strip2 in sortedStrips.Skip(1))
        {
            if (strip2.DMXUniverseType != strip1.DMXUniverseType)
                return false;
            // strip1 is the previous strip in sorted order. Its last universe and address come
            // from the last computed addresses.
            if (strip2.DMXStartUniverse == strip1.DMXLastUniverse) // same universe
            {
                if (strip2.DMXStartAddress != strip1.DMXLastAddress + 1)
                    return false;
            }
            else // new universe
            {
                if (strip2.DMXStartUniverse != strip1.DMXLastUniverse + 1)
                    return false;
                // This is the number of channels left after the previous strip's last address. A
                // jump to the next universe counts as contiguous only if the next strip would not
                // have fitted there.
                if (512 - strip1.DMXLastAddress - 1 < DMXPatcher.nbChannelsFor(strip2.LEDType, strip2.BitDepth))
                {
                    if (strip2.DMXStartAddress != strip2.DMXStartAddressInNextUniverse)
                        return false;
                }
                else
                    return false;
            }

            strip1 = strip2;
        }
        // A single strip yields false, as does an empty input.
        return sortedStrips.Count > 1;
    }

    #region Private Methods

    /// <summary>
    /// This event is called on each timer tick => update points on path only on length change
    /// </summary>
    private void m_geometry_PointsOnPathChanged(StripGeometry strip)
    {
        // No need to update on shape changes
        if (m_pointsOnPath.Length != m_geometry.PointsOnPath.Length)
        {
            lock (m_loadingLock)
            {
                m_pointsOnPath = m_geometry.PointsOnPath;
                updateDMXAddresses();
            }
        }
        else
            m_pointsOnPath = m_geometry.PointsOnPath;

        // The version increments on every geometry notification, including shape-only ones, so
        // renderers refresh positions.
        m_updateVersion++;
        UpdateVersionChanged?.Invoke(this);
    }

    private void updateDMXAddresses()
    {
        // Geometry can be null when called by constructor
        if (Geometry == null) return;
        var dmxConfig = new DMXPatcher.Config
        {
            startUniverse = DMXStartUniverse,
            startAddress = DMXStartAddress,
            nbLeds = Geometry.NbLeds,
            ledType = LEDType,
            bitDepth = BitDepth,
            addressOffset = m_dmxAddressOffset,
            startAddressInNextUniverse = m_dmxStartAddressInNextUniverse,
            breakUniverseAfter = DMXBreakUniverseAfter
        };
        var dmxPatcher = new DMXPatcher();
        // Also writes the last universe and address used by areAllStripsPatchedOneAfterAnother.
        m_dmxAddresses = dmxPatcher.computeAddresses(dmxConfig, out m_dmxLastUniverse, out m_dmxLastAddress);
        // in case of patch across universe, we want to write the proper start address
        if (m_dmxAddresses.Length > 0)
        {
            // The patcher may move the first LED to the next universe when it does not fit. Stored
            // start values are rewritten so they match where the strip actually begins.
            m_dmxStartAddress = m_dmxAddresses.First().Address;
            m_dmxStartUniverse = m_dmxAddresses.First().Universe;
        }
        m_isDmxAddressesDirty = false;
        m_updateVersion++;

        // DMXChanged is raised before UpdateVersionChanged, after all address fields are
        // consistent.
        DMXChanged?.Invoke(this);
        UpdateVersionChanged?.Invoke(this);
    }

    #endregion Private Methods

    #region Member variables

    private static int s_colorMultVersion = 0;
    private static int s_whiteConfigVersion = 0;
    private static int s_blurVersion = 0;

    private Color? m_tagColor = null;
    private string m_group = "";
    private string m_group2 = "";
    private EBitDepth m_bitDepth = EBitDepth.Bit8;
    private float[] m_whiteEmitterCCTs = System.Array.Empty<float>();
    private EWhiteDimBehaviour m_whiteDimBehaviour = EWhiteDimBehaviour.constantColour;
    private float m_intensityMult = 1f;
    private float m_temperatureAdjust = 0f;
    private float m_tintAdjust = 0f;
    private byte m_blur = 0;
    private StripGeometry m_geometry;
    private ELEDType m_ledType = ELEDType.RGB;

    private int m_dmxStartUniverse;
    private int m_dmxStartAddress;
    private int m_dmxLastUniverse;
    private int m_dmxLastAddress;
    private EDMXUniverseType m_dmxUniverseType;
    private int m_dmxBreakUniverseAfter;
    private int m_dmxAddressOffset = 1;
    private int m_dmxStartAddressInNextUniverse;
    private bool m_isDmxAddressesDirty;
    private DMXAddress[] m_dmxAddresses;
    private Point[] m_pointsOnPath = new Point[0];
    private uint m_updateVersion;
    private object m_loadingLock = new();

    #endregion Member variables
}
