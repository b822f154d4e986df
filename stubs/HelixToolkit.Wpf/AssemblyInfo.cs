// Stands in for the HelixToolkit.Wpf assembly attributes: the XAML namespace URI.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://helix-toolkit.org/wpf", "HelixToolkit.Wpf")]
[assembly: XmlnsPrefix("http://helix-toolkit.org/wpf", "h")]
