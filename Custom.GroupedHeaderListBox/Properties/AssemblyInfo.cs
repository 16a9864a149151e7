using System.Windows;

// The default styles of GroupedHeaderListBox and GroupedHeaderListBoxItem live in Themes/generic.xaml.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
