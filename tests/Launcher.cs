/*
 * Test fixtures for the launcher. UpdateSite runs nginx under a temporary prefix for the tests of
 * one class. Each Launcher copies the build output into its own folder under that prefix and
 * points the copy's config at its own URL on the site. A Launcher can build distinct client
 * releases and publish signed catalogs there. It starts Bootstrap.exe with its own XDG data home
 * and drives the resulting X windows through xwininfo and xdotool. Standard output of every
 * process it starts goes into one buffer read under a lock, and Dispose stops what is still
 * running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// The stand-in update site, nginx with stubs/nginx.conf, for the tests of one class.
public sealed class UpdateSite : IDisposable
{
    /// <summary>
    /// Dispose reuses these arguments with -s stop, so the stop signal reaches the same prefix and
    /// config.
    /// </summary>
    private readonly string args = "-p " + Launcher.Prefix + " -c " + Path.Combine(Launcher.Root, "stubs/nginx.conf");
    private readonly Process nginx;

    public UpdateSite()
    {
        Directory.CreateDirectory(Launcher.Prefix);
        nginx = Process.Start(new ProcessStartInfo("nginx", args) { UseShellExecute = false });
        // A fixed pause gives nginx time to start listening; nothing checks that it is ready.
        Thread.Sleep(500);
    }

    public void Dispose()
    {
        Launcher.Run("nginx", args + " -s stop");
        nginx.WaitForExit(5000);
    }
}

// A fresh copy of the build output with its own cache, and its own folder on the stand-in site.
internal sealed class Launcher : IDisposable
{
    /// <summary>
    /// Four levels up from the working directory is taken as the root that holds src and stubs.
    /// </summary>
    internal static readonly string Root = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, "../../../.."));
    internal static readonly string Prefix = Path.Combine(Path.GetTempPath(), "launcher-site");
    /// <summary>
    /// The last segment, a GUID without dashes, names this launcher's folder in the site URL and in
    /// the access-log matching.
    /// </summary>
    internal readonly string Dir = Path.Combine(Prefix, "site", Guid.NewGuid().ToString("N"));
    internal readonly string Copy, Cache, Site;
    private readonly StringBuilder output = new StringBuilder();
    private readonly List<Process> started = new List<Process>();

    internal Launcher()
    {
        Copy = Path.Combine(Dir, "app");
        // This lies under Dir/data, the folder that Start passes as XDG_DATA_HOME, so each
        // launcher has its own cache.
        Cache = Path.Combine(Dir, "data/MexanizmWorkspace/EmployeeReleases");
        Directory.CreateDirectory(Copy);
        Directory.CreateDirectory(Cache);
        foreach (string file in Directory.GetFiles(Path.Combine(Root, "src/bin/Debug/net48")))
            File.Copy(file, Path.Combine(Copy, Path.GetFileName(file)));
        // The URL is derived from the folder name, so each launcher reads only its own pilot.json.
        Site = "http://127.0.0.1:8089/" + Path.GetFileName(Dir) + "/";
        SetSite(Site);
    }

    internal void SetSite(string site)
    {
        // This overwrites any copied Bootstrap.exe.config, and the site value is inserted without
        // escaping.
        File.WriteAllText(Path.Combine(Copy, "Bootstrap.exe.config"), "<configuration><appSettings><add key=\"Site\" value=\""
            + site + "\" /></appSettings></configuration>");
    }

    internal static string Run(string file, string args, string input = null)
    {
        ProcessStartInfo info = new ProcessStartInfo(file, args) {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true,
            StandardOutputEncoding = Encoding.UTF8
        };
        using (Process process = Process.Start(info)) {
            // Closing stdin lets the child see end of input. Output is read to the end before
            // WaitForExit so a full pipe cannot stall the child.
            process.StandardInput.Write(input ?? ""); process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd(); process.WaitForExit();
            return output.Trim();
        }
    }

    private static string Digest(byte[] data)
    {
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    // Workplace.exe with extra bytes appended: a distinct release. Returns the file's path in the cache.
    internal string Client(string extra)
    {
        byte[] data = File.ReadAllBytes(Path.Combine(Copy, "Workplace.exe"));
        // ASCII encodes one byte per character, so the appended text fills exactly the added
        // space. Appending "a" makes the file one byte longer, with a new hash and name.
        Array.Resize(ref data, data.Length + extra.Length);
        Encoding.ASCII.GetBytes(extra).CopyTo(data, data.Length - extra.Length);
        string name = "client-" + Digest(data) + ".exe";
        // The release is written to Dir, where Publish finds it by file name. The returned cache
        // path is only computed; nothing is written there.
        File.WriteAllBytes(Path.Combine(Dir, name), data);
        return Path.Combine(Cache, name);
    }

    // Signs the client with stubs/publish and puts its catalog on the site; returns the envelope.
    internal string Publish(string client, string version, int sequence, string expires = "2099-01-01T00:00:00Z")
    {
        string file = Path.Combine(Dir, Path.GetFileName(client));
        // Arguments are joined unquoted, and the script's trimmed output becomes pilot.json.
        return Catalog(Run("sh", string.Join(" ", Path.Combine(Root, "stubs/publish"), file, version, sequence, expires)));
    }

    internal string Catalog(string envelope)
    {
        File.WriteAllText(Path.Combine(Dir, "pilot.json"), envelope);
        return envelope;
    }

    internal Process Start(string args = "", bool fast = false)
    {
        string command = Path.Combine(Copy, "Bootstrap.exe") + " " + args;
        // The fast option runs mono under faketime with the clock at ten times normal speed.
        ProcessStartInfo info = new ProcessStartInfo(fast ? "faketime" : "mono", fast ? "-f \"+0 x10\" mono " + command : command) {
            UseShellExecute = false, RedirectStandardOutput = true
        };
        info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Dir, "data");
        Process process = Process.Start(info);
        // Lines from every process started here land in the same buffer.
        process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (output) output.Append(e.Data).Append('\n'); };
        process.BeginOutputReadLine();
        started.Add(process);
        return process;
    }

    internal string Output { get { lock (output) return output.ToString(); } }

    internal void WaitFor(string text)
    {
        // Polls up to 100 times at 300 ms, about 30 seconds, then asserts.
        for (int i = 0; i < 100 && !Output.Contains(text); i++) Thread.Sleep(300);
        Assert.Contains(text, Output);
    }

    // How often the launcher has fetched this folder's catalog, from the site's access log.
    internal int Fetches()
    {
        string log = Path.Combine(Prefix, "access.log");
        // Splitting on the path yields one more piece than there are occurrences. Two matching log
        // lines give three pieces, so the result is 2.
        return File.ReadAllText(log).Split(new[] { Path.GetFileName(Dir) + "/pilot.json" }, StringSplitOptions.None).Length - 1;
    }

    // Starts Debian's trayer, which gives the launcher's icon a tray to dock in.
    internal void Tray()
    {
        started.Add(Process.Start("trayer"));
        Thread.Sleep(1000);
    }

    internal static int Exit(Process process)
    {
        Assert.True(process.WaitForExit(60000), "the launcher did not exit");
        // After the timed wait, this parameterless wait also lets the redirected output finish
        // before ExitCode is read.
        process.WaitForExit();
        return process.ExitCode;
    }

    // The line of `xwininfo -root -tree` for the X window of that name, within the given time, or null.
    // xdotool's own search misreads the launcher's Cyrillic window names.
    internal static string Window(string name, int seconds = 30)
    {
        for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(300)) {
            // Matches the quoted name followed by a colon, the form xwininfo uses in its tree
            // lines.
            string line = Run("xwininfo", "-root -tree").Split('\n').FirstOrDefault(l => l.Contains(" \"" + name + "\":"));
            if (line != null) return line.Trim();
        }
        return null;
    }

    private static string Found(string name)
    {
        string line = Window(name);
        Assert.True(line != null, "no window " + name);
        return line;
    }

    internal static int Width(string name)
    {
        // Captures the digits after two spaces and before x, the width in xwininfo's WxH geometry.
        return int.Parse(Regex.Match(Found(name), "  ([0-9]+)x").Groups[1].Value);
    }

    internal static void Click(string name)
    {
        // The first token of the trimmed line is the window id.
        Run("xdotool", "mousemove --window " + Found(name).Split(' ')[0] + " 5 5 click 1");
    }

    // Right-clicks the icon docked in trayer's panel, then picks a menu item with these keys.
    internal static void Menu(string keys)
    {
        Run("xdotool", "mousemove --window " + Found("panel").Split(' ')[0] + " 10 12 click 3 sleep 1 key " + keys + " Return");
    }

    public void Dispose()
    {
        // Children are killed first, such as mono under faketime or programs the launcher started,
        // and then any parent still running.
        foreach (Process process in started) if (!process.HasExited) Run("pkill", "-P " + process.Id);
        foreach (Process process in started) if (!process.HasExited) process.Kill();
    }
}
