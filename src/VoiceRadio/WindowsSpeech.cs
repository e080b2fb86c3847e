/*
 * Makes speech by running Windows PowerShell on a thread-pool thread. It writes the line's request
 * file, runs the process hidden and reads the resulting wav back. Results and failures are
 * reported through line.Complete rather than thrown. Both temp files are deleted afterwards
 * whatever happened.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace VoiceRadio
{
    /// <summary>
    /// Windows' own text-to-speech, driven by PowerShell.
    /// </summary>
    internal static class WindowsSpeech
    {
        internal static string PowerShell = DefaultPowerShell();
        /// <summary>
        /// Cache for Available: -1 means not checked yet, 0 means no and 1 means yes. It is set
        /// only once, so a later change to PowerShell isn't seen by Available.
        /// </summary>
        private static int _available = -1;

        public static bool Available
        {
            get
            {
                if (_available < 0)
                {
                    bool ok = false;
                    try { ok = !string.IsNullOrEmpty(PowerShell) && File.Exists(PowerShell); } catch { }
                    _available = ok ? 1 : 0;
                }
                return _available == 1;
            }
        }

        private static string DefaultPowerShell()
        {
            try
            {
                // Off Windows NT the path is null, and Available then reads false.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) return null;
                return Path.Combine(Environment.SystemDirectory, "WindowsPowerShell",
                                    "v1.0", "powershell.exe");
            }
            catch { return null; }
        }

        public static void Start(SpeechLine line)
        {
            // Returns at once; the result arrives later through line.Complete.
            ThreadPool.QueueUserWorkItem(_ => Make(line));
        }

        // Worker thread, so the game's thread never waits on a process.
        internal static void Make(SpeechLine line)
        {
            string dir = Path.GetTempPath();
            string reqFile = Path.Combine(dir, line.FileName + ".txt");
            string wavFile = Path.Combine(dir, line.FileName + ".wav");
            try
            {
                File.WriteAllText(reqFile, line.RequestFile(), new UTF8Encoding(false));
                ProcessStartInfo psi = new ProcessStartInfo(
                    PowerShell, line.PowerShellArguments());
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.WorkingDirectory = dir;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    // Read both pipes while the process runs, or a chatty stderr can
                    // fill its buffer and stall it forever.
                    var stdoutTask = p.StandardOutput.ReadToEndAsync();
                    var stderrTask = p.StandardError.ReadToEndAsync();
                    // Twenty seconds at most. On timeout the process is killed and Complete gets
                    // null samples with rate 0.
                    if (!p.WaitForExit(20000))
                    {
                        try { p.Kill(); } catch { }
                        line.Complete(null, 0, "Windows took too long to make the voice.", null);
                        return;
                    }
                    // Result waits for both reads to finish, which is safe once the process has
                    // exited and its pipes have closed.
                    string stdout = stdoutTask.Result;
                    string stderr = stderrTask.Result;
                    // A nonzero exit code and a missing wav are both treated as failure, and the
                    // message takes the first error from stderr.
                    if (p.ExitCode != 0 || !File.Exists(wavFile))
                    {
                        line.Complete(null, 0,
                            "Windows' text-to-speech failed: " + SpeechLine.FirstError(stderr),
                            stdout);
                        return;
                    }
                    int rate; string problem;
                    // The rate and any problem found while reading the wav are passed on together
                    // with the samples.
                    float[] samples = SpeechLine.ReadWav(File.ReadAllBytes(wavFile),
                                                          out rate, out problem);
                    line.Complete(samples, rate, problem, stdout);
                }
            }
            catch (Exception e)
            {
                line.Complete(null, 0,
                    "Couldn't run Windows' text-to-speech: " + e.GetType().Name + ": " + e.Message, null);
            }
            finally
            {
                TryDelete(reqFile);
                TryDelete(wavFile);
            }
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
