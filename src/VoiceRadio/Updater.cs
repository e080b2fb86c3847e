using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace VoiceRadio
{
    /// <summary>
    /// Updates for the player's copy of the mod. Only ever copies files into the
    /// mod's own folder, each one checked against a signed list first, and the new
    /// version waits until the player starts the game again.
    /// </summary>
    internal sealed class Updater
    {
        /// <summary>
        /// Busy counts both Checking and Installing, so Check refuses to start while either is
        /// under way.
        /// </summary>
        public enum Status { Idle, Checking, UpToDate, Available, Installing, Installed, Failed }

        /// <summary>
        /// Fetched from each folder with a "?t=" tick count added, so every request has a new
        /// address and no cache can answer it.
        /// </summary>
        public const string ManifestName = "update.txt";

        /// <summary>
        /// Manifest.Test compares the channel against this exactly, so any other spelling or case
        /// is not a test.
        /// </summary>
        public const string TestChannel = "test";

        // The signed description never changes format without changing these.
        private const int Format = 1;

        // A manifest is a handful of lines; an update is the mod's own files. Anything
        // bigger than this was sent by something that wasn't this mod's server.
        private const int MaxManifest = 64 * 1024;
        /// <summary>
        /// Caps both the size a manifest may declare for a file and how much Get will read: 32 *
        /// 1024 * 1024 = 33,554,432 bytes.
        /// </summary>
        private const int MaxFile = 32 * 1024 * 1024;
        /// <summary>
        /// Every manifest must list this file or it is refused as damaged, and it is always swapped
        /// in before the others.
        /// </summary>
        private const string MainFile = "VoiceRadio.dll";

        /// <summary>
        /// Each entry ends in "/" so file names can be appended directly.
        /// </summary>
        private readonly string[] _baseUrls;
        private readonly string[] _testUrls;
        private readonly string _dir;
        private readonly RSAParameters _key;

        // Read by the game's thread, written by the background one.
        private volatile string _current;
        private volatile bool _currentTest;
        private volatile Status _status = Status.Idle;
        private volatile string _latest = "";
        private volatile bool _latestTest;
        private volatile string _error = "";
        private volatile string _testNote = "";

        // One check at a time. Only the worker thread ever touches the network or the
        // mod's files, so the game never waits on either.
        private readonly object _gate = new object();
        /// <summary>
        /// The last worker started; Wait joins it.
        /// </summary>
        private Thread _worker;
        public Action<string> Log;

        public Updater(string baseUrl, string modDir, string currentVersion, RSAParameters key)
            : this(baseUrl, null, modDir, currentVersion, false, key)
        {
        }

        /// <summary>
        /// A null or empty testUrl gives no test folders, so test checks are skipped.
        /// </summary>
        public Updater(string baseUrl, string testUrl, string modDir, string currentVersion,
                       bool currentIsTest, RSAParameters key)
            : this(new[] { baseUrl }, string.IsNullOrEmpty(testUrl) ? new string[0] : new[] { testUrl },
                   modDir, currentVersion, currentIsTest, key)
        {
        }

        /// <summary>
        /// baseUrls must not be null; a null testUrls counts as none.
        /// </summary>
        public Updater(string[] baseUrls, string[] testUrls, string modDir,
                       string currentVersion, bool currentIsTest, RSAParameters key)
        {
            _baseUrls = Array.ConvertAll(baseUrls, Folder);
            _testUrls = Array.ConvertAll(testUrls ?? new string[0], Folder);
            _dir = modDir;
            _current = currentVersion;
            _currentTest = currentIsTest;
            _key = key;
            // Adds TLS 1.2 to the allowed protocols without removing any; a runtime that rejects
            // it keeps its defaults.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        }

        private static string Folder(string url)
        {
            return url.EndsWith("/", StringComparison.Ordinal) ? url : url + "/";
        }

        public Status State { get { return _status; } }
        public string Latest { get { return _latest; } }
        public bool LatestIsTest { get { return _latestTest; } }
        public string Installed { get { return _current; } }
        public bool InstalledIsTest { get { return _currentTest; } }
        public string Error { get { return _error; } }
        public string TestNote { get { return _testNote; } }
        public bool Busy
        {
            // Read once so both comparisons see the same value.
            get { Status s = _status; return s == Status.Checking || s == Status.Installing; }
        }

        /// <summary>
        /// Look at the web copy of update.txt, and copy the new version's files in if
        /// asked to. Returns at once; State changes when it has anything to say.
        /// </summary>
        public void Check(bool install)
        {
            Check(install, false);
        }

        /// <summary>
        /// As Check, but when test is true the test folder is looked at alongside the
        /// normal folder and whichever holds the newer version is used. The test
        /// version is installed like any other -- the only difference is where it is
        /// written down and that it is shown as one.
        /// </summary>
        public void Check(bool install, bool test)
        {
            lock (_gate)
            {
                // The Busy test and the status change share the lock, so two callers can't both
                // start a worker.
                if (Busy) return;
                _status = Status.Checking;
                _error = "";
                _testNote = "";
                // A background thread doesn't keep the game's process alive when it exits.
                _worker = new Thread(() => Run(install, test)) { IsBackground = true, Name = "VRUpdate" };
                _worker.Start();
            }
        }

        /// <summary>Blocks until any check still running has finished.</summary>
        public bool Wait(int ms)
        {
            Thread t = _worker;
            // Null means no check ever started; false means the thread is still running after ms.
            return t == null || t.Join(ms);
        }

        private void Run(bool install, bool test)
        {
            try
            {
                // Leftover .old and .new files from an earlier install go first, so Swap starts
                // without stale copies.
                CleanUp();
                Manifest normal = FetchNewest(_baseUrls);
                // The test folder is checked on its own here so that one that isn't
                // there doesn't stop a normal update from being taken.
                Manifest testUpdate = test && _testUrls.Length > 0 ? FetchTest() : null;

                bool update;
                Manifest latest = Choose(normal, testUpdate, _current, _currentTest, test,
                                         out update);
                // Latest is filled in even when there is nothing to install.
                _latest = latest.Version;
                _latestTest = latest.Test;
                if (!update)
                {
                    _status = Status.UpToDate;
                    Say("Up to date (" + Describe(_current, _currentTest) + ")");
                    return;
                }
                if (!install)
                {
                    _status = Status.Available;
                    Say("Version " + Describe(latest.Version, latest.Test) + " is available");
                    return;
                }

                _status = Status.Installing;
                Say("Installing version " + Describe(latest.Version, latest.Test));
                InstallFiles(latest);
                // Set only after InstallFiles returns, so a failed install leaves Installed as it
                // was.
                _current = latest.Version;
                _currentTest = latest.Test;
                _status = Status.Installed;
                Say("Installed version " + Describe(latest.Version, latest.Test)
                    + "; it runs the next time the game starts");
            }
            catch (Exception e)
            {
                // Every failure, including a refused manifest, ends here as Failed with a readable
                // message.
                _error = Friendly(e);
                _status = Status.Failed;
                Say("Update failed: " + _error);
            }
        }

        private static string Describe(string version, bool test)
        {
            return test ? version + " (test)" : version;
        }

        // ------------------------------------------------------------------
        // Choosing: the newest of the normal folder and, for a test, the test
        // folder ----------------------------------------------------------

        /// <summary>
        /// Whichever folder holds the newer version. If they're the same
        /// version, the plain one wins.
        /// </summary>
        internal static Manifest Choose(Manifest normal, Manifest test, string current,
                bool currentTest, bool wantTest, out bool update)
        {
            // normal is never null: FetchNewest throws instead of returning nothing.
            Manifest chosen = normal;
            // A test replaces normal only when strictly newer: test 0.7 beats normal 0.6.25, but
            // test 0.6.25 loses to normal 0.6.25.
            if (wantTest && test != null && Rank(test.Version, true, normal.Version, false) > 0)
            {
                chosen = test;
            }
            if (!wantTest && currentTest)
            {
                // The player no longer wants test versions: go back to the normal
                // one, which may be an older version than the test installed now.
                update = true;
            }
            else
            {
                // Normal 0.6.25 against installed test 0.6.25 ranks above it, so that counts as an
                // update.
                update = Rank(chosen.Version, chosen.Test, current, currentTest) > 0;
            }
            return chosen;
        }

        /// <summary>
        /// Which of two version/channel pairs is newer: by version, and between
        /// two equal versions the plain one beats the test one.
        /// </summary>
        internal static int Rank(string a, bool aTest, string b, bool bTest)
        {
            int v = CompareVersions(a, b);
            if (v != 0) return v;
            // Equal versions on different channels: the plain one ranks higher.
            return aTest == bTest ? 0 : (aTest ? -1 : 1);
        }

        // ------------------------------------------------------------------
        // Fetching and checking -------------------------------------------

        internal sealed class Manifest
        {
            public string Version;
            public string Channel;
            /// <summary>
            /// A manifest with no channel line counts as normal.
            /// </summary>
            public bool Test { get { return Channel == TestChannel; } }

            /// <summary>The folder the files and this description came from; set when fetched.</summary>
            public string Folder;
            /// <summary>
            /// Filled only from signed lines; names are unique and all in Allowed.
            /// </summary>
            public readonly List<Entry> Files = new List<Entry>();
        }

        internal sealed class Entry
        {
            public string Name;
            public long Size;
            public string Sha256;
        }

        private Manifest Fetch(string folder, bool test)
        {
            Manifest m = ParseManifest(Get(folder + ManifestName + "?t=" + DateTime.UtcNow.Ticks, MaxManifest),
                                       _key);
            m.Folder = folder;
            // A test update has to say so itself, so one can't be shown as the
            // normal line (or the other way round) however the server arranges
            // its folders.
            if (test && !m.Test) throw new UpdateException("The test update isn't marked as a test version, so it was ignored.");
            // A missing channel counts as normal; any other value from a normal folder is refused.
            if (!test && m.Channel != null && m.Channel != "normal")
            {
                throw new UpdateException("The update file is meant for test versions, so it was ignored.");
            }
            return m;
        }

        private Manifest FetchNewest(string[] folders)
        {
            Manifest best = null;
            Exception first = null;
            foreach (string folder in folders)
            {
                try
                {
                    Manifest m = Fetch(folder, false);
                    // Strictly newer only, so between equal versions the folder listed first wins.
                    if (best == null || CompareVersions(m.Version, best.Version) > 0) best = m;
                }
                catch (Exception e)
                {
                    // Only the first error is kept and rethrown if no folder works; each folder's
                    // error is logged only when there are several.
                    if (first == null) first = e;
                    if (folders.Length > 1) Say("No update read from " + folder + ": " + Friendly(e));
                }
            }
            if (best != null) return best;
            // Reached only with an empty folder list.
            throw first ?? new UpdateException("There's nowhere to look for updates.");
        }

        /// <summary>
        /// Looks at every test folder and keeps the newest test. One that can't be
        /// found, or that doesn't hold an update file, is skipped; a test version
        /// not being up right now isn't an error. A test version that is there but
        /// was refused is said about.
        /// </summary>
        private Manifest FetchTest()
        {
            Manifest best = null;
            string errors = null;
            foreach (string folder in _testUrls)
            {
                try
                {
                    byte[] raw = Get(folder + ManifestName + "?t=" + DateTime.UtcNow.Ticks, MaxManifest);
                    // A reply that doesn't start like an update file is skipped quietly, like a
                    // missing one.
                    if (!LooksLikeManifest(raw)) continue;
                    Manifest m = ParseManifest(raw, _key);
                    m.Folder = folder;
                    if (!m.Test)
                    {
                        throw new UpdateException("The test update isn't marked as a test version, so it was ignored.");
                    }
                    if (best == null || CompareVersions(m.Version, best.Version) > 0) best = m;
                }
                catch (WebException e) when (e.Response is HttpWebResponse
                    && ((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.NotFound)
                {
                    // There's no test version right now. The reply is closed, so it keeps no
                    // connection.
                    e.Response.Dispose();
                }
                catch (Exception e)
                {
                    // Only the first error is kept for the note.
                    if (errors == null) errors = "Couldn't read the test version: " + Friendly(e);
                }
            }
            if (best != null) return best;
            // The note is left only when no test was found, and logged only if something went
            // wrong.
            _testNote = errors ?? "No test version right now.";
            if (errors != null) Say(_testNote);
            return null;
        }

        private static bool LooksLikeManifest(byte[] raw)
        {
            // Only the first 64 bytes are decoded; the BOM and leading whitespace are skipped, as
            // ParseManifest skips the BOM.
            string start = Encoding.UTF8.GetString(raw, 0, Math.Min(raw.Length, 64)).TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
            return start.StartsWith("voiceradio-update ", StringComparison.Ordinal);
        }

        /// <summary>
        /// Reads the file and checks its signature before believing anything in it.
        /// The signature covers every line, so neither a changed file nor a changed
        /// list is accepted.
        /// </summary>
        internal static Manifest ParseManifest(byte[] raw, RSAParameters key)
        {
            string text = Encoding.UTF8.GetString(raw);
            // Dropped before verifying, so the signed text never includes the BOM.
            if (text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1);
            // Line endings become "\n" before verifying, so the signature has to be made over
            // "\n"-only text and a CRLF copy still verifies.
            text = text.Replace("\r\n", "\n").Replace('\r', '\n');

            // Everything before the signature line is what was signed, byte for byte.
            int at = text.IndexOf("\nsig ", StringComparison.Ordinal) + 1;
            // IndexOf gives -1 when missing, so at is 0; a "sig " line needs a line before it to
            // be found.
            if (at <= 0) throw new UpdateException("The update file isn't signed, so it was ignored.");

            // The signed part keeps the newline that ends the last line before "sig ".
            string signed = text.Substring(0, at);
            string sigLine = text.Substring(at);
            int end = sigLine.IndexOf('\n');
            // Anything after the signature line is not signed and never read.
            if (end >= 0) sigLine = sigLine.Substring(0, end);

            byte[] signature;
            // Substring(4) skips "sig ".
            try { signature = Convert.FromBase64String(sigLine.Substring(4).Trim()); }
            catch { throw new UpdateException("The update file's signature is damaged, so it was ignored."); }

            if (!Verify(Encoding.UTF8.GetBytes(signed), signature, key))
            {
                throw new UpdateException("The update file isn't signed by this mod's author, so it was ignored.");
            }

            Manifest m = new Manifest();
            int format = 0;
            // Lines are read only after the signature passed; unknown keywords are ignored.
            foreach (string line in signed.Split('\n'))
            {
                if (line.Length == 0) continue;
                string[] f = line.Split(' ');
                switch (f[0])
                {
                    case "voiceradio-update":
                        // A missing header leaves format at 0, which the Format check refuses.
                        if (f.Length != 2 || !int.TryParse(f[1], out format)) throw Damaged();
                        break;
                    case "version":
                        if (f.Length != 2 || !IsVersion(f[1])) throw Damaged();
                        m.Version = f[1];
                        break;
                    case "channel":
                        // A second channel line is refused, so the channel can't be changed
                        // further down.
                        if (f.Length != 2 || f[1].Length == 0 || m.Channel != null) throw Damaged();
                        m.Channel = f[1];
                        break;
                    case "file":
                        long size;
                        // Size from 0 to MaxFile; the hash may be hex in either case and is stored
                        // in lower case to match Hex.
                        if (f.Length != 4 || !long.TryParse(f[2], out size) || size < 0
                            || size > MaxFile || !IsSha256(f[3]))
                        {
                            throw Damaged();
                        }
                        // An exact, case-sensitive match against bare names, so no path or other
                        // file can get in.
                        if (Array.IndexOf(Allowed, f[1]) < 0)
                        {
                            throw new UpdateException("The update wants to change a file it isn't allowed to (" + f[1] + "), so it was ignored.");
                        }
                        // A file listed twice is refused.
                        foreach (Entry seen in m.Files) if (seen.Name == f[1]) throw Damaged();
                        m.Files.Add(new Entry { Name = f[1], Size = size, Sha256 = f[3].ToLowerInvariant() });
                        break;
                }
            }
            // Checked after the whole file is read, so a header anywhere counts.
            if (format != Format) throw new UpdateException("This update has to be downloaded by hand from the website.");
            if (m.Version == null) throw Damaged();
            bool hasMain = false;
            foreach (Entry e in m.Files) if (e.Name == MainFile) hasMain = true;
            if (!hasMain) throw Damaged();
            return m;
        }

        internal static bool Verify(byte[] data, byte[] signature, RSAParameters key)
        {
            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(key);
                    // Any exception, such as a bad key or a signature of the wrong length, counts
                    // as not verified.
                    return rsa.VerifyData(data, "SHA256", signature);
                }
            }
            catch { return false; }
        }

        private static UpdateException Damaged()
        {
            return new UpdateException("The update file is damaged, so it was ignored.");
        }

        private static bool IsVersion(string s)
        {
            // Digits and dots only, at most 32 characters: "0.6.25" passes, "v0.6" and ".6" don't.
            if (s.Length == 0 || s.Length > 32) return false;
            foreach (char c in s) if (!((c >= '0' && c <= '9') || c == '.')) return false;
            return s[0] != '.' && s[s.Length - 1] != '.';
        }

        private static bool IsSha256(string s)
        {
            if (s.Length != 64) return false;
            foreach (char c in s)
            {
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))) return false;
            }
            return true;
        }

        internal static int CompareVersions(string a, string b)
        {
            // Null counts as "" and missing parts as 0, so "0.6" equals "0.6.0".
            string[] x = (a ?? "").Split('.');
            string[] y = (b ?? "").Split('.');
            int n = Math.Max(x.Length, y.Length);
            for (int i = 0; i < n; i++)
            {
                long cx = i < x.Length ? LeadingNumber(x[i]) : 0;
                long cy = i < y.Length ? LeadingNumber(y[i]) : 0;
                // Parts compare as numbers, so 0.10 is newer than 0.9.
                if (cx != cy) return cx.CompareTo(cy);
            }
            return 0;
        }

        private static long LeadingNumber(string s)
        {
            long n = 0;
            foreach (char c in s)
            {
                if (c < '0' || c > '9') break;
                n = n * 10 + (c - '0');
                // Stops once past 10^9 so the long can't overflow: "12345678901" reads as
                // 1234567890; a non-digit ends the part, so "3rc" reads as 3.
                if (n > 1000000000) break;
            }
            return n;
        }

        // The only files an update may contain. The server is trusted to send the
        // right one, not to pick the list of them.
        private static readonly string[] Allowed = { MainFile, "Info.json", "README.txt", "LICENSE.txt" };

        // ------------------------------------------------------------------
        // Installing -------------------------------------------------------

        private void InstallFiles(Manifest m)
        {
            // Everything is downloaded and checked in memory before anything is written, so a bad
            // download changes nothing on disk.
            Dictionary<string, byte[]> downloaded = new Dictionary<string, byte[]>();
            foreach (Entry entry in m.Files)
            {
                // ?v= changes the address for every version, so nothing -- an intranet
                // cache, or an ISP's -- can hand back an older copy than the one
                // signed for this update.
                byte[] bytes = Get((m.Folder ?? _baseUrls[0]) + entry.Name + "?v=" + Uri.EscapeDataString(m.Version), MaxFile);
                // Both size and hash must match; Hex gives lower case, as stored.
                if (bytes.Length != entry.Size || Hex(Sha256(bytes)) != entry.Sha256)
                {
                    throw new UpdateException("A downloaded file (" + entry.Name + ") didn't match the signed update. Nothing was changed.");
                }
                downloaded[entry.Name] = bytes;
            }

            try
            {
                foreach (KeyValuePair<string, byte[]> item in downloaded)
                {
                    // Each new file is written beside the old one as name.new.
                    File.WriteAllBytes(Path.Combine(_dir, item.Key + ".new"), item.Value);
                }
                // The main file goes in first: it's the one that decides what version
                // the game says it is, and if that part fails the old one still runs.
                Swap(MainFile);
            }
            catch
            {
                // If writing or the main swap fails, every .new file is removed and the error
                // stands.
                foreach (string name in downloaded.Keys) TryDelete(Path.Combine(_dir, name + ".new"));
                throw;
            }
            // Other files follow the main one; a failure here is only logged and doesn't undo the
            // main file.
            foreach (string name in downloaded.Keys)
            {
                if (name == MainFile) continue;
                try { Swap(name); }
                catch (Exception e) { Say("Couldn't update " + name + ": " + e.Message); }
            }
        }

        /// <summary>
        /// Puts name.new in place of name, keeping the old one as name.old until the
        /// next start so Windows will let the file be renamed at all.
        /// </summary>
        private void Swap(string name)
        {
            string old = Path.Combine(_dir, name);
            string incoming = old + ".new";
            string keep = old + ".old";
            try
            {
                if (File.Exists(old))
                {
                    // A leftover .old would make the move fail.
                    TryDelete(keep);
                    File.Move(old, keep);
                    try
                    {
                        File.Move(incoming, old);
                    }
                    catch
                    {
                        // The old file gets its name back when the new one can't take it.
                        File.Move(keep, old); // put it back
                        throw;
                    }
                }
                else
                {
                    File.Move(incoming, old);
                }
            }
            catch (Exception)
            {
                // Moving failed, so overwrite the file in place instead; if this
                // fails too there's nothing else to try.
                try
                {
                    // Overwriting in place is the last attempt.
                    File.Copy(incoming, old, true);
                    TryDelete(incoming);
                }
                catch (Exception e)
                {
                    TryDelete(incoming);
                    throw new UpdateException("The new version couldn't be put in place (" + e.Message + "). Download it from the website instead.");
                }
            }
        }

        private void CleanUp()
        {
            foreach (string name in Allowed)
            {
                string path = Path.Combine(_dir, name);
                TryDelete(path + ".old");
                TryDelete(path + ".new");
            }
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        // ------------------------------------------------------------------
        // HTTP -------------------------------------------------------------

        private byte[] Get(string url, int max)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            // 20 seconds for the response and for each read.
            req.Timeout = 20000;
            req.ReadWriteTimeout = 20000;
            req.UserAgent = "VoiceRadioMod/" + _current;
            req.AllowAutoRedirect = true;
            req.MaximumAutomaticRedirections = 3;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream stream = resp.GetResponseStream())
            using (MemoryStream mem = new MemoryStream())
            {
                byte[] buffer = new byte[16384];
                int n;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Stops as soon as the total would pass max, so with 65,536 a 70 KB reply is
                    // cut off before 64 KB is kept.
                    if (mem.Length + n > max)
                    {
                        throw new UpdateException("A download was much bigger than expected, so it was stopped.");
                    }
                    mem.Write(buffer, 0, n);
                }
                return mem.ToArray();
            }
        }

        private static byte[] Sha256(byte[] data)
        {
            using (SHA256 sha = SHA256.Create()) return sha.ComputeHash(data);
        }

        private static string Hex(byte[] b)
        {
            StringBuilder s = new StringBuilder(b.Length * 2);
            // Two lower-case hex digits per byte: 64 characters for a SHA-256 hash.
            foreach (byte x in b) s.Append(x.ToString("x2"));
            return s.ToString();
        }

        private static string Friendly(Exception e)
        {
            UpdateException u = e as UpdateException;
            if (u != null) return u.Message;
            WebException web = e as WebException;
            if (web != null)
            {
                HttpWebResponse resp = web.Response as HttpWebResponse;
                if (resp != null) return "The update server answered " + ((int)resp.StatusCode) + " (" + resp.StatusDescription + ").";
                return "Couldn't reach the update server (" + web.Status + ").";
            }
            if (e is IOException || e is UnauthorizedAccessException)
            {
                return "Couldn't write the mod's files (" + e.Message + ").";
            }
            return e.GetType().Name + ": " + e.Message;
        }

        private void Say(string message)
        {
            Action<string> log = Log;
            // Logger exceptions are swallowed so logging can't turn a success into a failure or
            // escape the worker.
            if (log != null) try { log("Updates: " + message); } catch { }
        }
    }

    internal sealed class UpdateException : Exception
    {
        public UpdateException(string message) : base(message)
        {
        }
    }
}
