using System.Windows;

// The default styles of FormLayoutContainer and FormLayoutElement live in Themes/generic.xaml.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
