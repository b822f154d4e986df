/*
 * Adapts multi-channel and trigger configuration to ISF uniforms: a point uploads two floats, a
 * color uploads four with alpha fixed at 1, and a bool or an event uploads an int. Each Apply
 * reads the live property values, so a caller only has to invoke it once per draw with the uniform
 * location. The color parameter also raises a change notification for its Swatch whenever any
 * channel changes, so a bound view can redraw the brush. The event parameter keeps a pending flag
 * that Trigger sets and the next Apply consumes.
 */
using ELM.Model.Media.Anim;
using ELM.View;
using SharpGL;

namespace ELM.Model.Media.GLSL.Isf;

public sealed class IsfPoint2DParameter : IIsfParameter
{
    public string Name { get; }
    public string Type => "point2D";

    public LocalizedString DisplayName { get; }
    public Configuration.DoubleProperty X { get; }
    public Configuration.DoubleProperty Y { get; }

    public IsfPoint2DParameter(string name, LocalizedString displayName,
        Configuration.DoubleProperty x, Configuration.DoubleProperty y)
    {
        Name = name;
        DisplayName = displayName;
        X = x;
        Y = y;
    }

    public void Apply(OpenGL gl, int location)
    {
        gl.Uniform2(location, (float)X.Value, (float)Y.Value);
    }

    public CommunityToolkit.Mvvm.ComponentModel.ObservableObject? AsNumberProperty() => X;
}

// ISF isColor input: a float4, 0-1 per channel, alpha pinned at 1.
public sealed class IsfColorParameter : CommunityToolkit.Mvvm.ComponentModel.ObservableObject, IIsfParameter
{
    public string Name { get; }
    public string Type => "color";
    public LocalizedString DisplayName { get; }
    public Configuration.DoubleProperty R { get; }
    public Configuration.DoubleProperty G { get; }
    public Configuration.DoubleProperty B { get; }

    public IsfColorParameter(string name, LocalizedString displayName,
        Configuration.DoubleProperty r, Configuration.DoubleProperty g, Configuration.DoubleProperty b)
    {
        Name = name;
        DisplayName = displayName;
        R = r;
        G = g;
        B = b;
        // One observable Swatch across the three channels, so the picker
        // swatch repaints in step with the numeric entries.
        R.PropertyChanged += OnChannelChanged;
        G.PropertyChanged += OnChannelChanged;
        B.PropertyChanged += OnChannelChanged;
    }

    private void OnChannelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => OnPropertyChanged(nameof(Swatch));

    /// <summary>
    /// A new brush is built on every read, so each Swatch notification yields a fresh color from
    /// the current channel values.
    /// </summary>
    public System.Windows.Media.Brush Swatch => new System.Windows.Media.SolidColorBrush(
        System.Windows.Media.Color.FromRgb(ToByte(R.Value), ToByte(G.Value), ToByte(B.Value)));

    /// <summary>
    /// Scales a 0-1 channel to a byte with rounding and clamping: 0.5 gives 127.5, which rounds to
    /// even as 128; -0.2 clamps to 0 and 1.3 clamps to 255.
    /// </summary>
    private static byte ToByte(double v) => (byte)Math.Max(0, Math.Min(255, Math.Round(v * 255)));

    public void Apply(OpenGL gl, int location)
        => gl.Uniform4(location, (float)R.Value, (float)G.Value, (float)B.Value, 1f);

    public CommunityToolkit.Mvvm.ComponentModel.ObservableObject? AsNumberProperty() => R;
}

// ISF bool input: an int uniform, 1 while true.
public sealed class IsfBoolParameter : IIsfParameter
{
    public string Name { get; }
    public string Type => "bool";
    public Configuration.BoolProperty Property { get; }

    public IsfBoolParameter(string name, Configuration.BoolProperty property)
    {
        Name = name;
        Property = property;
    }

    public void Apply(OpenGL gl, int location)
        => gl.Uniform1(location, (bool)Property.Value ? 1 : 0);

    public CommunityToolkit.Mvvm.ComponentModel.ObservableObject? AsNumberProperty() => Property;
}

// ISF event input: an int uniform, 1 for exactly one Apply after a Trigger(),
// 0 otherwise.
public sealed class IsfEventParameter : IIsfParameter
{
    /// <summary>
    /// Volatile, so that a Trigger on another thread is seen by the render thread's next Apply
    /// without a lock.
    /// </summary>
    private volatile bool m_pending;

    public string Name { get; }
    public string Type => "event";
    public LocalizedString DisplayName { get; }
    public Configuration.BoolProperty Property { get; }

    public IsfEventParameter(string name, LocalizedString displayName, Configuration.BoolProperty property)
    {
        Name = name;
        DisplayName = displayName;
        Property = property;
    }

    public void Trigger() => m_pending = true;

    public void Apply(OpenGL gl, int location)
    {
        // Reading and then clearing the flag means each trigger reaches the shader for a single
        // upload; several Triggers before that Apply still produce only one 1.
        bool pending = m_pending;
        m_pending = false;
        gl.Uniform1(location, pending ? 1 : 0);
    }

    public CommunityToolkit.Mvvm.ComponentModel.ObservableObject? AsNumberProperty() => Property;
}
