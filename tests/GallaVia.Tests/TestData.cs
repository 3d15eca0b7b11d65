using System.Runtime.CompilerServices;

namespace GallaVia.Tests;

/// <summary>Every store writes under LocalApplicationData: on Linux that follows XDG_DATA_HOME, set here to a temp folder.</summary>
internal static class TestData
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "gallavia-tests-" + Guid.NewGuid().ToString("N"));

    public static string AppFolder => Path.Combine(Root, "GallaVia");

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
    }
}

/// <summary>Keeps every progress report, from whichever thread it comes.</summary>
internal sealed class Collect<T> : IProgress<T>
{
    public readonly List<T> Items = new();
    public void Report(T value) { lock (Items) Items.Add(value); }
}
