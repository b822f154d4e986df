// Stands in for ShaderEffectRGBFilter.BlendingEffect: holds the base and blend images and draws its input unchanged (no blending is rendered).
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace ShaderEffectRGBFilter
{
    public class BlendingEffect : ShaderEffect
    {
        /// <summary>The implicit input: the rendered element the shader samples.</summary>
        public static readonly DependencyProperty InputProperty =
            ShaderEffect.RegisterPixelShaderSamplerProperty("Input", typeof(BlendingEffect), 0);

        public static readonly DependencyProperty BaseImageProperty = DependencyProperty.Register(
            nameof(BaseImage), typeof(Brush), typeof(BlendingEffect), new PropertyMetadata(null));

        public static readonly DependencyProperty BlendImageProperty = DependencyProperty.Register(
            nameof(BlendImage), typeof(Brush), typeof(BlendingEffect), new PropertyMetadata(null));

        public BlendingEffect()
        {
            PixelShader = PassThroughShader.Shader;
            UpdateShaderValue(InputProperty);
        }

        public Brush BaseImage
        {
            get { return (Brush)GetValue(BaseImageProperty); }
            set { SetValue(BaseImageProperty, value); }
        }

        public Brush BlendImage
        {
            get { return (Brush)GetValue(BlendImageProperty); }
            set { SetValue(BlendImageProperty, value); }
        }
    }
}
