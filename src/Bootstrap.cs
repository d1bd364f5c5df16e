/*
 * Starts a workplace executable only after checking it against a signed release description, and
 * can fetch a newer signed release from a configured site. Main verifies the embedded baseline
 * envelope and prefers the cached release named in current.json when that file still hashes
 * correctly. Then, holding a named mutex, it may query the catalog through Latest, fetch the
 * client with Download and record the new envelope with SaveReceipt. Every envelope passes through
 * Verify, which checks an RSA SHA-256 signature against an embedded key before reading any field.
 * After launch, RunTray polls the catalog and offers updates by starting this program again with
 * --update-only.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

internal static class Bootstrap
{
    /// <summary>
    /// Get appends names directly to this value, so it needs a trailing slash for names like
    /// pilot.json to resolve inside it.
    /// </summary>
    private static readonly string Site = System.Configuration.ConfigurationManager.AppSettings["Site"] ?? "https://updates.example/";
    private const string Catalog = "pilot.json";
    /// <summary>
    /// Holds downloaded clients, named by digest, plus the current.json receipt and its .new and
    /// .previous companions.
    /// </summary>
    private static readonly string Cache = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MexanizmWorkspace", "EmployeeReleases");
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 100000 };

    /// <summary>
    /// Reads an embedded resource as UTF-8 text; the baseline envelope and the release-key JSON
    /// both come from here.
    /// </summary>
    private static string Resource(string name)
    {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) return reader.ReadToEnd();
    }

    private static Dictionary<string, object> Object(string text)
    {
        return Json.Deserialize<Dictionary<string, object>>(text);
    }

    /// <summary>
    /// A missing key throws KeyNotFoundException and a non-string value throws
    /// InvalidCastException; the callers' catch blocks handle both.
    /// </summary>
    private static string Required(Dictionary<string, object> obj, string key)
    {
        return (string)obj[key];
    }

    /// <summary>
    /// Envelope keeps the exact signed text, so it can be saved as the receipt and verified again
    /// on a later start.
    /// </summary>
    private sealed class Release
    {
        internal int Sequence, Size;
        internal string Digest, Version, Envelope;
        internal DateTimeOffset Expires;
        /// <summary>
        /// Derived from the digest, so each distinct build gets its own file in Cache and never
        /// overwrites another build.
        /// </summary>
        internal string Name { get { return "client-" + Digest + ".exe"; } }
    }

    /// <summary>
    /// The size cap applies before any parsing. The signature is checked over the raw signed bytes,
    /// and only those same bytes are then decoded as the release JSON, so no unsigned field is
    /// trusted.
    /// </summary>
    private static Release Verify(string envelope)
    {
        if (envelope.Length > 96000) throw new InvalidDataException();
        Dictionary<string, object> outer = Object(envelope);
        byte[] signed = Convert.FromBase64String(Required(outer, "signed"));
        byte[] signature = Convert.FromBase64String(Required(outer, "signature"));
        Dictionary<string, object> key = Object(Resource("release-key"));
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
            // Keeps the imported public key out of any persistent key container.
            rsa.PersistKeyInCsp = false;
            rsa.ImportParameters(new RSAParameters {
                Modulus = Convert.FromBase64String(Required(key, "modulus")),
                Exponent = Convert.FromBase64String(Required(key, "exponent"))
            });
            // Hashes signed with SHA-256 and checks the PKCS#1 v1.5 signature; a mismatch throws,
            // which rejects the whole envelope.
            if (!rsa.VerifyData(signed, CryptoConfig.MapNameToOID("SHA256"), signature))
                throw new InvalidDataException();
        }

        Dictionary<string, object> release = Object(Encoding.UTF8.GetString(signed));
        // The unboxing casts require JSON integers that fit in Int32; fractional or oversized
        // numbers throw here.
        if ((int)release["format"] != 1 || Required(release, "product") != "mechanism-pro" ||
            Required(release, "channel") != "pilot") throw new InvalidDataException();
        Dictionary<string, object> client = (Dictionary<string, object>)release["client"];
        Release result = new Release {
            Sequence = (int)release["sequence"], Size = (int)client["size"],
            Digest = Required(client, "sha256"), Version = Required(client, "version"),
            Envelope = envelope,
            Expires = DateTimeOffset.ParseExact(Required(release, "expires"), "yyyy-MM-dd'T'HH:mm:ss'Z'",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal
                | System.Globalization.DateTimeStyles.AdjustToUniversal)
        };
        // Size must fall between 1 and 33554432 bytes. The digest must be 64 lowercase hex
        // characters, the form Hash produces. The version must look like 1.2.3, and \z also
        // rejects a trailing newline.
        if (result.Sequence < 1 || result.Size < 1 || result.Size > 32 * 1024 * 1024 ||
            !Regex.IsMatch(result.Digest, "\\A[a-f0-9]{64}\\z") ||
            !Regex.IsMatch(result.Version, "\\A[0-9]+\\.[0-9]+\\.[0-9]+\\z"))
            throw new InvalidDataException();
        return result;
    }

    /// <summary>
    /// Strips the dashes and lowercases, so the result compares directly with a Digest accepted by
    /// Verify.
    /// </summary>
    private static string Hash(string path)
    {
        using (FileStream stream = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    private static bool Matches(string path, Release release)
    {
        FileInfo info = new FileInfo(path);
        // The cheap length comparison runs first, so a file of the wrong size is never hashed.
        return info.Exists && info.Length == release.Size && Hash(path) == release.Digest;
    }

    private static HttpWebResponse Get(string path, long offset)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Site + path);
        // A 3xx answer is returned as-is, and the status checks in Latest and Download then reject
        // it.
        request.AllowAutoRedirect = false;
        // Seven seconds to get a response and for each read from the stream.
        request.Timeout = request.ReadWriteTimeout = 7000;
        // Sends Range: bytes=offset- so an interrupted download resumes where the partial file
        // ends.
        if (offset > 0) request.AddRange(offset);
        return (HttpWebResponse)request.GetResponse();
    }

    private static Release Latest()
    {
        using (HttpWebResponse response = Get(Catalog, 0))
        using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
            if (response.StatusCode != HttpStatusCode.OK) throw new InvalidDataException();
            // Reads at most 96001 characters. A full buffer means the body exceeds the 96000 limit
            // Verify enforces, so it is rejected without reading further.
            char[] buffer = new char[96001];
            int count = reader.ReadBlock(buffer, 0, buffer.Length);
            if (count == buffer.Length) throw new InvalidDataException();
            Release release = Verify(new string(buffer, 0, count));
            // A correctly signed but expired catalog is refused.
            if (release.Expires <= DateTimeOffset.UtcNow) throw new InvalidDataException();
            return release;
        }
    }

    /// <summary>
    /// Resumes through path.partial. Example: Size 1000 with 400 bytes on disk requests from 400
    /// and accepts only 206 with Content-Range "bytes 400-999/1000".
    /// </summary>
    private static void Download(Release release, string path)
    {
        if (Matches(path, release)) return;
        string temp = path + ".partial";
        long offset = File.Exists(temp) ? new FileInfo(temp).Length : 0;
        // A partial that is already full size is either the finished file, which gets promoted, or
        // corrupt, which gets discarded and restarted from zero.
        if (offset >= release.Size) {
            if (Matches(temp, release)) { File.Move(temp, path); return; }
            File.Delete(temp); offset = 0;
        }
        using (HttpWebResponse response = Get(release.Name, offset)) {
            // The server ignored the range and sent the whole body, so the partial is recreated
            // from the start.
            if (response.StatusCode == HttpStatusCode.OK) { offset = 0; }
            else if (response.StatusCode != HttpStatusCode.PartialContent || offset < 1 ||
                     response.Headers["Content-Range"] != "bytes " + offset + "-" +
                     (release.Size - 1) + "/" + release.Size) throw new InvalidDataException();
            using (Stream source = response.GetResponseStream())
            using (FileStream target = new FileStream(temp,
                offset == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None)) {
                byte[] buffer = new byte[32768];
                int count;
                while ((count = source.Read(buffer, 0, buffer.Length)) != 0) {
                    // target.Length counts the bytes already appended, which caps the total file
                    // at Size.
                    if (target.Length + count > release.Size) throw new InvalidDataException();
                    target.Write(buffer, 0, count);
                }
                // Forces the data to disk before the hash check and the rename.
                target.Flush(true);
            }
        }
        // A short file stays in place for the next resume. A full-size file with the wrong hash is
        // deleted on the next call by the size check above.
        if (!Matches(temp, release)) throw new IOException("Неполная или неверная загрузка.");
        if (File.Exists(path)) File.Replace(temp, path, null);
        else File.Move(temp, path);
    }

    /// <summary>
    /// Writes to path.new, flushes it to disk and swaps it in. The prior receipt is kept as
    /// path.previous, so an interrupted write leaves the old receipt intact.
    /// </summary>
    private static void SaveReceipt(string path, string text)
    {
        string next = path + ".new";
        using (FileStream stream = new FileStream(next, FileMode.Create, FileAccess.Write, FileShare.None)) {
            byte[] data = Encoding.UTF8.GetBytes(text); stream.Write(data, 0, data.Length); stream.Flush(true);
        }
        if (File.Exists(path)) File.Replace(next, path, path + ".previous");
        else File.Move(next, path);
    }

    private static void RunTray(Release initial)
    {
        bool created;
        using (Mutex mutex = new Mutex(true, @"Local\MechanismProEmployeeTray", out created)) {
            // Another tray for this session already holds the mutex, so this instance shows
            // nothing.
            if (!created) return;
            using (NotifyIcon icon = new NotifyIcon())
            using (ContextMenuStrip menu = new ContextMenuStrip())
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer()) {
                icon.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                icon.Text = "Механизм.Про · Рабочее место";
                icon.ContextMenuStrip = menu;
                ToolStripItem updates = menu.Items.Add("Проверить обновления");
                // Every click route starts a separate --update-only process; this tray never
                // downloads anything itself.
                EventHandler showUpdates = delegate {
                    Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--update-only") {
                        UseShellExecute = false
                    });
                };
                updates.Click += showUpdates; icon.BalloonTipClicked += showUpdates; icon.DoubleClick += showUpdates;
                menu.Items.Add("Закрыть значок", null, delegate { Application.ExitThread(); });
                icon.Visible = true;
                // Blocks overlapping polls; it is set on the tick and cleared only inside the
                // posted callback, once the worker has finished.
                bool checking = false;
                // An offer must beat both the last announced sequence and the receipt's sequence,
                // so each version is announced once.
                int announced = initial.Sequence;
                // A hidden control created on the UI thread gives BeginInvoke a handle for
                // marshalling results back from the pool thread.
                Control dispatcher = new Control();
                dispatcher.CreateControl();
                // 300000 ms, so the catalog is polled every five minutes.
                timer.Interval = 300000;
                timer.Tick += delegate {
                    if (checking) return;
                    checking = true;
                    ThreadPool.QueueUserWorkItem(delegate {
                        Release offer = null;
                        try {
                            Release latest = Latest();
                            string marker = Path.Combine(Cache, "current.json");
                            // The receipt is re-read on each poll because an --update-only run may
                            // have installed a newer release in the meantime.
                            Release effective = File.Exists(marker) ? Verify(File.ReadAllText(marker)) : initial;
                            if (latest.Sequence > Math.Max(announced, effective.Sequence) &&
                                latest.Digest != effective.Digest) offer = latest;
                        } catch (Exception) { }
                        // After shutdown the dispatcher is disposed; a handle lost mid-call
                        // surfaces as the InvalidOperationException caught below.
                        if (dispatcher.IsDisposed) return;
                        try {
                            dispatcher.BeginInvoke((MethodInvoker)delegate {
                                checking = false;
                                if (offer == null) return;
                                announced = offer.Sequence;
                                updates.Text = "Скачать обновление " + offer.Version;
                                icon.ShowBalloonTip(15000, "Механизм.Про · Обновление",
                                    "Готова версия " + offer.Version + ". Нажмите, чтобы установить.",
                                    ToolTipIcon.Info);
                            });
                        } catch (InvalidOperationException) { }
                    });
                };
                // With no form, the loop runs until the close-icon item calls ExitThread; cleanup
                // then hides the icon.
                timer.Start(); Application.Run(); timer.Stop(); icon.Visible = false; dispatcher.Dispose();
            }
        }
    }

    [STAThread]
    private static int Main(string[] args)
    {
        bool check = args.Length == 1 && args[0] == "--check";
        bool manual = args.Length == 1 && args[0] == "--update-only";
        // The accepted forms are no arguments, --check or --update-only; anything else exits with
        // 2.
        if (args.Length > 0 && !check && !manual) return 2;
        try {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // A baseline that fails verification ends in the outer catch with exit code 1.
            Release baseline = Verify(Resource("baseline"));
            string root = AppDomain.CurrentDomain.BaseDirectory;
            string embedded = Path.Combine(root, "Workplace.exe");
            Release effective = baseline, release;
            string workplace;
            Directory.CreateDirectory(Cache);
            string marker = Path.Combine(Cache, "current.json");
            // Serializes launcher instances that read and write the cache, waiting up to 12
            // seconds.
            using (Mutex mutex = new Mutex(false, @"Local\MechanismProEmployeeUpdate")) {
                bool locked;
                try {
                    locked = mutex.WaitOne(TimeSpan.FromSeconds(12));
                } catch (AbandonedMutexException) {
                    locked = true;
                }
                if (!locked)
                    throw new IOException("Завершите обновление в другом окне.");
                try {
                    workplace = embedded;
                    if (File.Exists(marker)) {
                        Release cached = Verify(File.ReadAllText(marker));
                        // An older receipt is ignored. A newer one whose file is missing or
                        // altered falls back to the embedded exe only if it names the baseline
                        // digest; otherwise startup stops.
                        if (cached.Sequence >= baseline.Sequence) {
                            string path = Path.Combine(Cache, cached.Name);
                            if (Matches(path, cached)) { effective = cached; workplace = path; }
                            else if (cached.Digest != baseline.Digest)
                                throw new IOException("Не удалось подтвердить установленную версию.");
                        }
                    }
                    release = effective;
                    // --check skips the network and only verifies the current choice.
                    if (!check) {
                        Release latest = null;
                        try {
                            latest = Latest();
                        } catch (Exception) { }
                        // Explains why nothing is offered in manual mode: the catalog failed, it
                        // is not newer, or it carries the same build.
                        if (manual && (latest == null || latest.Sequence <= release.Sequence ||
                                       latest.Digest == release.Digest))
                            MessageBox.Show(latest == null
                                ? "Не удалось подтвердить каталог выпусков. Проверьте связь и повторите позже."
                                : "Установлена актуальная программа запуска.",
                                "Механизм.Про");
                        // An offer needs a strictly higher sequence and a different digest.
                        // Sequence 6 with the same digest as installed 5 offers nothing.
                        if (latest != null && latest.Sequence > release.Sequence &&
                            latest.Digest != release.Digest &&
                            MessageBox.Show("Версия " + latest.Version + " готова. Скачать и установить обновление рабочего места?",
                            "Обновление Механизм.Про", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk)
                            == DialogResult.Yes) {
                            try {
                                string target = Path.Combine(Cache, latest.Name);
                                Download(latest, target);
                                // The receipt is written only after Download has confirmed the
                                // file's size and hash.
                                SaveReceipt(marker, latest.Envelope);
                                workplace = target;
                                release = latest;
                            } catch (Exception) {
                                MessageBox.Show("Обновление не установлено. Загрузка продолжится при следующей попытке. Откроется прежняя версия.",
                                    "Механизм.Про");
                            }
                        }
                    }
                    // Even the embedded exe is checked against the chosen release, while the mutex
                    // is still held.
                    if (!Matches(workplace, release))
                        throw new InvalidDataException("Контрольная сумма рабочего места не совпала.");
                } finally {
                    mutex.ReleaseMutex();
                }
            }
            if (check) {
                // Runs the workplace's own check and passes its exit code through.
                using (Process process = Process.Start(new ProcessStartInfo(workplace, "--check") {
                    UseShellExecute = false
                })) { process.WaitForExit(); return process.ExitCode; }
            }
            // Manual mode only updates: it neither launches the workplace nor shows a tray.
            if (manual) return 0;
            Process.Start(new ProcessStartInfo(workplace) { UseShellExecute = false });
            RunTray(release);
            return 0;
        } catch (Exception) {
            // Check mode stays silent and reports failure only through exit code 1.
            if (!check) MessageBox.Show(
                "Не удалось подтвердить файлы рабочего места. Обратитесь к владельцу программы.",
                "Механизм.Про");
            return 1;
        }
    }
}
