using System.Windows;

// The default style of ColorPicker, which sets DefaultStyleKey, lives in Themes/generic.xaml.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
