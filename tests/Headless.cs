/*
 * TestApp configures the headless application with the Fluent theme and Skia rendering. Headless
 * starts one session for it and runs each delegate on that session's UI thread, blocking until the
 * delegate finishes and rethrowing its exceptions into the test.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;

namespace Tests;

// The one headless Avalonia session (Skia rendering) that every UI test runs in.
public sealed class TestApp : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    /// <summary>
    /// Registers a font family under the resource key "Kanit".
    /// </summary>
    public TestApp() => Resources["Kanit"] = new Avalonia.Media.FontFamily("avares://TOURISTServiceUI/Assets/Fonts#Kanit"); // App.axaml of 002

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

public static class Headless
{
    /// <summary>
    /// Started on first use of Headless and shared by every test after that.
    /// </summary>
    static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(TestApp));

    public static void Run(Action action) => Session.Dispatch(action, CancellationToken.None).GetAwaiter().GetResult();

    public static T Run<T>(Func<T> action) => Session.Dispatch(action, CancellationToken.None).GetAwaiter().GetResult();
}
