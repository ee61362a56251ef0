/*
 * Each test runs Example.exe under mono as a child process on the built loader, sometimes from a
 * throwaway package folder that Package builds, and checks the printed text and which loader files
 * were left or renamed to .gha.old. Run requires exit code 0 and returns everything the host wrote
 * to standard output. PlugIn builds the --plugin option, and leaving it out means the host
 * registers neither the plug-in id nor the CanvasCapture command.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

// Each test is one run of the example host on the built loader, as Rhino and Grasshopper would load it
public class LoaderTests
{
    /// <summary>
    /// Example.exe and CanvasCaptureLoader.gha are both expected in the test output folder.
    /// </summary>
    private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly string Gha = Path.Combine(Bin, "CanvasCaptureLoader.gha");

    // A fresh `canvascapture` package folder whose version folders each hold the built loader
    private static string Package(string manifest, params string[] folders)
    {
        // A random folder under the temp path keeps each package apart from other runs, and
        // nothing here deletes it afterwards.
        string package = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "canvascapture");
        foreach (string folder in folders)
        {
            Directory.CreateDirectory(Path.Combine(package, folder));
            // Every named folder gets a copy of the loader, a non-version folder such as "notes"
            // included.
            File.Copy(Gha, Path.Combine(package, folder, "CanvasCaptureLoader.gha"));
        }
        // The manifest holds only the text given, for example "1.2.0".
        File.WriteAllText(Path.Combine(package, "manifest.txt"), manifest);
        return package;
    }

    private static string Run(string gha, string options)
    {
        // Both paths are quoted so they survive spaces, while options go in as given, which is why
        // PlugIn quotes its own path.
        ProcessStartInfo start = new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\" {2}", Path.Combine(Bin, "Example.exe"), gha, options))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        using (Process host = Process.Start(start))
        {
            // Output is read to the end before WaitForExit so a full pipe cannot leave the host
            // blocked.
            string output = host.StandardOutput.ReadToEnd();
            host.WaitForExit();
            Assert.Equal(0, host.ExitCode);
            return output;
        }
    }

    // Rhino has the CanvasCapture plug-in loaded from this file
    private static string PlugIn(string file)
    {
        return "--plugin \"" + file + "\"";
    }

    [Fact]
    public void TellsGrasshopperItsNameDescriptionAndIcon()
    {
        string output = Run(Gha, PlugIn(Gha));

        Assert.Contains("CanvasCapture by Alex Placeholder <author@maker.example>: Frames a region of the Grasshopper canvas and exports it as a high resolution PNG.", output);
        Assert.Contains("icon 24x24", output);
    }

    [Fact]
    public void TurnsOffTheLoadersOfOldVersions()
    {
        // The run's loader sits in 1.2.0 and the manifest says 1.2.0. The test expects 1.0.0 to be
        // renamed and 1.1.0 kept, since 1.1.0 holds the plug-in file Rhino loaded. It expects
        // 0.9.0, which already has a .gha.old, to be reported and left untouched, and "notes" to
        // be left as it is.
        string package = Package("1.2.0", "0.9.0", "1.0.0", "1.1.0", "1.2.0", "notes");
        File.WriteAllText(Path.Combine(package, "0.9.0", "CanvasCaptureLoader.gha.old"), "");
        File.WriteAllText(Path.Combine(package, "1.1.0", "CanvasCapture.rhp"), "");
        string own = Path.Combine(package, "1.2.0", "CanvasCaptureLoader.gha");

        string output = Run(own, PlugIn(Path.Combine(package, "1.1.0", "CanvasCapture.rhp")));

        string version = new Version(FileVersionInfo.GetVersionInfo(own).FileVersion).ToString(3);
        Assert.Contains("loader " + version + " loaded from " + Path.Combine(package, "1.2.0"), output);
        Assert.Contains("PriorityLoad returned Continue", output);
        Assert.Contains("disabled the loader of old version 1.0.0", output);
        Assert.True(File.Exists(Path.Combine(package, "1.0.0", "CanvasCaptureLoader.gha.old")));
        Assert.False(File.Exists(Path.Combine(package, "1.0.0", "CanvasCaptureLoader.gha")));
        foreach (string kept in new[] { "1.1.0", "1.2.0", "notes" })
        {
            Assert.True(File.Exists(Path.Combine(package, kept, "CanvasCaptureLoader.gha")), kept);
        }
        Assert.Contains("old version 0.9.0 is still installed", output);
        Assert.True(File.Exists(Path.Combine(package, "0.9.0", "CanvasCaptureLoader.gha")));
        Assert.True(File.Exists(Path.Combine(package, "0.9.0", "CanvasCaptureLoader.gha.old")));
    }

    [Fact]
    public void StepsAsideOnClosingOnlyForAWaitingUpdate()
    {
        // The manifest names 1.3.0 while the running loader sits in 1.2.0, so an update is waiting
        // and only 1.2.0 is expected to be renamed.
        string package = Package("1.3.0", "1.2.0", "1.3.0");
        string output = Run(Path.Combine(package, "1.2.0", "CanvasCaptureLoader.gha"), PlugIn(Gha));

        Assert.Contains("Restart Rhino to finish the update", output);
        Assert.True(File.Exists(Path.Combine(package, "1.2.0", "CanvasCaptureLoader.gha.old")));
        Assert.False(File.Exists(Path.Combine(package, "1.2.0", "CanvasCaptureLoader.gha")));
        Assert.True(File.Exists(Path.Combine(package, "1.3.0", "CanvasCaptureLoader.gha")));

        package = Package("1.2.0", "1.2.0");
        Run(Path.Combine(package, "1.2.0", "CanvasCaptureLoader.gha"), PlugIn(Gha));
        Assert.True(File.Exists(Path.Combine(package, "1.2.0", "CanvasCaptureLoader.gha")));
    }

    [Fact]
    public void RunsTheCommandOnce()
    {
        string output = Run(Gha, PlugIn(Gha));

        Assert.Contains("running the CanvasCapture command from " + Gha, output);
        // Exactly one match shows the command ran once, even though Idle is raised many times.
        Assert.Single(Regex.Matches(output, "stand-in CanvasCapture command ran"));
        Assert.DoesNotContain("refused", output);
    }

    [Fact]
    public void WaitsForTheUsersCommandFirst()
    {
        string output = Run(Gha, PlugIn(Gha) + " --busy 2");

        // IndexOf gives -1 when a message is missing, which fails InRange either way, so the
        // waiting message must come first and both must be present.
        int waiting = output.IndexOf("waiting for Line to finish");
        Assert.InRange(waiting, 0, output.IndexOf("stand-in CanvasCapture command ran"));
    }

    [Fact]
    public void GivesUpWhenRhinoKeepsRefusing()
    {
        // Without --plugin, nothing about CanvasCapture is known to Rhino, so the loader is
        // expected to give up after 10 tries. The second run registers a path to a file that does
        // not exist.
        string output = Run(Gha, "");

        Assert.Contains("not registered", output);
        Assert.Contains("command known to Rhino: no", output);
        Assert.Contains("gave up after 10 tries", output);
        Assert.Contains("that file is gone", Run(Gha, PlugIn(Path.Combine(Bin, "missing.rhp"))));
    }

    [Fact]
    public void ReportsAFailedRun()
    {
        string output = Run(Gha, PlugIn(Gha) + " --result Failure");

        Assert.Contains("ended with Failure", output);
        // Path.Combine makes the expected separator match the platform the test runs on.
        Assert.Contains(Path.Combine(".rhinocode", "logs"), output);
    }
}
