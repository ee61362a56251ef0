// Plays Rhino's and Grasshopper's part for the loader, on the stand-in in stubs/Rhino:
//   Example.exe GHA [--plugin FILE] [--result RESULT] [--busy SECONDS]
// The CanvasCapture command registered here is a stand-in for the CanvasCapture plug-in's own,
// which is not in this source.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using Grasshopper;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;

static class Program
{
    static int Main(string[] args)
    {
        // args[0] must be the path of the loader assembly, and a run with no arguments throws
        // here. Option gives null for a flag that is absent or that is the last argument, so
        // --plugin, --busy and --result are all optional.
        Assembly gha = Assembly.LoadFrom(args[0]);
        string plugin = Option(args, "--plugin");
        string busy = Option(args, "--busy");
        // Enum.Parse is case-sensitive here, so "--result Failure" gives Result.Failure, a name
        // that is not in Result throws, and no flag gives Success.
        Result result = (Result)Enum.Parse(typeof(Result), Option(args, "--result") ?? "Success");
        if (plugin != null)
        {
            // Only with --plugin do PlugIn.PathFromId and Command.IsCommand know this id and
            // "CanvasCapture"; without it both stay unknown.
            PlugIn.Register(new Guid("2c15a801-829c-4f41-958f-aa5bd4d28c4d"), plugin);
            Command.Register("CanvasCapture", () =>
            {
                Console.WriteLine("stand-in CanvasCapture command ran, ending with " + result);
                return result;
            });
        }

        // Create makes the first type in the assembly that derives from T, so the info and
        // priority calls run before the canvas is created.
        GH_AssemblyInfo info = Create<GH_AssemblyInfo>(gha);
        Bitmap icon = info.Icon;
        Console.WriteLine("{0} by {1} <{2}>: {3}", info.Name, info.AuthorName, info.AuthorContact, info.Description);
        Console.WriteLine(icon == null ? "no icon" : string.Format("icon {0}x{1}", icon.Width, icon.Height));
        Console.WriteLine("PriorityLoad returned " + Create<GH_AssemblyPriority>(gha).PriorityLoad());

        // MaxValue means the Line command is never ended by time when --busy is absent.
        DateTime lineEnds = DateTime.MaxValue;
        if (busy != null)
        {
            // With --busy the user's Line command is left running, so Command.InCommand stays true
            // until the loop ends it; with --busy 2 that happens on the first pass after about 2
            // s.
            Command.Register("Line", () => Result.Success);
            Command.Begin("Line");
            lineEnds = DateTime.UtcNow.AddSeconds(double.Parse(busy));
        }
        Instances.CreateCanvas();
        Stopwatch watch = Stopwatch.StartNew();
        // The loop runs only while some handler is on Idle, and stops after at most 90 s; at about
        // 100 ms per pass, that is roughly 900 raises.
        while (RhinoApp.IsIdleHandled && watch.Elapsed < TimeSpan.FromSeconds(90))
        {
            if (DateTime.UtcNow >= lineEnds)
            {
                Command.End("Line", Result.Success);
                lineEnds = DateTime.MaxValue;
            }
            RhinoApp.RaiseIdle();
            Thread.Sleep(100);
        }
        // Closing is raised once after the loop, and the exit code is always 0 once the run gets
        // this far.
        RhinoApp.RaiseClosing();
        return 0;
    }

    static T Create<T>(Assembly gha)
    {
        // First throws when no type in the assembly derives from T, and CreateInstance needs a
        // public constructor that takes no arguments.
        return (T)Activator.CreateInstance(gha.GetTypes().First(t => typeof(T).IsAssignableFrom(t)));
    }

    static string Option(string[] args, string name)
    {
        int at = Array.IndexOf(args, name);
        return at < 0 || at + 1 >= args.Length ? null : args[at + 1];
    }
}
