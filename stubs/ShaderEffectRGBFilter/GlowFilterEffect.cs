// Stands in for ShaderEffectRGBFilter.GlowFilterEffect: keeps the glow radius and draws its input unchanged (no glow is rendered).
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace ShaderEffectRGBFilter
{
    public class GlowFilterEffect : ShaderEffect
    {
        /// <summary>The implicit input: the rendered element the shader samples.</summary>
        public static readonly DependencyProperty InputProperty =
            ShaderEffect.RegisterPixelShaderSamplerProperty("Input", typeof(GlowFilterEffect), 0);

        public static readonly DependencyProperty RadiusProperty = DependencyProperty.Register(
            nameof(Radius), typeof(double), typeof(GlowFilterEffect), new PropertyMetadata(0.0));

        public GlowFilterEffect()
        {
            PixelShader = PassThroughShader.Shader;
            UpdateShaderValue(InputProperty);
        }

        public double Radius
        {
            get { return (double)GetValue(RadiusProperty); }
            set { SetValue(RadiusProperty, value); }
        }
    }
}
