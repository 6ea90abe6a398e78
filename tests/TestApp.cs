/*
 * Sets up a headless Avalonia application with the Fluent theme for every test. It also provides
 * Host, which shows the editor in a window and drives it with synthetic mouse and keyboard input.
 * Each Host action runs the queued dispatcher jobs, so the UI reflects the input before a test
 * asserts. WaitUntil polls for work that finishes later. Tabs, FormulaBar and Grid find their
 * controls by searching the editor's logical tree.
 */
using System;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Xunit;
using SpreadsheetEditor.Controls;
using SpreadsheetEditor.Controls.ViewModels;

[assembly: AvaloniaTestApplication(typeof(SpreadsheetEditor.Tests.TestApp))]
// The tests share one UI thread, where one test's waiting would run another's steps.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpreadsheetEditor.Tests;

public class TestApp : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    /// <summary>
    /// Builds the app on the headless platform with default options, as named by the
    /// AvaloniaTestApplication attribute above.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>().UseHeadless(new());
}

// A window hosting the editor, driven as a user drives it.
public sealed class Host
{
    public readonly Controls.SpreadsheetEditor Editor = new();
    public readonly Window Window;

    public Host()
    {
        Window = new Window { Content = Editor, Width = 900, Height = 600 };
        Window.Show();
        // Runs the queued jobs so the window is shown and laid out before any click is translated
        // to it.
        Dispatcher.UIThread.RunJobs();
    }

    public SpreadsheetViewModel Sheet => (SpreadsheetViewModel)Editor.DataContext!;

    /// <summary>
    /// Takes every Button in the editor as a tab, and the cast requires each one's content to be a
    /// string.
    /// </summary>
    public string[] Tabs => [.. Editor.GetLogicalDescendants().OfType<Button>().Select(tab => (string)tab.Content!)];

    /// <summary>The active sheet is editable and no tab says it is loading or has failed.</summary>
    public bool Loaded => !FormulaBar.IsReadOnly && !Tabs.Any(tab => tab.EndsWith(')'));

    /// <summary>
    /// The first TextBox in the tree is taken to be the formula bar.
    /// </summary>
    public TextBox FormulaBar => Editor.GetLogicalDescendants().OfType<TextBox>().First();

    public SheetGrid Grid => Editor.GetLogicalDescendants().OfType<SheetGrid>().Single();

    public void SelectTab(int index)
    {
        // Raises the click event directly, not through pointer input; index counts all buttons in
        // tree order.
        Editor.GetLogicalDescendants().OfType<Button>().ElementAt(index).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    // At the default column width.
    public void ClickCell(int row, int column)
    {
        // Aims inside a 64 by 22 cell, 30 right and 11 down from its corner; cell (1, 1) gives
        // grid point (94, 33), which is then translated into window coordinates.
        var point = Grid.TranslatePoint(new Point(64 * column + 30, 22 * row + 11), Window)!.Value;
        Window.MouseDown(point, MouseButton.Left, RawInputModifiers.None);
        Window.MouseUp(point, MouseButton.Left, RawInputModifiers.None);
    }

    public void Type(string text, PhysicalKey end)
    {
        Window.KeyTextInput(text);
        Window.KeyPressQwerty(end, RawInputModifiers.None);
        // Runs the jobs queued by the key press so the edit is applied before the caller asserts.
        Dispatcher.UIThread.RunJobs();
    }

    public static void WaitUntil(Func<bool> condition)
    {
        // Checks the condition before each wait and returns at once if it already holds. Otherwise
        // it polls every 10 ms, running dispatcher jobs so queued work can finish, and fails with
        // "timed out" after 10 seconds.
        for (var deadline = DateTime.UtcNow.AddSeconds(10); !condition(); Thread.Sleep(10))
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Dispatcher.UIThread.RunJobs();
        }
    }
}
