/*
 * Drives the launcher end to end through the Launcher helper and the shared UpdateSite fixture.
 * Each test starts the launcher with arguments and answers its dialogs by button label. It then
 * checks the exit code, the command lines gathered in Output and the files left in the cache. The
 * tests cover the verified start of Workplace.exe, refused receipts and catalogs, installing and
 * resuming downloads, and the tray's offers. Parallel runs are disabled for the assembly, so only
 * one launcher's dialogs are on screen when Click looks for a button.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test runs the built Bootstrap.exe under Xvfb and answers its dialogs as a user would.
public class LauncherTests : IClassFixture<UpdateSite>
{
    /// <summary>
    /// Format string for the tray balloon title, with {0} taking the version. The two tray tests
    /// look up a window with exactly this text.
    /// </summary>
    private const string Balloon = "Готова версия {0}. Нажмите, чтобы установить.";

    [Fact]
    public void CheckRunsTheVerifiedWorkplaceSilently()
    {
        using (Launcher launcher = new Launcher()) {
            string workplace = Path.Combine(launcher.Copy, "Workplace.exe");
            // The command line in Output shows that --check is passed on to the copied
            // Workplace.exe. An unknown flag or a repeated --check both exit with 2.
            Assert.Equal(0, Launcher.Exit(launcher.Start("--check")));
            Assert.Contains(workplace + " --check", launcher.Output);
            Assert.Equal(2, Launcher.Exit(launcher.Start("--other")));
            Assert.Equal(2, Launcher.Exit(launcher.Start("--check --check")));
            byte[] data = File.ReadAllBytes(workplace);
            // Flipping the lowest bit of the last byte keeps the size but changes the digest, so
            // the next --check must fail verification.
            data[data.Length - 1] ^= 1;
            File.WriteAllBytes(workplace, data);
            // A dialog would keep the launcher from exiting.
            Assert.Equal(1, Launcher.Exit(launcher.Start("--check")));
        }
    }

    [Fact]
    public void StartRefusesAReceiptThatFailsVerification()
    {
        using (Launcher launcher = new Launcher()) {
            string receipt = Path.Combine(launcher.Cache, "current.json");
            // A newer receipt whose file is missing falls back to Workplace.exe when both name one digest.
            File.WriteAllText(receipt, launcher.Publish(launcher.Client(""), "1.0.0", 2));
            Assert.Equal(0, Launcher.Exit(launcher.Start("--check")));
            Assert.Contains("Workplace.exe --check", launcher.Output);
            string client = launcher.Client("1.1.0");
            // The receipt now names the 1.1.0 client, whose file is not in the cache. A plain
            // start shows an error dialog, exits with 1 and leaves Output unchanged.
            File.WriteAllText(receipt, launcher.Publish(client, "1.1.0", 2));
            string before = launcher.Output;
            Process process = launcher.Start();
            Launcher.Click("OK");
            Assert.Equal(1, Launcher.Exit(process));
            Assert.Equal(before, launcher.Output);
            // Copying the served file from launcher.Dir into place makes the receipt verifiable,
            // and --check then runs that client instead of Workplace.exe.
            File.Copy(Path.Combine(launcher.Dir, Path.GetFileName(client)), client);
            Assert.Equal(0, Launcher.Exit(launcher.Start("--check")));
            Assert.Contains(client + " --check", launcher.Output);
        }
    }

    [Fact]
    public void StartInstallsTheOfferedRelease()
    {
        using (Launcher launcher = new Launcher()) {
            string client = launcher.Client("1.1.0");
            string catalog = launcher.Publish(client, "1.1.0", 2);
            // Yes accepts the offer. After the client path is seen, the receipt must be exactly
            // the published catalog text.
            launcher.Start();
            Launcher.Click("Yes");
            launcher.WaitFor(client);
            Assert.True(File.Exists(client));
            Assert.Equal(catalog, File.ReadAllText(Path.Combine(launcher.Cache, "current.json")));
        }
    }

    [Fact]
    public void UpdateOnlyInstallsWithoutStartingTheWorkplace()
    {
        using (Launcher launcher = new Launcher()) {
            launcher.Publish(launcher.Client(""), "1.0.0", 1);
            Process process = launcher.Start("--update-only");
            // Width measures the dialog with the given title. At sequence 1 nothing is newer, and
            // this width is the baseline for the failed-fetch dialog below.
            int upToDate = Launcher.Width("Механизм.Про");
            Launcher.Click("OK");
            Assert.Equal(0, Launcher.Exit(process));
            // The longer message says the catalog could not be fetched.
            launcher.SetSite("http://127.0.0.1:9/");
            process = launcher.Start("--update-only");
            Assert.True(Launcher.Width("Механизм.Про") > upToDate);
            Launcher.Click("OK");
            Assert.Equal(0, Launcher.Exit(process));
            launcher.SetSite(launcher.Site);
            // Each install starts --update-only, accepts the offer with Yes and expects exit code
            // 0, with no further dialog to answer.
            Action install = delegate {
                process = launcher.Start("--update-only");
                Launcher.Click("Yes");
                Assert.Equal(0, Launcher.Exit(process));
            };
            string first = launcher.Publish(launcher.Client("1.1.0"), "1.1.0", 2);
            install();
            string client = launcher.Client("1.2.0");
            launcher.Publish(client, "1.2.0", 3);
            install();
            // After installs at sequences 2 and 3, Output is still empty, so --update-only never
            // ran a client. The first install's receipt is kept as current.json.previous, and
            // --check runs the 1.2.0 client.
            Assert.Equal("", launcher.Output);
            Assert.Equal(first, File.ReadAllText(Path.Combine(launcher.Cache, "current.json.previous")));
            Assert.Equal(0, Launcher.Exit(launcher.Start("--check")));
            Assert.Contains(client + " --check", launcher.Output);
        }
    }

    private static string Base64(string text)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
    }

    /// <summary>
    /// Signs the release JSON by piping it through sh to openssl with the test key. It returns the
    /// catalog envelope: the release in Base64 under signed, with the base64 signature beside it.
    /// Catalogs built this way pass the signature check but carry altered fields.
    /// </summary>
    private static string Sign(string release)
    {
        string signature = Launcher.Run("sh", "-c \"openssl dgst -sha256 -sign " + Launcher.Root
            + "/stubs/release-key.pem | base64 -w0\"", release);
        return "{\"signed\":\"" + Base64(release) + "\",\"signature\":\"" + signature + "\"}";
    }

    [Fact]
    public void UpdateOnlyRefusesACatalogThatFailsVerification()
    {
        using (Launcher launcher = new Launcher()) {
            string good = launcher.Publish(launcher.Client("1.1.0"), "1.1.0", 2);
            // Takes the Base64 release out of the good catalog so that each case below can change
            // one field.
            string signed = Regex.Match(good, "\"signed\":\"([^\"]+)\"").Groups[1].Value;
            string release = Encoding.UTF8.GetString(Convert.FromBase64String(signed));
            // Every case must be refused with only an OK dialog and exit 0. The first changes the
            // sequence without re-signing. The next four are re-signed but change the format, the
            // mechanism-pro value, the pilot value or the 2099-01-01 date. The last pads the good
            // catalog with 96000 spaces.
            string[] catalogs = {
                good.Replace(signed, Base64(release.Replace("\"sequence\":2", "\"sequence\":3"))),
                Sign(release.Replace("\"format\":1", "\"format\":2")),
                Sign(release.Replace("mechanism-pro", "mechanism")),
                Sign(release.Replace("pilot", "beta")),
                Sign(release.Replace("2099-01-01", "2020-01-01")),
                good + new string(' ', 96000)
            };
            foreach (string catalog in catalogs) {
                launcher.Catalog(catalog);
                Process process = launcher.Start("--update-only");
                Launcher.Click("OK");
                Assert.Equal(0, Launcher.Exit(process));
            }
        }
    }

    [Fact]
    public void DownloadIsCheckedAndResumed()
    {
        using (Launcher launcher = new Launcher()) {
            string client = launcher.Client("1.1.0");
            launcher.Publish(client, "1.1.0", 2);
            string served = Path.Combine(launcher.Dir, Path.GetFileName(client));
            byte[] data = File.ReadAllBytes(served);
            // A body longer than the signed size is cut off at that size.
            File.AppendAllText(served, "more");
            Process process = launcher.Start("--update-only");
            Launcher.Click("Yes");
            Launcher.Click("OK");
            Assert.Equal(0, Launcher.Exit(process));
            Assert.True(new FileInfo(client + ".partial").Length <= data.Length);
            // A body of the signed size with another digest stays as .partial, and the previous version starts.
            data[data.Length - 1] ^= 1;
            File.WriteAllBytes(served, data);
            // A plain start accepts the offer, finds the digest mismatch and still starts the
            // copied Workplace.exe. The full-size .partial stays, no client appears and no receipt
            // is written.
            launcher.Start();
            Launcher.Click("Yes");
            Launcher.Click("OK");
            launcher.WaitFor(Path.Combine(launcher.Copy, "Workplace.exe"));
            Assert.Equal(data.Length, new FileInfo(client + ".partial").Length);
            Assert.False(File.Exists(client));
            Assert.False(File.Exists(Path.Combine(launcher.Cache, "current.json")));
            // A leftover .partial is resumed: the site's first bytes are wrong, so only a resumed download matches.
            data[data.Length - 1] ^= 1;
            // With the bit restored, the first 1000 correct bytes go into .partial and are zeroed
            // on the site. A fresh download would fail its digest, so only a resume from byte 1000
            // yields the client and removes .partial.
            File.WriteAllBytes(client + ".partial", data.Take(1000).ToArray());
            Array.Clear(data, 0, 1000);
            File.WriteAllBytes(served, data);
            process = launcher.Start("--update-only");
            Launcher.Click("Yes");
            Assert.Equal(0, Launcher.Exit(process));
            Assert.True(File.Exists(client));
            Assert.False(File.Exists(client + ".partial"));
        }
    }

    // Under faketime x10 the five-minute tick comes after about 30 seconds.
    [Fact]
    public void TrayAnnouncesANewerRelease()
    {
        using (Launcher launcher = new Launcher()) {
            launcher.Tray();
            launcher.Publish(launcher.Client("1.1.0"), "1.1.0", 2);
            // No declines the offer at start so Workplace.exe runs. The tray's later tick must
            // then show the 1.1.0 balloon within 90 seconds.
            Process process = launcher.Start("", true);
            Launcher.Click("No");
            launcher.WaitFor("Workplace.exe");
            Assert.NotNull(Launcher.Window(string.Format(Balloon, "1.1.0"), 90));
            // The first menu item starts --update-only, which offers the release again.
            Launcher.Menu("Down");
            Launcher.Click("No");
            // Down Down picks the second menu item, after which the launcher exits with 0.
            Launcher.Menu("Down Down");
            Assert.Equal(0, Launcher.Exit(process));
        }
    }

    [Fact]
    public void StartRunsTheWorkplaceAndTheTrayOffersOnlyNewer()
    {
        using (Launcher launcher = new Launcher()) {
            launcher.Tray();
            // Another build at the installed sequence is not newer: no offer at start nor at the tick.
            launcher.Publish(launcher.Client("1.0.1"), "1.0.1", 1);
            Process process = launcher.Start("", true);
            launcher.WaitFor(Path.Combine(launcher.Copy, "Workplace.exe"));
            // Polls up to 300 times, 300 ms apart, until the site has served the catalog twice, at
            // start and at the tick. The 1.0.1 balloon must then not appear within 5 seconds.
            for (int i = 0; i < 300 && launcher.Fetches() < 2; i++) System.Threading.Thread.Sleep(300);
            Assert.Equal(2, launcher.Fetches());
            Assert.Null(Launcher.Window(string.Format(Balloon, "1.0.1"), 5));
            Launcher.Menu("Down Down");
            Assert.Equal(0, Launcher.Exit(process));
        }
    }
}
