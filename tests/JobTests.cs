/*
 * End-to-end tests that start the launcher as a child process under a chosen locale, temporary
 * directory and PATH, then compare what msiexec received and the exit status with expected lines.
 * Most tests go through Run, which puts the stubs directory first on PATH so the msiexec found
 * there answers. The failure test leaves stubs off PATH and dismisses the error window with
 * xdotool. Each test gets a fresh directory from the constructor, removed in Dispose, and
 * AssertNothingLeft checks it is empty after a run.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Each job runs the built launcher with mono as its own process, as the README's start does, with
// its own temp path so that what it extracts and leaves behind can be seen.
public class JobTests : IDisposable
{
    private static readonly string Stubs = FindStubs(AppDomain.CurrentDomain.BaseDirectory);
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own directory; the N
    /// format gives 32 hex digits without hyphens.
    /// </summary>
    private readonly string temporaryPath = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));

    public JobTests()
    {
        Directory.CreateDirectory(temporaryPath);
    }

    public void Dispose()
    {
        Directory.Delete(temporaryPath, true);
    }

    /// <summary>
    /// Walks up from the given directory until one holds a stubs folder; TrimEnd is needed because
    /// GetDirectoryName of a path ending in a separator returns that same directory. If no ancestor
    /// has one, the root's parent is null and Path.Combine throws.
    /// </summary>
    private static string FindStubs(string directory)
    {
        string stubs = Path.Combine(directory, "stubs");
        return Directory.Exists(stubs) ? stubs : FindStubs(Path.GetDirectoryName(directory.TrimEnd(Path.DirectorySeparatorChar)));
    }

    private static string FirstLine(string path)
    {
        return File.ReadAllLines(path)[0];
    }

    private Process Start(string language, string path, string arguments)
    {
        ProcessStartInfo startInfo = new ProcessStartInfo("mono", "\"" + typeof(InstallerLauncher).Assembly.Location + "\" " + arguments);
        startInfo.UseShellExecute = false;
        startInfo.RedirectStandardOutput = true;
        // Both variables take precedence over LANG in locale lookup, so they are removed to let
        // the LANG given by each test pick the language.
        startInfo.EnvironmentVariables.Remove("LC_ALL");
        startInfo.EnvironmentVariables.Remove("LC_MESSAGES");
        startInfo.EnvironmentVariables["LANG"] = language;
        // Points the launcher's temporary files into this test's directory, where
        // AssertNothingLeft can inspect them.
        startInfo.EnvironmentVariables["TMPDIR"] = temporaryPath;
        startInfo.EnvironmentVariables["PATH"] = path;
        return Process.Start(startInfo);
    }

    // Returns what msiexec got, one argument a line, and the launcher's exit status last.
    private string[] Run(string language, string arguments)
    {
        using (Process launcher = Start(language, Stubs + ":" + Environment.GetEnvironmentVariable("PATH"), arguments))
        {
            // Reading all output before WaitForExit keeps the child from blocking on a full pipe.
            string output = launcher.StandardOutput.ReadToEnd();
            launcher.WaitForExit();
            // The exit code is appended after the output, so with newline-ended output it becomes
            // the final element, e.g. "0".
            return (output + launcher.ExitCode).Split('\n');
        }
    }

    private void AssertNothingLeft()
    {
        Assert.Empty(Directory.GetFileSystemEntries(temporaryPath));
    }

    [Fact]
    public void InstallExtractsThePackageAndHandsOnTheOptions()
    {
        string[] received = Run("en_US.UTF-8", "/qn \"INSTALLDIR=/opt/with space\"");
        string package = received[1];
        // The argument holding a space must arrive as one line, and the line after the package
        // path must match the first line of stubs/installer.msi.
        Assert.Equal(new[] { "/i", package, FirstLine(Path.Combine(Stubs, "installer.msi")), "/qn", "INSTALLDIR=/opt/with space", "0" }, received);
        Assert.Equal("main.msi", Path.GetFileName(package));
        // The package sits one subdirectory below temporaryPath, so two GetDirectoryName steps
        // reach temporaryPath.
        Assert.Equal(temporaryPath, Path.GetDirectoryName(Path.GetDirectoryName(package)));
        AssertNothingLeft();
    }

    [Fact]
    public void InstallAddsTheTransformOfTheUsersLanguageOnly()
    {
        string[] received = Run("de_DE.UTF-8", "/qn");
        string transform = Path.Combine(Path.GetDirectoryName(received[1]), "de.mst");
        // Elements 0 to 2 are /i, the package and its first line; the five from index 3 are the
        // de.mst path beside the package, its first line, TRANSFORMSSECURE=1, /qn and exit status
        // 0.
        Assert.Equal(new[] { "TRANSFORMS=" + transform, FirstLine(Path.Combine(Stubs, "de.mst")), "TRANSFORMSSECURE=1", "/qn", "0" }, new ArraySegment<string>(received, 3, 5));
        // A ja_JP locale must yield no TRANSFORMS= argument at all.
        Assert.DoesNotContain(Run("ja_JP.UTF-8", "/qn"), line => line.StartsWith("TRANSFORMS=", StringComparison.Ordinal));
    }

    [Fact]
    public void UninstallRemovesTheProductByItsCode()
    {
        string[] received = Run("en_US.UTF-8", "Uninstall /qn");
        Assert.Equal(new[] { "/x", File.ReadAllText(Path.Combine(Stubs, "product-code")).Trim(), "/qn", "0" }, received);
        AssertNothingLeft();
    }

    [Fact]
    public void FailureShowsTheErrorBoxAndEndsWith1603()
    {
        using (Process launcher = Start("en_US.UTF-8", Environment.GetEnvironmentVariable("PATH"), "/qn"))
        {
            try
            {
                // timeout caps the waiting xdotool search at 30 seconds; if it ends with no window
                // id, ReadLine returns null and the assertion fails.
                Process search = Process.Start(new ProcessStartInfo("timeout", "30 xdotool search --sync --name \" Setup$\"") { UseShellExecute = false, RedirectStandardOutput = true });
                string window = search.StandardOutput.ReadLine();
                Assert.NotNull(window);
                Process.Start("xdotool", "key --window " + window + " Return").WaitForExit();
                Assert.True(launcher.WaitForExit(30000));
            }
            finally
            {
                // Kills a launcher still running after a failed step so no process outlives the
                // test.
                if (!launcher.HasExited) launcher.Kill();
            }
            // A Unix exit status keeps only the low 8 bits, so 1603 is seen as 1603 & 255 = 67.
            Assert.Equal(1603 & 255, launcher.ExitCode);
        }
        AssertNothingLeft();
    }

    [Fact]
    public void InstallReturnsTheExitCodeOfMsiexec()
    {
        string msiexec = Path.Combine(temporaryPath, "msiexec.exe");
        // A shell script named msiexec.exe, made executable and placed first on PATH, exits with 3
        // so the launcher's status can be compared with it.
        File.WriteAllText(msiexec, "#!/bin/sh\nexit 3\n");
        Process.Start("chmod", "+x \"" + msiexec + "\"").WaitForExit();
        using (Process launcher = Start("en_US.UTF-8", temporaryPath + ":" + Environment.GetEnvironmentVariable("PATH"), "/qn"))
        {
            // AssertNothingLeft is not called here, since the script itself stays in the temporary
            // directory.
            launcher.WaitForExit();
            Assert.Equal(3, launcher.ExitCode);
        }
    }
}
