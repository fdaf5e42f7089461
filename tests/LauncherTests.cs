/*
 * Runs the launcher executable end to end under xUnit and checks what it leaves behind: its exit
 * code, the titles of the boxes it showed, the lines it logged, the files in the data folder and
 * how many client processes are running. Most tests start it as a separate mono process through
 * Run, which hands the process to Answer; Answer polls xdotool for visible windows and presses a
 * key in each one. Two tests instead call private members of the loaded Program type through
 * reflection, on the shared STA thread fed by OnUi. The constructor empties the data folder before
 * each test, and Dispose kills clients afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace syvaRio.Tests
{
    // Each test runs the launcher as it is run (shared/facts.md), on the display of xvfb-run, from a
    // clean data folder, and ends the client stand-in afterwards.
    public class LauncherTests : IDisposable
    {
        /// <summary>
        /// The log, ready and success files below all live in this folder, which the constructor
        /// empties before every test.
        /// </summary>
        const string Data = "/usr/share/telvinex";
        const string Offer = "telvinex Update Available";
        const string Launched = "INFO Launching OVD application and exiting";
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string Stubs = Path.GetFullPath(Path.Combine(Bin, "../../../../stubs"));
        /// <summary>
        /// Loaded once for the class so the in-process tests can reach private static members by
        /// reflection; if the exe is absent from the output folder, type initialisation fails and
        /// so does every test.
        /// </summary>
        static readonly Type Program = Assembly.LoadFrom(Path.Combine(Bin, "syvaRio.exe")).GetType("syvaRio.Program");
        static readonly string LogFile = Path.Combine(Data, "telvinex_debug.log");
        static readonly string ReadyFile = Path.Combine(Data, "update.ready");
        static readonly string SuccessFile = Path.Combine(Data, "update.success");

        // Mono resumes every await of a form on the first thread that made one, so the launcher's code
        // that runs in this process runs on one lasting STA thread.
        static readonly BlockingCollection<Action> UiWork = new BlockingCollection<Action>();

        static LauncherTests()
        {
            // Runs queued actions one at a time, in order, for the life of the process;
            // IsBackground lets the test host exit without completing the collection.
            Thread ui = new Thread(() => { foreach (Action work in UiWork.GetConsumingEnumerable()) work(); }) { IsBackground = true };
            // The apartment state has to be set before Start, because it cannot be changed once
            // the thread runs.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        static Task OnUi(Action work)
        {
            TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
            // The task completes only after the action returns, so callers can poll IsCompleted
            // instead of joining the thread.
            UiWork.Add(() => { work(); done.SetResult(true); });
            return done.Task;
        }

        public LauncherTests()
        {
            // Only files are deleted, so subfolders survive, and GetFiles throws if the folder is
            // missing.
            foreach (string file in Directory.GetFiles(Data)) File.Delete(file);
        }

        public void Dispose()
        {
            // Process names carry no extension, so this also ends the client that
            // RefusesWhileTheClientRuns starts itself.
            foreach (Process client in Process.GetProcessesByName("ovd-edc")) client.Kill();
            // An ended client that the launcher started lingers until this machine's init reaps it.
            SpinWait.SpinUntil(() => Clients() == 0, 10000);
        }

        // Runs syvaRio.exe from / with stubs/ on PATH, answers every box it shows by its title
        // (Escape for the title named by no, else Return) and returns its exit code and the titles.
        static (int Code, List<string> Titles) Run(Action<ProcessStartInfo> setup = null, string no = null)
        {
            // With "/" as the working directory the client is found, while the /tmp variant
            // reports it missing, so results depend on this choice.
            ProcessStartInfo psi = new ProcessStartInfo("mono", Path.Combine(Bin, "syvaRio.exe")) { UseShellExecute = false, WorkingDirectory = "/" };
            // Keeps box titles and log text in English unless a test overrides LANG, as the French
            // case does.
            psi.EnvironmentVariables["LANG"] = "C";
            // Appended, so a stub takes effect only when no earlier PATH entry has a program of
            // the same name.
            psi.EnvironmentVariables["PATH"] += ":" + Stubs;
            setup?.Invoke(psi);
            Process launcher = Process.Start(psi);
            // Answer returns once the launcher exits, or after its 200 rounds.
            List<string> titles = Answer(() => launcher.HasExited, no);
            if (!launcher.HasExited) launcher.Kill();
            // -1 stands for a launcher that still had not exited five seconds after the kill.
            return (launcher.WaitForExit(5000) ? launcher.ExitCode : -1, titles);
        }

        static List<string> Answer(Func<bool> done, string no = null)
        {
            Dictionary<string, string> seen = new Dictionary<string, string>();
            // The sleep sits in the increment, so each round waits 300 ms, and 200 rounds give
            // about a minute before giving up.
            for (int i = 0; i < 200 && !done(); i++, Thread.Sleep(300))
            {
                foreach (string id in Xdotool("search --onlyvisible --name ^(telvinex|Error)").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Each window's title is read once and keyed by its id, so later rounds add no
                    // duplicates, while two windows with the same title still give two entries.
                    if (!seen.ContainsKey(id)) seen[id] = Xdotool("getwindowname " + id).Trim();
                    // Mono hands a key sent to the progress dialog on to the box in front of it.
                    if (seen[id] != "telvinex Setup") Xdotool($"key --window {id} {(seen[id] == no ? "Escape" : "Return")}");
                }
            }
            // One title per distinct window seen, in the order they were first seen.
            return seen.Values.ToList();
        }

        static string Xdotool(string args)
        {
            Process p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Reading the output to its end before WaitForExit keeps a full pipe from stalling
            // xdotool.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        // The log's lines as "LEVEL English text".
        static string[] Logged() => !File.Exists(LogFile) ? new string[0] : File.ReadAllLines(LogFile)
            .Select(line => line.Split('|')).Select(c => c[2].Trim() + " " + c[3].Split(new[] { " / " }, StringSplitOptions.None)[0].Trim()).ToArray();

        static int Clients() => Process.GetProcessesByName("ovd-edc").Length;

        [Fact]
        public void HandsOverToTheClient()
        {
            var run = Run();
            Assert.Equal(0, run.Code);
            Assert.Empty(run.Titles);
            Assert.Equal(new[] { Launched }, Logged());
            Assert.Equal(1, Clients());
        }

        [Fact]
        public void ReportsAMissingClient()
        {
            // In /tmp the client path no longer resolves, yet the launcher still exits with 0
            // after its error box.
            var run = Run(psi => psi.WorkingDirectory = "/tmp");
            Assert.Equal(0, run.Code);
            Assert.Equal(new[] { "Error" }, run.Titles);
            Assert.Equal(new[] { "ERROR OVD executable not found" }, Logged());
            Assert.Equal(0, Clients());
        }

        [Fact]
        public void RefusesWhileTheClientRuns()
        {
            // A running client makes the launcher refuse, and the ready file must survive
            // untouched.
            Process.Start("/Program Files/OVD/Enterprise Desktop Client/ovd-edc.exe");
            File.WriteAllText(ReadyFile, "5.2.1");
            var run = Run();
            Assert.Equal(new[] { "telvinex" }, run.Titles);
            Assert.Empty(Logged());
            Assert.Equal(1, Clients());
            Assert.True(File.Exists(ReadyFile));
        }

        [Fact]
        public void RefusesASecondLauncher()
        {
            // The test thread owns the named mutex while Main runs on the UI thread, so Main
            // cannot take it.
            using (new Mutex(true, "Global\\syvaRio_Mutex"))
            {
                Task main = OnUi(() => Program.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null));
                // Polling stops as soon as Main returns.
                Assert.Equal(new[] { "telvinex" }, Answer(() => main.IsCompleted));
            }
            Assert.Empty(Logged());
            Assert.Equal(0, Clients());
        }

        [Fact]
        public void ReportsAFinishedUpdateAtStart()
        {
            // An empty success file is enough: the launcher deletes it and logs the success box.
            File.WriteAllText(SuccessFile, "");
            var run = Run();
            Assert.Equal(new[] { "telvinex" }, run.Titles);
            Assert.False(File.Exists(SuccessFile));
            Assert.Equal(new[] { "SUCCESS Success notification displayed", Launched }, Logged());
            Assert.Equal(1, Clients());
        }

        [Theory]
        [InlineData("C", Offer)]
        [InlineData("fr_FR.UTF-8", "telvinex Mise à jour disponible")]
        public void LaunchesTheClientWhenTheUpdateIsDeclined(string lang, string offer)
        {
            // The leading space and trailing newline are absent from the logged version, so the
            // launcher trims what it reads.
            File.WriteAllText(ReadyFile, " 5.2.1\n");
            // Passing the offer title as no makes Answer press Escape on it, which declines the
            // update.
            var run = Run(psi => psi.EnvironmentVariables["LANG"] = lang, offer);
            Assert.Equal(new[] { offer }, run.Titles);
            Assert.Equal(new[] { "INFO Update 5.2.1 declined by user", Launched }, Logged());
            Assert.True(File.Exists(ReadyFile));
            Assert.Equal(1, Clients());
        }

        [Fact]
        public void InstallsTheUpdateThroughTheTask()
        {
            File.WriteAllText(ReadyFile, " 5.2.1\n");
            var run = Run();
            Assert.Equal(0, run.Code);
            // The offer box, the progress dialog and the success box, in the order they appeared.
            Assert.Equal(new[] { Offer, "telvinex Setup", "telvinex" }, run.Titles);
            Assert.Equal(new[] { "INFO Launching wizard for version 5.2.1", "INFO Update signal sent to schtasks", "SUCCESS Success notification displayed", Launched }, Logged());
            Assert.False(File.Exists(ReadyFile));
            Assert.False(File.Exists(SuccessFile));
            Assert.Equal(1, Clients());
        }

        // The wizard runs in this process (LaunchOVD would end it), with a short timeout and a task that fails.
        [Fact]
        public void EndsTheWizardWhenTheTaskFails()
        {
            // Shortens the wizard's wait to two seconds, so the timeout is hit well inside the
            // 20-second spin below.
            Program.GetField("UpdateTimeout", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, TimeSpan.FromSeconds(2));
            string path = Environment.GetEnvironmentVariable("PATH");
            // The wizard runs in this process, so its environment changes here and is restored
            // after the wait.
            Environment.SetEnvironmentVariable("PATH", path + ":" + Stubs);
            // Three levels up, where stubs is four, so the tasks folder sits inside the test
            // project.
            Environment.SetEnvironmentVariable("SCHTASKS_FOLDER", Path.GetFullPath(Path.Combine(Bin, "../../../tasks")));
            bool? updated = null;
            Task wizard = OnUi(() => updated = (bool)Program.GetMethod("RunUpdateWizard", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null));
            SpinWait.SpinUntil(() => wizard.IsCompleted, 20000);
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("SCHTASKS_FOLDER", null);
            // updated stays null if the wizard did not finish in 20 seconds, and Assert.False
            // fails on null.
            Assert.False(updated);
            Assert.Equal(new[] { "INFO Update signal sent to schtasks", "ERROR Update did not finish in time" }, Logged());
        }

        [Theory]
        [InlineData("SCHTASKS_FOLDER", "/nonexistent", "ERROR Task 'telvinex\\telvinex_Updater' is missing from Task Scheduler")]
        [InlineData("PATH", "/usr/bin:/bin", "ERROR schtasks trigger failed - ")]
        public void LaunchesTheClientWhenTheUpdateCannotRun(string variable, string value, string error)
        {
            File.WriteAllText(ReadyFile, "5.2.1");
            var run = Run(psi => psi.EnvironmentVariables[variable] = value);
            string[] logged = Logged();
            // Three lines: the wizard launch, the error and the hand-over to the client.
            Assert.Equal(3, logged.Length);
            // StartsWith, because the schtasks failure appends its own message after the dash.
            Assert.StartsWith(error, logged[1]);
            Assert.Equal(Launched, logged[2]);
            // Only the missing task has a warning box; neither shows the success box.
            Assert.Equal(variable == "PATH" ? new[] { Offer } : new[] { Offer, "telvinex" }, run.Titles.Where(t => t != "telvinex Setup"));
            Assert.Equal(1, Clients());
        }

        [Fact]
        public void RotatesALogOverOneMegabyte()
        {
            File.WriteAllText(LogFile + ".old", "older");
            // 1048577 bytes is 1 MiB plus one byte, just over the threshold.
            File.WriteAllText(LogFile, new string('x', 1048577));
            Run();
            // The previous log replaces the older .old file whole.
            Assert.Equal(1048577, new FileInfo(LogFile + ".old").Length);
            // The fresh log holds only the rotation warning and the launch line.
            Assert.Equal(new[] { "WARN Log rotated (1MB), old copy saved", Launched }, Logged());
        }
    }
}
