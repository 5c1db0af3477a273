/*
 * Defines a WPF shader effect whose pixel shader is loaded once, from the application's pack
 * resource Effects/DisabledEffect.ps, and then shared by every instance.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace WELROREL.User.Desktop.Effects
{
    public class DisabledEffect : ShaderEffect
    {
        /// <summary>
        /// Bound to sampler register 0 of the pixel shader.
        /// </summary>
        public static readonly DependencyProperty InputProperty = RegisterPixelShaderSamplerProperty("Input", typeof(DisabledEffect), 0);

        static readonly PixelShader Shader;

        static DisabledEffect()
        {
            try
            {
                Shader = new() { UriSource = new Uri("pack://application:,,,/Effects/DisabledEffect.ps") };
            }
            catch { }
        }

        public DisabledEffect()
        {
            PixelShader = Shader;
            // Pushes the current Input value to the shader, so the sampler is set from the start.
            UpdateShaderValue(InputProperty);
        }

        public Brush Input
        {
            get => (Brush)GetValue(InputProperty);
            set => SetValue(InputProperty, value);
        }

        /// <summary>
        /// Freezable calls this to create new instances when the effect is cloned.
        /// </summary>
        protected override Freezable CreateInstanceCore() => new DisabledEffect();
    }
}
