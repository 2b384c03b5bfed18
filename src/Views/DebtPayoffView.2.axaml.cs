using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Prilenia.Services;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Prilenia.UI.ViewModels;

namespace Prilenia.UI.Views;

public partial class DebtPayoffView : UserControl
{
    public DebtPayoffView()
    {
        // Loads the markup layout; named controls stay null until this runs.
        InitializeComponent();
    }
}
