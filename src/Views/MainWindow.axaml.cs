/*
 * Window shell that only loads its markup.
 */
using Avalonia.Controls;

namespace Prilenia.UI.Views;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
