/*
 * Holds the colour temperature of each white emitter and the dimming behaviour for the chosen LED
 * type. Call setLedType before seed, because seed accepts an array only if its length matches the
 * current type's emitter count. setLedType reloads defaults only when the emitter count changes,
 * which keeps edited values otherwise. CCT1 to CCT3 index the array: missing slots read 0 and
 * writes to them are dropped.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using static ELM.Model.StripFixture;

namespace ELM.ViewModel.Stage;

/// <summary>
/// View state for the white-emitter CCT block: which emitters the chosen LED
/// type exposes, the CCT per emitter, and the slider-dim behaviour.
/// </summary>
public sealed class WhiteEmitterConfigVM : ObservableObject
{
    public WhiteEmitterConfigVM(Func<ELEDType, float[]>? defaultsProvider = null)
    {
        // With no provider, defaults come from defaultWhiteEmitterCCTs.
        m_defaults = defaultsProvider;
    }

    // Supplies the CCT per emitter (null = generic defaults).
    private readonly Func<ELEDType, float[]>? m_defaults;
    private float[] m_ccts = Array.Empty<float>();
    private EWhiteDimBehaviour m_dim;
    private ELEDType m_ledType;

    public void setLedType(ELEDType type)
    {
        m_ledType = type;
        // Switching between two types with the same emitter count keeps the user's values.
        if (m_ccts.Length != whiteEmitterCount(type))
        {
            // A provider that returns null also falls back to the generic defaults.
            m_ccts = m_defaults?.Invoke(type) ?? defaultWhiteEmitterCCTs(type);
        }

        raiseAll();
    }

    public void seed(float[]? ccts, EWhiteDimBehaviour dim)
    {
        if (ccts != null && ccts.Length == whiteEmitterCount(m_ledType))
        {
            // Copied so that later edits do not write into the caller's array.
            m_ccts = (float[])ccts.Clone();
        }

        m_dim = dim;
        raiseAll();
        // Raised by hand because the field was assigned directly rather than through SetProperty.
        OnPropertyChanged(nameof(DimBehaviour));
    }

    /// <summary>
    /// Returns the live array, so CCT setter writes show up here.
    /// </summary>
    public float[] EmitterCCTs => m_ccts;

    public EWhiteDimBehaviour DimBehaviour
    {
        get => m_dim;
        set => SetProperty(ref m_dim, value);
    }

    public static EWhiteDimBehaviour[] DimBehaviours =>
    new[] { EWhiteDimBehaviour.constantColour, EWhiteDimBehaviour.dimToWarm };

    public bool IsWhiteEmitterType => isMultiEmitterWhite(m_ledType);
    public bool HasEmitter1 => whiteEmitterCount(m_ledType) >= 1;
    public bool HasEmitter2 => whiteEmitterCount(m_ledType) >= 2;
    public bool HasEmitter3 => whiteEmitterCount(m_ledType) >= 3;
    public bool HasMultipleEmitters => whiteEmitterCount(m_ledType) >= 2;

    public double CCT1
    {
        get => at(0);
        set => set(0, value);
    }

    public double CCT2
    {
        get => at(1);
        set => set(1, value);
    }

    public double CCT3
    {
        get => at(2);
        set => set(2, value);
    }

    private double at(int i) => i < m_ccts.Length ? m_ccts[i] : 0f;

    /// <summary>
    /// Writes past the array are ignored, and no change notification is raised.
    /// </summary>
    private void set(int i, double v)
    {
        if (i < m_ccts.Length)
        {
            m_ccts[i] = (float)v;
        }
    }

    private void raiseAll()
    {
        OnPropertyChanged(nameof(IsWhiteEmitterType));
        OnPropertyChanged(nameof(HasEmitter1));
        OnPropertyChanged(nameof(HasEmitter2));
        OnPropertyChanged(nameof(HasEmitter3));
        OnPropertyChanged(nameof(HasMultipleEmitters));
        OnPropertyChanged(nameof(CCT1));
        OnPropertyChanged(nameof(CCT2));
        OnPropertyChanged(nameof(CCT3));
    }
}
