using System.Diagnostics;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenteVel.Tests;

/// <summary>
/// Runs the program's own self-check switches the way a user does, and expects exit code 0 and a
/// result file holding only PASS lines.
/// </summary>
public class SelfCheckTests
{
    internal static string Folder => AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// The program started as a user starts it, with a home of its own, so that no saved account
    /// or settings of this machine's user take part.
    /// </summary>
    internal static ProcessStartInfo Program(string arguments, string home)
    {
        var start = new ProcessStartInfo("mono", ("RenteVel.exe " + arguments).Trim()) { WorkingDirectory = Folder, UseShellExecute = false };
        start.EnvironmentVariables["HOME"] = home;
        return start;
    }

    internal static string NewHome() => Path.Combine(Path.GetTempPath(), "RenteVelHome-" + Guid.NewGuid().ToString("N"));

    internal static int RunProgram(string arguments, int seconds = 300)
    {
        using var process = Process.Start(Program(arguments, NewHome()))!;
        if (!process.WaitForExit(seconds * 1000)) { process.Kill(); throw new TimeoutException(arguments); }
        return process.ExitCode;
    }

    [Theory]
    [InlineData("--records-test", "records-test-results.txt")]
    [InlineData("--license-test", "license-tests.txt")]
    [InlineData("--devices-test", "devices-tests.txt")]
    [InlineData("--email-test", "email-tests.txt")]
    [InlineData("--self-test", "self-test.txt")]
    public void SwitchPassesEveryCheck(string option, string resultFile)
    {
        var file = Path.Combine(Folder, resultFile);
        File.Delete(file);
        Assert.Equal(0, RunProgram(option));
        var lines = File.ReadAllLines(file);
        Assert.NotEmpty(lines);
        Assert.All(lines, line => Assert.StartsWith("PASS ", line));
    }
}
