// Stand-in for the Xceed WPF toolkit: maps the toolkit's XAML namespace to the PropertyGrid stand-in.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit.PropertyGrid")]
