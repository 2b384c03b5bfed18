using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using Prilenia.UI.ViewModels;

namespace Prilenia.Tests;

public class StartTests
{
    [AvaloniaFact]
    public void Container_makes_the_main_window_on_the_dashboard()
    {
        using var services = TestSupport.NewServices();
        var main = services.GetRequiredService<MainWindowViewModel>();
        Assert.IsType<DashboardViewModel>(main.CurrentView);
        Assert.Equal("Dashboard", main.PageTitle);
    }
}
