// Stand-in for Rhino's RhinoCommon and Grasshopper, host programs that no registry serves and that
// do not run here. It holds only the members the loader calls, plus the few the example host needs
// to play Rhino's and Grasshopper's part: register plug-ins and commands, run a user's command,
// raise Idle, Closing and CanvasCreated.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.GUI.Canvas;
using Rhino.Commands;

namespace Rhino
{
    public static class RhinoApp
    {
        public static event EventHandler Idle;
        public static event EventHandler Closing;

        // Rhino's command line
        public static void WriteLine(string message)
        {
            // This prints to the console, unlike Rhino, which writes to its command-line window.
            Console.WriteLine(message);
        }

        // Runs the command a script `_Name` or `Name` names, unless it is unknown or a command is running
        public static bool RunScript(string script, bool echo)
        {
            // The echo argument is ignored in this stub, unlike Rhino, where it chooses whether
            // the script is shown on the command line.
            string name = script.TrimStart('_');
            if (!Command.IsCommand(name) || Command.InCommand())
            {
                return false;
            }
            Command.Begin(name);
            Command.End(name, Command.Run(name));
            return true;
        }

        public static bool IsIdleHandled { get { return Idle != null; } }

        public static void RaiseIdle()
        {
            if (Idle != null) Idle(null, EventArgs.Empty);
        }

        public static void RaiseClosing()
        {
            if (Closing != null) Closing(null, EventArgs.Empty);
        }
    }
}

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Nothing, Failure }

    public class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(string englishName, Result result)
        {
            CommandEnglishName = englishName;
            CommandResult = result;
        }

        public string CommandEnglishName { get; private set; }
        public Result CommandResult { get; private set; }
    }

    public static class Command
    {
        private static readonly Dictionary<Guid, string> Names = new Dictionary<Guid, string>();
        private static readonly Dictionary<string, Func<Result>> Runs = new Dictionary<string, Func<Result>>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<Guid> Running = new List<Guid>();

        public static event EventHandler<CommandEventArgs> BeginCommand;
        public static event EventHandler<CommandEventArgs> EndCommand;

        public static void Register(string englishName, Func<Result> run)
        {
            Names[Guid.NewGuid()] = englishName;
            Runs[englishName] = run;
        }

        public static bool IsCommand(string englishName) { return Runs.ContainsKey(englishName); }
        public static bool InCommand() { return Running.Count > 0; }
        public static Guid[] GetCommandStack() { return Running.ToArray(); }

        public static string LookupCommandName(Guid id, bool englishName)
        {
            string name;
            // The englishName flag is ignored in this stub, which always returns the registered
            // English name, unlike Rhino, which returns the localized name when the flag is false.
            return Names.TryGetValue(id, out name) ? name : null;
        }

        private static Guid IdOf(string englishName)
        {
            return Names.First(n => string.Equals(n.Value, englishName, StringComparison.OrdinalIgnoreCase)).Key;
        }

        internal static Result Run(string englishName) { return Runs[englishName](); }

        // A command starts, the user's or a script's
        public static void Begin(string englishName)
        {
            Running.Add(IdOf(englishName));
            if (BeginCommand != null) BeginCommand(null, new CommandEventArgs(englishName, Result.Nothing));
        }

        public static void End(string englishName, Result result)
        {
            Running.Remove(IdOf(englishName));
            if (EndCommand != null) EndCommand(null, new CommandEventArgs(englishName, result));
        }
    }
}

namespace Rhino.PlugIns
{
    public static class PlugIn
    {
        private static readonly Dictionary<Guid, string> Files = new Dictionary<Guid, string>();

        public static void Register(Guid id, string file) { Files[id] = file; }

        public static string PathFromId(Guid id)
        {
            string file;
            return Files.TryGetValue(id, out file) ? file : null;
        }
    }
}

namespace Grasshopper
{
    public static class Instances
    {
        public static event Action<GH_Canvas> CanvasCreated;

        public static void CreateCanvas()
        {
            if (CanvasCreated != null) CanvasCreated(new GH_Canvas());
        }
    }
}

namespace Grasshopper.GUI.Canvas
{
    public class GH_Canvas { }
}

namespace Grasshopper.Kernel
{
    public enum GH_LoadingInstruction { Continue }

    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }

    public abstract class GH_AssemblyInfo
    {
        public virtual Guid Id { get { return Guid.Empty; } }
        public virtual string Name { get { return null; } }
        public virtual string AuthorName { get { return null; } }
        public virtual string AuthorContact { get { return null; } }
        public virtual string Description { get { return null; } }
        public virtual Bitmap Icon { get { return null; } }
    }
}
