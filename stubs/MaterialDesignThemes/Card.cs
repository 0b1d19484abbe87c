// Stand-in for the MaterialDesignThemes library, written from the app's callers:
// Card is a content control shown as a plain border with its padding around the content.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    public class Card : ContentControl
    {
        static Card()
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(PaddingProperty));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
            border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            var template = new ControlTemplate(typeof(Card)) { VisualTree = border };
            template.Seal();
            TemplateProperty.OverrideMetadata(typeof(Card), new FrameworkPropertyMetadata(template));
            BackgroundProperty.OverrideMetadata(typeof(Card), new FrameworkPropertyMetadata(Brushes.White));
        }
    }
}
