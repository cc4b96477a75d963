/*
 * Configures headless Avalonia for the whole test assembly and, before any test runs, points the
 * app's config, cache, data, home and temp folders into one folder per process under the system
 * temp path, so runs never touch the user's real files. Tests run one at a time because they share
 * these folders and the app's shared singletons.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(GalmeZo.Tests.TestApp))]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GalmeZo.Tests;

/// <summary>Headless Avalonia for the tests, with config and cache folders of the tests' own.</summary>
public static class TestApp
{
    /// <summary>
    /// The process id in the name keeps concurrent test runs in separate folders.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "galmezo-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_CACHE_HOME", Path.Combine(Root, "cache"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("HOME", Path.Combine(Root, "home"));
        Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateDirectory(Path.Combine(Root, "tmp")).FullName);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true });
}
