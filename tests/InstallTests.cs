/*
 * Runs MainForm's install job end to end against the ModrinthStub server, which a static
 * initializer starts once on a free loopback port for all tests to share. Each test installs into
 * its own temporary root, while Run points the static MODRINTH_API at the server (or at a dead
 * port) and calls ExecuteInstallation by reflection on a fresh form, returning its log. Assertions
 * read the mods folder, options.txt and log markers such as [DL], [OK] and [WARN].
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace InstaladorVanillaPlus.Tests
{
    /// <summary>The install job, run through ExecuteInstallation against the Modrinth stand-in in stubs/.</summary>
    public class InstallTests
    {
        /// <summary>
        /// Initialized once for the class, so the server thread starts a single time however many
        /// tests run.
        /// </summary>
        static readonly string Api = StartStandIn();
        /// <summary>
        /// xUnit builds a new instance per test, so each test installs into an empty directory of
        /// its own.
        /// </summary>
        readonly string root = Reach.TempDir();

        static int FreePort()
        {
            // Port 0 lets the OS pick an unused port; the probe is stopped at once so the server
            // can bind that same number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        static string StartStandIn()
        {
            string port = FreePort().ToString(), api = "http://127.0.0.1:" + port + "/v2";
            // A background thread, so the endless accept loop in Main does not keep the test
            // process alive.
            new Thread(() => ModrinthStub.Program.Main(new[] { port })) { IsBackground = true }.Start();
            for (int i = 0; ; i++)
            {
                // Polls until the server answers: the filter retries failures while i is below
                // 100, about ten seconds at 100 ms apart, and the 101st failure propagates.
                try { new WebClient().DownloadString(api + "/project/sodium"); return api; }
                catch (WebException) when (i < 100) { Thread.Sleep(100); }
            }
        }

        /// <summary>Runs the install into root with MODRINTH_API at api, and returns the log.</summary>
        string Run(bool cleanOld, bool optOptions, string api = null)
        {
            Reach.Set("MODRINTH_API", api ?? Api);
            using (var f = Reach.NewForm(Reach.TempDir()))
            {
                Reach.Call(f, "ExecuteInstallation", root, cleanOld, optOptions);
                return Reach.Get<TextBox>(f, "txtLog").Text;
            }
        }

        /// <summary>
        /// With the default empty name, Path.Combine drops it and this returns the mods folder
        /// itself.
        /// </summary>
        string Mods(string name = "") { return Path.Combine(root, "mods", name); }

        [Fact]
        public void InstallDownloadsEachModAndRequiredDependencyOnce()
        {
            string log = Run(true, true);
            // The catalog's required dependencies outside the list are yungs-api and balm; the
            // required forge-config-api has no fabric 1.21.1 version.
            var expected = Reach.Get<string[]>(null, "CLIENT_MODS").Concat(new[] { "yungs-api", "balm" }).Select(s => s + ".jar");
            Assert.Equal(expected.OrderBy(n => n), Directory.GetFiles(Mods()).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Contains("[WARN] Sin version para forge-config-api", log);
            Assert.True(File.Exists(Path.Combine(root, "options.txt")));

            // A second run with neither option finds every jar already present, so nothing is
            // downloaded and each expected file gets exactly one [OK] line.
            string again = Run(false, false);
            Assert.DoesNotContain("[DL]", again);
            Assert.Equal(expected.Count(), again.Split('\n').Count(l => l.StartsWith("[OK] ")));
        }

        [Fact]
        public void CleanRemovesOldJarsAndConfigOnlyWhenChecked()
        {
            string config = Path.Combine(root, "config");
            Directory.CreateDirectory(config);
            Directory.CreateDirectory(Mods());
            File.WriteAllText(Mods("viejo.jar"), "");
            File.WriteAllText(Mods("notas.txt"), "");

            Run(false, false);
            Assert.True(File.Exists(Mods("viejo.jar")) && Directory.Exists(config));

            Run(true, false);
            Assert.False(File.Exists(Mods("viejo.jar")));
            Assert.True(File.Exists(Mods("notas.txt")));
            Assert.False(Directory.Exists(config));
        }

        [Fact]
        public void OptimizeSetsKnownKeysKeepsOtherLinesAndAppendsTheRest()
        {
            string opt = Path.Combine(root, "options.txt");
            string[] all = { "renderDistance:7", "simulationDistance:5", "entityDistanceScaling:0.65", "particles:2", "enableVsync:false", "maxFps:90",
                "graphicsMode:0", "ao:1", "renderClouds:\"false\"", "biomeBlendRadius:0", "entityShadows:false", "mipmapLevels:0" };
            string[] before = { "version:3953", "renderDistance:12", "sin dos puntos", "maxFps:240" };
            File.WriteAllLines(opt, before);

            Run(false, false);
            Assert.Equal(before, File.ReadAllLines(opt));

            Run(false, true);
            var kept = new[] { "version:3953", "renderDistance:7", "sin dos puntos", "maxFps:90" };
            // Known keys are rewritten in place (renderDistance:12 becomes renderDistance:7,
            // maxFps:240 becomes maxFps:90), other lines stay as they were, and the ten keys not
            // yet present are appended in the order of all.
            Assert.Equal(kept.Concat(all.Except(kept)), File.ReadAllLines(opt));

            File.Delete(opt);
            Run(false, true);
            Assert.Equal(all, File.ReadAllLines(opt));
            // No byte-order mark: the game would read it as part of the first key.
            Assert.Equal((byte)'r', File.ReadAllBytes(opt)[0]);
        }

        [Fact]
        public void UnreachableApiEndsTheRunBeforeOptionsTxt()
        {
            // Nothing listens on a freshly freed port, so the first request fails and Reach.Call
            // lets the WebException reach the test unwrapped.
            Assert.Throws<WebException>(() => Run(true, true, "http://127.0.0.1:" + FreePort() + "/v2"));
            // The failure ends the run before options.txt is written, even with optOptions set.
            Assert.False(File.Exists(Path.Combine(root, "options.txt")));
        }

        [Fact]
        public void FileNameGuardTakesOnlyBareNames()
        {
            Func<string, bool> plain = name => (bool)Reach.Call(null, "IsPlainFileInFolder", Mods(), name, Mods(name));
            Assert.True(plain("sodium.jar"));
            Assert.All(new[] { "sub/x.jar", ".", "..", "" }, name => Assert.False(plain(name)));
        }
    }
}
