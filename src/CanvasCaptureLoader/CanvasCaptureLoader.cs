using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Rhino;

namespace CanvasCapture
{
    /// <summary>
    /// Runs the "CanvasCapture" command once Grasshopper has created its canvas.
    ///
    /// It waits for a command the user started to finish, then asks Rhino to run the
    /// command and tries again a few times if Rhino refuses. On load it also turns off
    /// the loaders of old versions left in the package folder.
    ///
    /// Nothing is swallowed: a failure is spelled out in the Rhino command line together
    /// with what Rhino said about it.
    /// </summary>
    public class CanvasCaptureLoader : GH_AssemblyPriority
    {
        // A GUID: it never changes, so it always finds the most recently registered version
        // of this plugin. Typing the name instead would find the first registration that
        // carries it, a leftover of a previous version, not this one. The name of the
        // plugin folder changes with every version, so no name here can mean this version.
        private const string PlugInId = "2c15a801-829c-4f41-958f-aa5bd4d28c4d";
        private static readonly TimeSpan WaitLimit = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan RetryGap = TimeSpan.FromSeconds(1);
        private const int MaxTries = 10;

        private static string _here;
        private static int _tries;
        private static DateTime _firstIdle = DateTime.MinValue;
        private static DateTime _nextTry = DateTime.MinValue;
        private static bool _saidWaiting;
        private static bool _began;

        public override GH_LoadingInstruction PriorityLoad()
        {
            try
            {
                string here = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                Say("loader {0} loaded from {1}", OwnVersion(), here);
                DisableOldLoaders(here);
                // Set only after DisableOldLoaders returns. If the check throws, _here stays null,
                // PackageFolder(null) returns null, and OnClosing then renames nothing.
                _here = here;
                RhinoApp.Closing += OnClosing;
            }
            catch (Exception e)
            {
                Say("loader could not check its install: {0}", e.Message);
            }

            // Outside the try, so the command is still attempted when the install check fails.
            Instances.CanvasCreated += OnCanvasCreated;
            return GH_LoadingInstruction.Continue;
        }

        // Reads the package this loader belongs to. Every version of a plugin is extracted
        // as its own folder, `canvascapture/<version>`, and Rhino and Grasshopper load them
        // and strand them separately. Nothing ever removes the old ones.
        private static string PackageFolder(string here)
        {
            // Only accepts a path shaped like `.../canvascapture/1.2.0`, which yields
            // `.../canvascapture`. Any other layout gives null, and both the disabling and the
            // shutdown rename then do nothing.
            string versions = here == null ? null : Path.GetDirectoryName(here);
            if (versions == null || VersionOf(Path.GetFileName(here)) == null
                || !string.Equals(Path.GetFileName(versions), "canvascapture", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return versions;
        }

        // The plugin the user installed, named in `manifest.txt`. Never guessed at by
        // listing folders: two leftover copies would tie and never win. It only means
        // something when the named folder is really there.
        private static string ActiveFolder(string package)
        {
            try
            {
                string version = File.ReadAllText(Path.Combine(package, "manifest.txt")).Trim();
                string active = Path.Combine(package, version);
                // An empty manifest would combine to the package folder itself, which exists. The
                // length check keeps that from counting as a version.
                return version.Length > 0 && Directory.Exists(active) ? active : null;
            }
            catch (Exception)
            {
                return null; // no manifest yet: an installer that has not finished its second step
            }
        }

        private static bool SameFolder(string a, string b)
        {
            if (a == null || b == null)
            {
                return false;
            }
            // Trailing separators are trimmed and case is ignored, so `C:\a\1.2.0\` and
            // `c:\A\1.2.0` count as the same folder.
            return string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar),
                                 Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar),
                                 StringComparison.OrdinalIgnoreCase);
        }

        // Which copy Rhino loaded the plugin from, as of now
        private static string PlugInFolder()
        {
            try
            {
                string file = Rhino.PlugIns.PlugIn.PathFromId(new Guid(PlugInId));
                return string.IsNullOrEmpty(file) ? null : Path.GetDirectoryName(file);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Every version of a plugin is extracted into its own folder and stranded there, so
        // Grasshopper sees two files with the same name and warns about it. Only the loader
        // has to be turned off: `CanvasCapture.dll` next to it keeps the old command entry
        // working until the host itself is restarted, and the command asks for a restart.
        private static void DisableOldLoaders(string here)
        {
            string versions = PackageFolder(here);
            if (versions == null)
            {
                return;
            }
            string active = ActiveFolder(versions);
            string running = PlugInFolder();

            // The disk and Rhino disagree: the update was installed but Rhino still holds the
            // plugin from the folder it loaded at startup. Restart Rhino to finish it.
            if (active != null && !SameFolder(active, here))
            {
                // This message is shown only when a manifest names an existing folder. Without a
                // manifest, nothing is said.
                Say("Rhino is using version {0} and Grasshopper loaded version {1}. Restart Rhino to finish the update", Path.GetFileName(active), Path.GetFileName(here));
            }

            foreach (string folder in Directory.GetDirectories(versions))
            {
                string version = Path.GetFileName(folder);
                // SameFolder is false for null, so a missing manifest or an unregistered plugin
                // spares no extra folder. Only the folder running now is always kept.
                if (VersionOf(version) == null || SameFolder(folder, here) || SameFolder(folder, active) || SameFolder(folder, running))
                {
                    continue; // not one of ours, or a version that should stay loaded
                }
                string file = Path.Combine(folder, "CanvasCaptureLoader.gha");
                if (!File.Exists(file))
                {
                    continue;
                }
                try
                {
                    // The later File.Exists check looks for the exact `.gha` name. After the
                    // rename, that check skips this folder.
                    File.Move(file, file + ".old");
                    Say("disabled the loader of old version {0}, it is what made Grasshopper warn about two files with the same name", version);
                }
                catch (Exception)
                {
                    // Rhino, which runs in this process, holds the plugin from it and keeps
                    // feeding its command, so the file cannot be removed in use. Once the
                    // host restarts there is nothing here to warn about any more. The
                    // leftover receives nothing either way as soon as Rhino starts.
                    Say("old version {0} is still installed. If Grasshopper warns about two files with the same name, close Rhino and delete {1}", version, folder);
                }
            }
        }

        // A new version may be sitting on disk waiting for the restart. Taking this version's
        // loader out of the way as Rhino shuts down lets that restart pick it up: a running
        // image never locks a renamed file.
        private static void OnClosing(object sender, EventArgs e)
        {
            try
            {
                string package = PackageFolder(_here);
                string active = package == null ? null : ActiveFolder(package);
                if (active == null || SameFolder(active, _here)
                    || !File.Exists(Path.Combine(active, "CanvasCaptureLoader.gha")))
                {
                    return; // nothing new is waiting, or this image is the new one
                }
                // Only renamed, never deleted: the file is still in use by this process.
                string loader = Assembly.GetExecutingAssembly().Location;
                // File.Move throws when `.old` already exists from an earlier shutdown. The empty
                // catch then leaves this loader under its own name.
                if (File.Exists(loader)) File.Move(loader, loader + ".old");
            }
            catch (Exception) { }
        }

        private static void Say(string format, params object[] args)
        {
            RhinoApp.WriteLine("Canvas Capture: " + string.Format(format, args));
        }

        private static string OwnVersion()
        {
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            return string.Format("{0}.{1}.{2}", info.FileMajorPart, info.FileMinorPart, info.FileBuildPart);
        }

        // Only a folder named like a version means anything here. Everything else in a
        // plugin folder must never be mistaken for one
        private static Version VersionOf(string folderName)
        {
            Version version;
            // Example: "1.2.0" gives a Version, while "logs" or "bin" give null and are never
            // treated as versions.
            return folderName.Contains(".") && Version.TryParse(folderName, out version) ? version : null;
        }

        private static void OnCanvasCreated(GH_Canvas canvas)
        {
            // Unsubscribing first means a second canvas never adds a second set of handlers. The
            // run is attempted once per session.
            Instances.CanvasCreated -= OnCanvasCreated;
            Rhino.Commands.Command.BeginCommand += OnBeginCommand;
            Rhino.Commands.Command.EndCommand += OnEndCommand;
            RhinoApp.Idle += TryRun;
        }

        // Idle must never be allowed to escape: a handler that throws unwinds Rhino's message
        // loop
        private static void TryRun(object sender, EventArgs e)
        {
            try
            {
                TryRunUnguarded();
            }
            catch (Exception ex)
            {
                // Stop comes before Say, so a pass that throws cannot repeat on every idle.
                Stop();
                Say("could not run the CanvasCapture command: {0}", ex.Message);
            }
        }

        private static void TryRunUnguarded()
        {
            DateTime now = DateTime.UtcNow;
            // The 60-second WaitLimit counts from the first idle after the canvas exists, not from
            // load. The plugin location is also reported only here, once.
            if (_firstIdle == DateTime.MinValue)
            {
                _firstIdle = now;
                SayWhereThePlugInIs();
            }
            // _nextTry starts at MinValue, so the first pass never waits. Only a refusal sets it.
            if (now < _nextTry)
            {
                return;
            }
            // A command the user started must never be interrupted: running ours on top of
            // it cancels theirs to start ours. So wait for it to finish. After the limit we
            // stop waiting for good.
            if (Rhino.Commands.Command.InCommand() && now - _firstIdle < WaitLimit)
            {
                if (!_saidWaiting)
                {
                    Say("waiting for {0} to finish before adding the menu entry", RunningCommands());
                    _saidWaiting = true;
                }
                return;
            }

            // Waiting on a user command never uses up a try. Only real RunScript calls count.
            _tries++;
            // RunScript echoes a busy refusal only the first time its own queue is full,
            // so most tries go quiet and rely on this log instead.
            if (RhinoApp.RunScript("_CanvasCapture", false) || _began)
            {
                Stop();
                return;
            }
            if (_tries == 1)
            {
                Say("Rhino refused to run the CanvasCapture command ({0}, command known to Rhino: {1}), trying again", Rhino.Commands.Command.InCommand() ? "busy with " + RunningCommands() : "no command running", Rhino.Commands.Command.IsCommand("CanvasCapture") ? "yes" : "no");
            }
            // Example: refusals 1 to 9 each reschedule one second later. The 10th refusal stops,
            // about nine seconds after the first.
            if (_tries >= MaxTries)
            {
                Stop();
                Say("gave up after {0} tries. Type CanvasCapture in the Rhino command line to add the menu entry", _tries);
                return;
            }
            _nextTry = now + RetryGap;
        }

        private static void Stop()
        {
            // Removing a handler that is not attached does nothing, so Stop may run more than
            // once.
            RhinoApp.Idle -= TryRun;
            Rhino.Commands.Command.BeginCommand -= OnBeginCommand;
            Rhino.Commands.Command.EndCommand -= OnEndCommand;
        }

        private static bool IsOurs(Rhino.Commands.CommandEventArgs e)
        {
            // The English name is compared, so it matches whatever language Rhino's UI uses.
            return string.Equals(e.CommandEnglishName, "CanvasCapture", StringComparison.OrdinalIgnoreCase);
        }

        private static void OnBeginCommand(object sender, Rhino.Commands.CommandEventArgs e)
        {
            if (IsOurs(e))
            {
                _began = true;
            }
        }

        // RunScript answers before the command has started, so a command that ends with a
        // failure would otherwise describe only itself, never how it was reached
        private static void OnEndCommand(object sender, Rhino.Commands.CommandEventArgs e)
        {
            if (IsOurs(e) && e.CommandResult != Rhino.Commands.Result.Success)
            {
                Say("the CanvasCapture command ended with {0}. Rhino's script log says why: newest file in {1}",
                    e.CommandResult,
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".rhinocode", "logs"));
            }
        }

        private static string RunningCommands()
        {
            try
            {
                string[] names = Rhino.Commands.Command.GetCommandStack()
                    .Select(id => Rhino.Commands.Command.LookupCommandName(id, true))
                    .Where(name => !string.IsNullOrEmpty(name))
                    .ToArray();
                // Ids without a name are dropped. An empty stack still gives readable text.
                return names.Length == 0 ? "another command" : string.Join(", ", names);
            }
            catch (Exception)
            {
                return "another command";
            }
        }

        // One line, so a missing or stale plugin registration is no longer invisible
        private static void SayWhereThePlugInIs()
        {
            string location;
            try
            {
                location = Rhino.PlugIns.PlugIn.PathFromId(new Guid(PlugInId));
            }
            catch (Exception)
            {
                location = null;
            }

            if (string.IsNullOrEmpty(location))
            {
                Say("the CanvasCapture plugin is not registered with Rhino");
            }
            else if (!File.Exists(location))
            {
                Say("Rhino has the CanvasCapture plugin at {0}, but that file is gone. Restart Rhino, or reinstall CanvasCapture", location);
            }
            else
            {
                Say("running the CanvasCapture command from {0}", location);
            }
        }
    }

    public class CanvasCaptureInfo : GH_AssemblyInfo
    {
        public const string AssemblyGuid = "12815683-f037-8d1b-278b-d676a381077c";

        public override Guid Id { get { return new Guid(AssemblyGuid); } }
        public override string Name { get { return "CanvasCapture"; } }
        public override string AuthorName { get { return "Alex Placeholder"; } }
        public override string AuthorContact { get { return "author@maker.example"; } }
        public override string Description { get { return "Frames a region of the Grasshopper canvas and exports it as a high resolution PNG."; } }

        public override Bitmap Icon
        {
            get
            {
                // Left open: a bitmap reads from its stream for as long as it lives
                Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CanvasCapture.icon24.png");
                // A missing resource gives a null icon rather than an exception.
                return stream == null ? null : new Bitmap(stream);
            }
        }
    }
}
