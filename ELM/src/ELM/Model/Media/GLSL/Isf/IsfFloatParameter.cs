/*
 * Wraps a float or int configuration property as a named ISF input that is uploaded as a
 * one-component uniform at the given location. The value is read at every Apply, so a property
 * change shows up at the next upload.
 */
using ELM.Model.Media.Anim;
using ELM.View;
using SharpGL;

namespace ELM.Model.Media.GLSL.Isf;

public sealed class IsfFloatParameter : IIsfParameter
{
    public string Name { get; }
    public string Type => "float";

    public Configuration.DoubleProperty Property { get; }

    public IsfFloatParameter(string name, Configuration.DoubleProperty property)
    {
        Name = name;
        Property = property;
    }

    public void Apply(OpenGL gl, int location)
    {
        // The double is narrowed to float because the uniform is single precision.
        gl.Uniform1(location, (float)Property.Value);
    }

    public CommunityToolkit.Mvvm.ComponentModel.ObservableObject? AsNumberProperty() => Property;
}

public sealed class IsfIntParameter : IIsfParameter
{
    public string Name { get; }
    public string Type => "int";

    public Configuration.IntProperty Property { get; }

    public IsfIntParameter(string name, Configuration.IntProperty property)
    {
        Name = name;
        Property = property;
    }

    public void Apply(OpenGL gl, int location)
    {
        gl.Uniform1(location, Property.Value);
    }

    public CommunityToolkit.Mvvm.ComponentModel.ObservableObject? AsNumberProperty() => Property;
}
