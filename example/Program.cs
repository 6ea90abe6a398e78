// The shortest host: a window with the editor, which opens the .xlsx file named as the argument
// and saves the active sheet back to it with Ctrl+S.
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Themes.Fluent;

AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().StartWithClassicDesktopLifetime(args);

internal sealed class App : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public override void OnFrameworkInitializationCompleted()
    {
        var desktop = (IClassicDesktopStyleApplicationLifetime)ApplicationLifetime!;
        var path = desktop.Args is [var first, ..] ? first : "book.xlsx";
        var editor = new SpreadsheetEditor.Controls.SpreadsheetEditor();
        var window = new Window { Title = path, Content = editor, Width = 1000, Height = 650 };
        window.Opened += async (_, _) =>
        {
            if (!File.Exists(path)) return;
            await using var file = File.OpenRead(path);
            await editor.LoadXlsxAsync(file);
        };
        // Tunnelling, so that Ctrl+S is seen while a cell or the formula bar is being edited too.
        window.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.S || e.KeyModifiers != KeyModifiers.Control) return;
            using var file = File.Create(path);
            editor.SaveXlsx(file);
        }, RoutingStrategies.Tunnel);
        desktop.MainWindow = window;
    }
}
