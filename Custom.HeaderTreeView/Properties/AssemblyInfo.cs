using System.Windows;

// The default styles of HeaderTreeView and HeaderTreeViewItem live in Themes/generic.xaml.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
