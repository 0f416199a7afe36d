/*
 * Runs the host program as a separate mono process on a copied drawing, driven the way a user
 * drives it. The test seeds the account, sign-in and settings files in the runtime's data
 * directory. It types a command and a point on standard input, and watches standard output for the
 * prompt. At the end it reads the saved drawing file line by line.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Autodesk.AutoCAD;
using Xunit;

namespace SolnoRo.Tests
{
    public class HostProcessTests
    {
        /// <summary>
        /// The host stand-in run as a user runs it: typed commands, a point prompt answered with a
        /// typed point, and the drawing file saved.
        /// </summary>
        [Fact]
        public void TranslationIsWrittenAtThePointTypedAtThePrompt()
        {
            using (var runtime = new TestRuntime())
            {
                string drawing = runtime.CopyDrawing("notes-b.dwg");
                // The seeded files give a balance of 1000 and a signed-in user, and they select
                // the user_location apply mode; the test then expects a point prompt.
                File.WriteAllText(Path.Combine(runtime.Data, "account.json"), "{\"uid\":\"U1\",\"available_chars\":1000}");
                File.WriteAllText(Path.Combine(runtime.Data, "user-info.json"), "{\"logged_in\":true,\"uid\":\"U1\",\"status\":\"logged_in\"}");
                File.WriteAllText(Path.Combine(runtime.Data, "settings.json"), "{\"apply_mode\":\"user_location\"}");
                // Each path is quoted so that a path containing spaces stays one argument.
                var start = new ProcessStartInfo("mono", string.Join(" ", "\"" + typeof(HostProgram).Assembly.Location + "\"", "\"" + typeof(RenletroPlugin).Assembly.Location + "\"", "\"" + drawing + "\""))
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                };
                // Output lines arrive on another thread, and the blocking collection lets the test
                // thread wait for each line with a timeout.
                var output = new BlockingCollection<string>();
                using (Process host = Process.Start(start))
                {
                    try
                    {
                        // A null line marks the end of the stream, so it is not queued.
                        host.OutputDataReceived += (sender, args) => { if (args.Data != null) output.Add(args.Data); };
                        host.BeginOutputReadLine();
                        host.StandardInput.AutoFlush = true;
                        host.StandardInput.WriteLine("RENLETRO_TRANSLATE");
                        string line;
                        // Lines before the prompt are skipped, and each wait has its own 60-second
                        // limit, so the test fails if the host goes quiet before prompting.
                        do
                        {
                            Assert.True(output.TryTake(out line, TimeSpan.FromSeconds(60)), "没有出现指定点的提示");
                        }
                        while (!line.Contains("指定译文插入点"));
                        host.StandardInput.WriteLine("5000,5000");
                        host.StandardInput.WriteLine("QUIT");
                        Assert.True(host.WaitForExit(30000));
                    }
                    finally
                    {
                        // A host that did not exit is killed so that it does not outlive a failed
                        // test.
                        if (!host.HasExited) host.Kill();
                    }
                }
                // Records are tab-separated; the first note lands at the typed point 5000,5000 and
                // the second lands 575 units below it.
                Assert.Contains("MTEXT\t2C\t5000,5000,0\t216\t0\t0\tStandard\t1200\t设计说明\\P[en] 设计说明", File.ReadAllLines(drawing));
                Assert.Contains("MTEXT\t2D\t5000,4425,0\t180\t0\t0\tStandard\t2550\t钢筋保护层厚度25毫米\\P[en] 钢筋保护层厚度25毫米", File.ReadAllLines(drawing));
            }
        }
    }
}
