using JalleDor.UI;

namespace JalleDor.Example;

/// <summary>The example app: one main window showing <see cref="Counter"/>.</summary>
public sealed class App : Application
{
    public override void OnFrameworkInitializationCompleted()
    {
        if (Lifetime is DesktopApplicationLifetime desktop)
            desktop.MainWindow = new Window { Title = "JalleDor Example", Content = new Counter() };
    }
}
