/*
 * Picks the data template for an ISF shader parameter from the parameter's runtime type, using one
 * template property per type.
 */
using System.Windows;
using System.Windows.Controls;
using ELM.Model.Media.GLSL.Isf;

namespace ELM.View.Media
{
    public sealed class IsfParamTemplateSelector : DataTemplateSelector
    {
        public DataTemplate FloatTemplate { get; set; }
        public DataTemplate IntTemplate { get; set; }
        public DataTemplate ColorTemplate { get; set; }
        public DataTemplate Point2DTemplate { get; set; }
        public DataTemplate BoolTemplate { get; set; }
        public DataTemplate EventTemplate { get; set; }

        /// <summary>
        /// Checks run in order and the first matching type wins; any other item goes to the base
        /// selector, which returns null by default.
        /// </summary>
        public override DataTemplate SelectTemplate(
            object item, DependencyObject container)
        {
            if (item is IsfFloatParameter) return FloatTemplate;
            if (item is IsfIntParameter) return IntTemplate;
            if (item is IsfColorParameter) return ColorTemplate;
            if (item is IsfPoint2DParameter) return Point2DTemplate;
            if (item is IsfBoolParameter) return BoolTemplate;
            if (item is IsfEventParameter) return EventTemplate;
            return base.SelectTemplate(item, container);
        }
    }
}
