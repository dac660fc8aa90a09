/*
 * The game started once for the in-process plug-in tests: the example's GameHost does the
 * loader's and the game's part on the stand-ins in a temp folder, as the program does. The
 * stand-ins keep global state, so the load runs once per test run and every in-process test sits
 * in the "Game" collection. Scenarios that need another config at start run the built example as
 * a child process instead (RunExample; RunUntilQuit for a dev scenario that quits the game).
 */
using System.Diagnostics;
using UltimateCombatArena.Example;
using Xunit;

namespace UltimateCombatArena.Tests.Plugin;

public sealed class GameFixture : IDisposable
{
    public const string ConfigName = "com.pelnorio.UltimateCombatArena.cfg";

    public GameFixture()
    {
        Folder = NewFolder();
        LoadLog = Capture(() => GameHost.Start(Folder));
    }

    public string Folder { get; }

    /// <summary>Everything the load printed: the loader's log lines and the engine's.</summary>
    public string LoadLog { get; }

    /// <summary>Runs one console line as the program does and returns what it printed.</summary>
    public string Submit(string line) => Capture(() => GameHost.Submit(line));

    /// <summary>What the action printed; the stand-ins' logs write to the console.</summary>
    public static string Capture(Action action)
    {
        TextWriter previous = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(previous);
        }
        return writer.ToString();
    }

    /// <summary>The lines of a dev scenario's report in the output, from its title on.</summary>
    public static string[] Report(string output, string name)
    {
        Assert.Contains($"[DevScenario] {name} report", output);
        return output[output.IndexOf($"[DevScenario] {name} report", StringComparison.Ordinal)..].Split('\n');
    }

    /// <summary>
    /// Runs the built example in a fresh folder whose config file holds <paramref name="config"/>,
    /// hands its output and the folder to <paramref name="check"/>, then removes the folder.
    /// </summary>
    public static void RunExample(string config, Action<string, string> check, params string[] lines) =>
        RunExample(config, null, 60_000, null, check, lines);

    /// <summary>
    /// Runs the built example with <c>--until-quit</c> until the game quits by itself (a dev
    /// scenario with QuitAfterScenario), the host's preset file holding <paramref name="preset"/>.
    /// </summary>
    /// <param name="typed">A console line typed into standard input once the output shows its cue.</param>
    public static void RunUntilQuit(string config, string preset, Action<string, string> check,
        (string Cue, string Line)? typed = null) =>
        RunExample(config, preset, 600_000, typed, check, new[] { "--until-quit" });

    private static void RunExample(string config, string preset, int waitMs, (string Cue, string Line)? typed,
        Action<string, string> check, string[] lines)
    {
        string folder = NewFolder();
        Directory.CreateDirectory(Path.Combine(folder, "config", "UltimateCombatArena"));
        File.WriteAllText(Path.Combine(folder, "config", ConfigName), config);
        if (preset != null)
        {
            File.WriteAllText(Path.Combine(folder, "config", "UltimateCombatArena", "match-preset.txt"), preset);
        }
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "UltimateCombatArena.Example.dll"));
        start.ArgumentList.Add(folder);
        foreach (string line in lines)
        {
            start.ArgumentList.Add(line);
        }
        using Process process = Process.Start(start)!;
        if (typed == null)
        {
            process.StandardInput.Close();
        }
        Task<string> error = process.StandardError.ReadToEndAsync();
        var read = new System.Text.StringBuilder();
        string? printed;
        while ((printed = process.StandardOutput.ReadLine()) != null)
        {
            read.AppendLine(printed);
            if (typed != null && printed.Contains(typed.Value.Cue, StringComparison.Ordinal))
            {
                process.StandardInput.WriteLine(typed.Value.Line);
                process.StandardInput.Close();
                typed = null;
            }
        }
        string output = read.ToString();
        Assert.True(process.WaitForExit(waitMs), "the example did not end");
        Assert.True(process.ExitCode == 0, "exit " + process.ExitCode + ": " + error.Result);
        try
        {
            check(output + error.Result, folder);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    public void Dispose() => Directory.Delete(Folder, true);

    private static string NewFolder() => Path.Combine(Path.GetTempPath(), "uca-test-" + Guid.NewGuid().ToString("N"));
}

[CollectionDefinition("Game")]
public sealed class GameCollection : ICollectionFixture<GameFixture>
{
}
