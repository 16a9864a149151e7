using System.Windows;

// The default styles of NavigationContainer and NavigationContainerItem live in Themes/generic.xaml.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
