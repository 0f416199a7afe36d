/*
 * Gives each test its own translator runtime folder and points the plug-in at it by writing
 * py_app_path.txt beside the plug-in assembly. All WinForms work runs on one STA thread. A
 * TestRuntime is built, used and disposed around a test, and the newest one owns the pointer file;
 * test parallelization is off for the assembly so runtimes don't overwrite each other's pointer.
 * Ui.Run queues an action for that thread and blocks until it ends, while Ui.Pump, called inside
 * such actions, processes messages until an asynchronous result shows up.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using SolnoRo.Palette;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolnoRo.Tests
{
    /// <summary>
    /// A translator runtime of a test's own (app folder, data folder), which the plug-in's
    /// py_app_path.txt points at while the test runs: the translator stand-in, or a batch of the
    /// test's own when a batch line is given. A flat runtime holds the app folder without "app".
    /// </summary>
    internal sealed class TestRuntime : IDisposable
    {
        public static readonly string RepoRoot = FindRepoRoot();
        private static readonly string PointerPath = Path.Combine(
            Path.GetDirectoryName(typeof(RenletroPaletteHost).Assembly.Location), "py_app_path.txt");

        static TestRuntime()
        {
            // Set once per test process: a unique XDG_DATA_HOME under temp, and stubs/bin ahead of
            // the existing PATH so programs found there win. RepoRoot is already set here because
            // static field initializers run before the static constructor body.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "solnoro-tests-" + Guid.NewGuid().ToString("N")));
            Environment.SetEnvironmentVariable("PATH", Path.Combine(RepoRoot, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        public TestRuntime(string batchLine = null, bool flat = false)
        {
            Root = Path.Combine(Path.GetTempPath(), "solnoro-test-" + Guid.NewGuid().ToString("N"));
            AppDir = flat ? Path.Combine(Root, "renletro_acad_tran") : Path.Combine(Root, "app", "renletro_acad_tran");
            Data = Path.Combine(Root, "data");
            Directory.CreateDirectory(AppDir);
            Directory.CreateDirectory(Data);
            if (batchLine == null)
            {
                foreach (string file in Directory.GetFiles(Path.Combine(RepoRoot, "stubs", "translator", "app", "renletro_acad_tran")))
                    File.Copy(file, Path.Combine(AppDir, Path.GetFileName(file)));
            }
            else
            {
                // The batch holds only @echo off and the given line, so a line such as "exit 3"
                // decides the exit code the plug-in sees.
                File.WriteAllText(Path.Combine(AppDir, "call_renletro_translator.bat"), "@echo off\n" + batchLine + "\n");
            }
            // Writing the pointer here makes the newest runtime the active one.
            Use();
        }

        public string Root { get; }
        public string AppDir { get; }
        public string Data { get; }

        public void Use()
        {
            File.WriteAllText(PointerPath, AppDir);
        }

        public string CopyDrawing(string name)
        {
            string path = Path.Combine(Root, "drawings", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Copy(Path.Combine(RepoRoot, "stubs", "drawings", name), path);
            return path;
        }

        public void Dispose()
        {
            File.Delete(PointerPath);
            // Delete errors are swallowed so a file still held open in the folder doesn't fail the
            // test; the pointer file is removed first either way.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        private static string FindRepoRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "translator")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }
    }

    /// <summary>
    /// Runs all WinForms work of the tests on one thread, which pumps messages while a test waits.
    /// </summary>
    internal static class Ui
    {
        private static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();

        static Ui()
        {
            // A background thread, so it never keeps the test process alive; it runs queued
            // actions one at a time in queue order.
            var thread = new Thread(() => { foreach (Action action in Work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            // WinForms controls and their message loop need an STA thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static void Run(Action action)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Work.Add(() =>
                {
                    try { action(); }
                    catch (Exception ex) { error = ex; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            // ExceptionDispatchInfo rethrows the action's exception on the calling thread with its
            // original stack trace, so the test reports the real failure.
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        public static void Pump(Func<bool> until, double seconds, string what)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!until())
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException("等待超时：" + what);
                // DoEvents lets posted callbacks, such as results marshalled back to this thread,
                // run while waiting. With 30 seconds and 20 ms sleeps, the loop checks roughly
                // 1500 times before throwing TimeoutException.
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public static IEnumerable<Control> All(Control root)
        {
            // Depth-first: each child comes before its own descendants, and root itself is left
            // out.
            return root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }
    }
}
