// Stands in for the WPF-UI package, which no registry here serves.
// The markup compiler maps the ui: prefix through this attribute, and honours it only in a
// referenced assembly, which is why the stand-in is an assembly of its own.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsPrefix("http://schemas.lepo.co/wpfui/2022/xaml", "ui")]
