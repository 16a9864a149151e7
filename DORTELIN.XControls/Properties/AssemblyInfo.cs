using System.Windows;

// The default styles of the controls that set DefaultStyleKey live in Themes/generic.xaml.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
