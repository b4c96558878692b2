// Stand-in for the Xceed WPF toolkit (Xceed.Wpf.Toolkit), which no registry here serves:
// maps the toolkit's XAML namespace onto this assembly's number boxes.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]
