/*
 * Runs the launcher's client classes against a NetworkService started on a free loopback port,
 * with the state, config and Desktop folders moved under a new temp Root. The static constructor
 * has to finish before anything reads Api, because Api takes its addresses and folders from the
 * environment variables set there. Package writes a game into the shared Packages folder, Register
 * makes a new account, and Find reads that game back from the catalog. Each test uses its own
 * gameId and account, so packages and install folders stay apart under the shared Root. The checks
 * look at files on disk, at the tokens and at the French messages shown to the player.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CSharp;
using Xunit;
using ZenreLia.Stubs;

namespace ZenreLia.Tests
{
    // Each test goes through Api and Installer as Launcher calls them, against the service stand-in.
    public class LauncherTests
    {
        /// <summary>
        /// A new GUID on each run gives every run its own folder, so files left by earlier runs are
        /// never picked up; nothing here deletes the folder.
        /// </summary>
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "zenrelia-tests-" + Guid.NewGuid().ToString("N"));
        private static readonly string Packages = Path.Combine(Root, "packages");
        /// <summary>
        /// This is a property and not a static field because field initializers run before the
        /// static constructor's body; a field would make Api read its folders before the XDG
        /// variables below are set.
        /// </summary>
        private static string SessionFile { get { return Path.Combine(Api.StateDir, "session.dat"); } }

        // Api's addresses and folders are read once, so this must not name Api.
        static LauncherTests()
        {
            // Mono reads HOME once at start but these at each call, so the session file, its key
            // and the Desktop install folders stay under Root.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(Root, "Desktop"));
            Directory.CreateDirectory(Packages);
            // Listening on port 0 lets the operating system pick a free loopback port, which is
            // read and then released so the service can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Tokens last 48 seconds, so Api's local deadline, pulled 45 seconds early, passes after 3.
            new NetworkService(Packages, 48).Start(port);
            Environment.SetEnvironmentVariable("LAUNCHER_API_URL", "http://127.0.0.1:" + port);
            Environment.SetEnvironmentVariable("LAUNCHER_DOWNLOAD_URL", "http://127.0.0.1:" + port);
        }

        /// <summary>
        /// Keeps every progress fraction in the order it was reported, so a test can check that the
        /// last one reached exactly 1.
        /// </summary>
        private class Reports : IProgress<UpdateProgress>
        {
            public readonly List<double> Fractions = new List<double>();
            public void Report(UpdateProgress value) { Fractions.Add(value.fraction); }
        }

        // Writes the package gameId.zip from name, content pairs (text or bytes), with its details beside it.
        private static void Package(string gameId, params object[] files)
        {
            // The old zip is deleted first because ZipArchiveMode.Create opens the file with
            // CreateNew and fails when the file already exists; InstallThenUpdate rewrites the
            // package named update twice.
            string zip = Path.Combine(Packages, gameId + ".zip");
            File.Delete(zip);
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                for (int i = 0; i < files.Length; i += 2)
                    using (var stream = archive.CreateEntry((string)files[i]).Open())
                    {
                        // Arguments come in pairs: the even one is the entry name, the odd one its
                        // content. A byte[] is written unchanged, and anything else is cast to
                        // string and UTF-8 encoded.
                        var data = files[i + 1] as byte[] ?? Encoding.UTF8.GetBytes((string)files[i + 1]);
                        stream.Write(data, 0, data.Length);
                    }
            // Every package names game.exe as its executable and installs into a folder named
            // after its gameId, which keeps the tests' install folders apart.
            File.WriteAllText(Path.Combine(Packages, gameId + ".json"), "{\"gameId\":\"" + gameId + "\",\"title\":\"Jeu " + gameId + "\",\"description\":\"Un jeu de test.\",\"version\":\"1.0\",\"executable\":\"game.exe\",\"installFolder\":\"" + gameId + "\"}");
        }

        /// <summary>
        /// Each call makes a fresh account with a random address and the password secret. With true
        /// as the fourth argument SignIn creates the account, as RegisterThenSignIn shows. When
        /// remember is false no session file is written.
        /// </summary>
        private static async Task<Api> Register(bool remember = false)
        {
            var api = new Api();
            await api.SignIn(Guid.NewGuid().ToString("N") + "@test.invalid", "secret", "Joueur", true, remember);
            return api;
        }

        private static async Task<Game> Find(Api api, string gameId)
        {
            // Single throws unless exactly one catalog entry carries the id, so this also checks
            // that the package is listed once.
            return (await api.Request<Catalog>("/v1/games")).games.Single(g => g.gameId == gameId);
        }

        [Fact]
        public async Task RegisterThenSignIn()
        {
            string email = Guid.NewGuid().ToString("N") + "@test.invalid";
            using (var api = new Api())
            {
                var created = await api.SignIn(email, "secret", "Joueur", true, false);
                Assert.Equal("Joueur", created.account.username);
                // Signing in again, with false and no username, gives back the same account id,
                // which shows the account was stored on the service.
                Assert.Equal(created.account.id, (await api.SignIn(email, "secret", "", false, false)).account.id);
                var wrong = await Assert.ThrowsAsync<ApiError>(() => api.SignIn(email, "wrong", "", false, false));
                Assert.Equal(401, wrong.Status);
                Assert.Equal("E-mail ou mot de passe incorrect.", wrong.Message);
            }
        }

        [Fact]
        public async Task RememberedSessionRestores()
        {
            // Without remember no session file is written, so a new Api then has nothing to
            // restore.
            using (await Register()) Assert.False(File.Exists(SessionFile));
            using (var api = new Api()) Assert.False(await api.Restore());
            byte[] saved; string email;
            // The remembered session file is copied here so it can be written back after a restore
            // has used it.
            using (var api = await Register(remember: true)) { saved = File.ReadAllBytes(SessionFile); email = api.Current.account.email; }
            using (var api = new Api())
            {
                Assert.True(await api.Restore());
                Assert.Equal(email, api.Current.account.email);
            }
            // That restore spent the saved refresh token, so the old file is dropped.
            File.WriteAllBytes(SessionFile, saved);
            // Restore answers false and also deletes the file it could not use.
            using (var api = new Api()) Assert.False(await api.Restore());
            Assert.False(File.Exists(SessionFile));
        }

        [Fact]
        public async Task LibraryListsPackages()
        {
            Package("library", "game.exe", "exe", "data/a.txt", "abc");
            using (var api = await Register())
            {
                var game = await Find(api, "library");
                byte[] zip = File.ReadAllBytes(Path.Combine(Packages, "library.zip"));
                using (var sha = SHA256.Create()) Assert.Equal(BitConverter.ToString(sha.ComputeHash(zip)).Replace("-", "").ToLowerInvariant(), game.sha256);
                Assert.Equal(zip.Length, game.size);
                // The service reports size as the zip's own length, sha256 as the lowercase hex of
                // the zip's bytes and unpackedSize as the sum of uncompressed entry lengths: "exe"
                // and "abc" make 3 + 3 = 6.
                Assert.Equal(6, game.unpackedSize);
            }
        }

        [Fact]
        public async Task InstallThenUpdate()
        {
            Package("update", "game.exe", "v1", "keep.txt", "same", "old.txt", "removed later");
            using (var api = await Register())
            {
                var installer = new Installer(api); var reports = new Reports();
                var game = await Find(api, "update");
                string dir = installer.DirectoryFor(game);
                await installer.Install(game, reports, CancellationToken.None);
                Assert.True(installer.Current(game));
                // After an install the folder holds _remake-install.json next to the game's files,
                // and Current then reports the game as up to date.
                Assert.True(File.Exists(Path.Combine(dir, "_remake-install.json")));
                Assert.Equal("removed later", File.ReadAllText(Path.Combine(dir, "old.txt")));
                Assert.Equal(1, reports.Fractions.Last());

                // Rewriting the package changes the zip's hash, so Current turns false. The update
                // must then replace game.exe and delete old.txt, which v2 no longer contains.
                Package("update", "game.exe", "v2", "keep.txt", "same");
                game = await Find(api, "update");
                Assert.False(installer.Current(game));
                await installer.Install(game, reports, CancellationToken.None);
                Assert.True(installer.Current(game));
                Assert.Equal("v2", File.ReadAllText(Path.Combine(dir, "game.exe")));
                Assert.False(File.Exists(Path.Combine(dir, "old.txt")));

                // A download that does not match the catalog's hash is refused before the game is touched.
                Package("update", "game.exe", "v3", "keep.txt", "same");
                var tampered = await Find(api, "update");
                // Only the hash is swapped. Size and unpacked size still match v3, so the refusal
                // comes from the hash check alone.
                tampered.sha256 = game.sha256;
                var error = await Assert.ThrowsAsync<Exception>(() => installer.Install(tampered, reports, CancellationToken.None));
                Assert.Equal("Le téléchargement est corrompu. Réessaie.", error.Message);
                Assert.True(installer.Current(game));
                Assert.Equal("v2", File.ReadAllText(Path.Combine(dir, "game.exe")));
            }
        }

        [Fact]
        public async Task RecoverRollsBackAnInterruptedInstall()
        {
            Package("recover", "game.exe", "exe", "save.txt", "original");
            using (var api = await Register())
            {
                var installer = new Installer(api);
                var game = await Find(api, "recover");
                await installer.Install(game, new Reports(), CancellationToken.None);
                // The staging folder is built by hand as StateDir/updates/gameId, so this path
                // must match the one Installer uses.
                string dir = installer.DirectoryFor(game), stage = Path.Combine(Api.StateDir, "updates", "recover");
                // What an install stopped in its copy phase leaves behind: a backup, a replaced file,
                // a created one and the transaction record.
                Directory.CreateDirectory(Path.Combine(stage, "backup"));
                File.Copy(Path.Combine(dir, "save.txt"), Path.Combine(stage, "backup", "save.txt"));
                File.WriteAllText(Path.Combine(dir, "save.txt"), "half-written");
                File.WriteAllText(Path.Combine(dir, "new.txt"), "new");
                // Paths in the record are relative to the install folder. Recover must copy the
                // replaced ones back from backup and delete the created ones.
                File.WriteAllText(Path.Combine(stage, "transaction.json"), api.Serialize(new Transaction { sha256 = new string('0', 64), replaced = new List<string> { "save.txt" }, created = new List<string> { "new.txt" } }));
                installer.Recover(game);
                Assert.Equal("original", File.ReadAllText(Path.Combine(dir, "save.txt")));
                Assert.False(File.Exists(Path.Combine(dir, "new.txt")));
                Assert.False(File.Exists(Path.Combine(stage, "transaction.json")));
            }
        }

        [Fact]
        public async Task PlayPassesTheLaunchToken()
        {
            string exe = Path.Combine(Root, "game.exe");
            // A small executable is compiled that writes its arguments to args.tmp and then
            // renames the file to args.txt, so the test never reads a half-written list. The
            // relative paths mean it writes into its working directory, which the check below
            // expects to be the install folder.
            var compiled = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = exe },
                "class Game { static void Main(string[] args) { System.IO.File.WriteAllLines(\"args.tmp\", args); System.IO.File.Move(\"args.tmp\", \"args.txt\"); } }");
            Assert.False(compiled.Errors.HasErrors);
            Package("play", "game.exe", File.ReadAllBytes(exe));
            using (var api = await Register())
            {
                var installer = new Installer(api);
                var game = await Find(api, "play");
                await installer.Install(game, new Reports(), CancellationToken.None);
                var launch = await api.Request<Launch>("/v1/games/play/launch", new { });
                installer.Start(game, launch.token);
                string args = Path.Combine(installer.DirectoryFor(game), "args.txt");
                // Polls up to 150 times at 100 ms, about 15 seconds in all, because Start does not
                // wait for the game to exit.
                for (int i = 0; i < 150 && !File.Exists(args); i++) await Task.Delay(100);
                Assert.Equal(new[] { "--token", launch.token }, File.ReadAllLines(args));
                // A token holding a quote and an extra switch is refused with this message and is
                // never passed to the game.
                Assert.Equal("Token de lancement invalide.", Assert.Throws<Exception>(() => installer.Start(game, launch.token + "\" --x \"")).Message);
            }
        }

        [Fact]
        public async Task LinkExistingFloPlayer()
        {
            Package("flo", "game.exe", "exe");
            using (var api = await Register())
            {
                var installer = new Installer(api);
                var game = await Find(api, "flo");
                // The token mixes lower and upper case, underscore, dash and digits after the flo_
                // prefix. ExistingToken must read it back whole from the quoted --token in
                // _start.bat.
                string token = "flo_" + new string('a', 30) + new string('Z', 30) + "_-09";
                Directory.CreateDirectory(installer.DirectoryFor(game));
                File.WriteAllText(Path.Combine(installer.DirectoryFor(game), "_start.bat"), "start game.exe --token \"" + token + "\"\r\n");
                Assert.Equal(token, installer.ExistingToken(game));
                // Sending the token links that player to the account. The catalog then marks the
                // game as linked, and a later launch without a token answers the same token.
                Assert.Equal(token, (await api.Request<Launch>("/v1/games/flo/launch", new { token })).token);
                Assert.True((await Find(api, "flo")).linked);
                Assert.Equal(token, (await api.Request<Launch>("/v1/games/flo/launch", new { })).token);
            }
        }

        [Fact]
        public async Task ChangePasswordThenLogout()
        {
            using (var api = await Register())
            {
                string email = api.Current.account.email;
                await api.Request<object>("/v1/auth/password", new { currentPassword = "secret", newPassword = "changed" });
                // After the change the old password is refused with an ApiError. The next sign-in
                // remembers the session, so a session file exists to copy.
                api.Forget();
                await Assert.ThrowsAsync<ApiError>(() => api.SignIn(email, "secret", "", false, false));
                await api.SignIn(email, "changed", "", false, true);
                byte[] saved = File.ReadAllBytes(SessionFile);
                // Logout ends the grant on the service and clears Current. Writing the copied file
                // back therefore cannot restore the session.
                await api.Logout();
                Assert.Null(api.Current);
                File.WriteAllBytes(SessionFile, saved);
                using (var other = new Api()) Assert.False(await other.Restore());
            }
        }

        [Fact]
        public async Task RequestRefreshesAfterTheLocalDeadline()
        {
            using (var api = await Register())
            {
                string first = api.Current.accessToken;
                // 3.5 seconds is past the local deadline, which falls 3 seconds after sign-in, but
                // well inside the service's 48 seconds. Request therefore refreshes first, and the
                // call succeeds with a new access token.
                await Task.Delay(3500);
                Assert.NotNull((await api.Request<Catalog>("/v1/games")).games);
                Assert.NotEqual(first, api.Current.accessToken);
            }
        }

        [Fact]
        public async Task ErrorBodyThatIsNotJsonGivesTheGenericText()
        {
            using (var api = await Register())
            {
                var error = await Assert.ThrowsAsync<ApiError>(() => api.Request<object>("/v1/unknown"));
                Assert.Equal(404, error.Status);
                Assert.Equal("Le service est indisponible. Réessaie.", error.Message);
            }
        }

        // Each row is a package whose game.exe comes first, then one entry; size and unpacked
        // size may be announced short by the given number of bytes.
        [Theory]
        [InlineData(1, "../x/", 0, 0, "Chemin d'archive invalide.")]
        [InlineData(2, "../content2/", 0, 0, "Chemin d'archive invalide.")]
        [InlineData(3, "GAME.EXE", 0, 0, "Archive non conforme.")]
        [InlineData(4, "_start.bat", 0, 0, "Archive non conforme.")]
        [InlineData(5, "more.txt", 1, 0, "Archive plus volumineuse que prévu.")]
        [InlineData(6, "more.txt", 0, 1, "Archive trop volumineuse.")]
        public async Task InstallRefusesUnsafeArchives(int n, string entry, int shortSize, int shortUnpacked, string message)
        {
            // Rows 1 and 2 use an entry that climbs out of the archive root. Row 3 repeats
            // game.exe in another case, and row 4 uses the _start.bat name. Rows 5 and 6 keep a
            // normal entry but announce the size, or the unpacked size, one byte short.
            Package("bad" + n, "game.exe", "exe", entry, "x");
            using (var api = await Register())
            {
                var installer = new Installer(api);
                var game = await Find(api, "bad" + n);
                game.size -= shortSize; game.unpackedSize -= shortUnpacked;
                Assert.Equal(message, (await Assert.ThrowsAsync<Exception>(() => installer.Install(game, new Reports(), CancellationToken.None))).Message);
                // Whatever the reason for the refusal, the first entry, game.exe, is not left in
                // the install folder.
                Assert.False(File.Exists(Path.Combine(installer.DirectoryFor(game), "game.exe")));
            }
        }
    }
}
