// Stand-in for the MaterialDesignThemes library, written from the app's callers:
// maps the XML namespace the XAML uses to this assembly's CLR namespace.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]
