/*
 * Downloads, verifies and installs game builds into per-game folders on the desktop, and starts
 * them. Install validates the catalog entry, settles any interrupted update through Recover, and
 * streams the archive into a staging folder under Api.StateDir. It then checks the archive's size
 * and SHA-256, extracts it there, backs up affected files, records a transaction file and copies
 * the new files into place. The manifest _remake-install.json is written last and marks success;
 * Recover compares its hash with the transaction's to decide whether to roll back. SafePath keeps
 * paths inside their root, and NoLinks rejects reparse-point folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;

namespace ZenreLia {
/// <summary>
/// Uses the Api only to get access tokens and to reuse its JSON serializer for the manifest and
/// transaction files.
/// </summary>
public class Installer {
    private readonly Api api;
    public Installer(Api value) { api = value; }
    /// <summary>
    /// Checks gameId and installFolder against strict patterns before joining them into a path. The
    /// id "flo" gets the fixed FLO_Client folder; any other game goes under Remake Games, so
    /// installFolder "My Game" yields Desktop\Remake Games\My Game.
    /// </summary>
    public string DirectoryFor(Game g) {
        if (!Regex.IsMatch(g.gameId ?? "", "^[a-z0-9-]{1,40}$") ||
            !Regex.IsMatch(g.installFolder ?? "", "^[a-zA-Z0-9_. -]{1,80}$") ||
            g.installFolder == "." || g.installFolder == "..") throw new Exception("Dossier de jeu invalide.");
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        return Path.Combine(desktop, g.gameId == "flo" ? "FLO_Client" : Path.Combine("Remake Games", g.installFolder));
    }
    public string Executable(Game g) {
        // Allows only a bare file name ending in .exe, with no separators, so it resolves directly
        // inside the game folder.
        if (!Regex.IsMatch(g.executable ?? "", @"^[a-zA-Z0-9_.-]+\.exe$")) throw new Exception("Exécutable invalide.");
        return Path.Combine(DirectoryFor(g), g.executable);
    }

    public async Task Install(Game g, IProgress<UpdateProgress> progress, CancellationToken cancel) {
        // The hash must be 64 lowercase hex characters, both sizes must be positive with the
        // unpacked size at most 10 GiB, and the path must be /v1/downloads/ followed by 36 hex
        // digits and hyphens.
        if (!Regex.IsMatch(g.sha256 ?? "", "^[a-f0-9]{64}$") || g.size <= 0 || g.unpackedSize <= 0 ||
            g.unpackedSize > 10L * 1024 * 1024 * 1024 || !Regex.IsMatch(g.downloadPath ?? "", "^/v1/downloads/[a-f0-9-]{36}$")) throw new Exception("Version de jeu invalide.");
        // Recover runs first so a half-applied earlier update is settled before the staging folder
        // is reused.
        Recover(g); string target = DirectoryFor(g); NoLinks(target);
        if (Running(Executable(g))) throw new Exception("Ferme le jeu pour installer la mise à jour.");
        string stage = Path.Combine(Api.StateDir, "updates", g.gameId); NoLinks(stage); Directory.CreateDirectory(stage);
        string archive = Path.Combine(stage, "download.zip"), fresh = Path.Combine(stage, "content"), backup = Path.Combine(stage, "backup");
        NoLinks(fresh); NoLinks(backup);
        // A leftover archive from an earlier attempt is overwritten below, but only after
        // confirming it is not a reparse point.
        if (File.Exists(archive) && (File.GetAttributes(archive) & FileAttributes.ReparsePoint) != 0) throw new Exception("Fichier temporaire lié non pris en charge.");
        // Leftover extracted content and backups are removed so extraction and the backup phase
        // start from empty folders.
        if (Directory.Exists(fresh)) Directory.Delete(fresh, true); if (Directory.Exists(backup)) Directory.Delete(backup, true);
        DriveInfo di = new DriveInfo(Path.GetPathRoot(target));
        // Requires room for the archive, twice the unpacked size and 100 MiB more on the target
        // drive; a 1 GiB archive that unpacks to 3 GiB needs 7 GiB plus 100 MiB.
        if (di.AvailableFreeSpace < g.size + g.unpackedSize * 2 + 100L * 1024 * 1024) throw new Exception("Espace disque insuffisant pour la mise à jour.");
        // Api.Access refreshes the token first if its local deadline has passed.
        string token = await api.Access();
        // Redirects are not followed, so the bearer token is sent only to the set download host.
        var handler = new HttpClientHandler { AllowAutoRedirect = false };
        using (var client = new HttpClient(handler)) {
            // No timeout applies to a long download; it can only be stopped through the cancel
            // token.
            client.Timeout = Timeout.InfiniteTimeSpan;
            // LAUNCHER_DOWNLOAD_URL overrides the download host, and the validated downloadPath is
            // appended to it.
            using (var request = new HttpRequestMessage(HttpMethod.Get, (Environment.GetEnvironmentVariable("LAUNCHER_DOWNLOAD_URL") ?? "https://downloads.example") + g.downloadPath)) {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // ResponseHeadersRead lets the body be streamed to disk instead of being buffered
                // in memory first.
                using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel)) {
                    if (!response.IsSuccessStatusCode) throw new ApiError((int)response.StatusCode, "Téléchargement indisponible. Réessaie.");
                    using (var source = await response.Content.ReadAsStreamAsync())
                    using (var output = new FileStream(archive, FileMode.Create, FileAccess.Write, FileShare.None, 131072, true)) {
                        byte[] buffer = new byte[131072]; long total = 0; int read; Stopwatch watch = Stopwatch.StartNew();
                        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancel)) > 0) {
                            // The running total is checked before each write, so the chunk that
                            // pushes the size past the catalog value is never written.
                            total += read; if (total > g.size) throw new Exception("Archive plus volumineuse que prévu.");
                            await output.WriteAsync(buffer, 0, read, cancel);
                            // Reports at most once every 150 ms and maps the download onto 0 to
                            // 0.8 of the bar; 50 MiB of a 100 MiB archive reports 0.4.
                            if (watch.ElapsedMilliseconds > 150) { progress.Report(new UpdateProgress { fraction = (double)total / g.size * 0.8, text = string.Format("Téléchargement · {0:0} / {1:0} Mo", total / 1048576.0, g.size / 1048576.0) }); watch.Restart(); }
                        }
                        // A stream that ends early fails here, because the size must match
                        // exactly.
                        if (total != g.size) throw new Exception("Téléchargement incomplet. Réessaie.");
                    }
                }
            }
        }
        progress.Report(new UpdateProgress { fraction = 0.82, text = "Vérification du téléchargement…" });
        // Hashing, extraction and file copying run on a pool thread, with cancellation checked
        // between steps.
        await Task.Run(() => {
            cancel.ThrowIfCancellationRequested();
            string actual;
            // Produces lowercase hex without dashes so it can be compared directly with the
            // lowercase hash required by the validation.
            using (var file = File.OpenRead(archive)) using (var sha = SHA256.Create()) actual = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
            if (actual != g.sha256) throw new Exception("Le téléchargement est corrompu. Réessaie.");
            Directory.CreateDirectory(fresh);
            // seen ignores case, as Windows file names do, so two entries that differ only in case
            // count as duplicates.
            var entries = new List<string>(); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long expanded = 0;
            using (var zip = ZipFile.OpenRead(archive)) {
                foreach (var entry in zip.Entries) {
                    cancel.ThrowIfCancellationRequested();
                    if (zip.Entries.Count > 10000) throw new Exception("Archive trop complexe.");
                    string full = entry.FullName.Replace('\\', '/');
                    // Directory entries only create folders and are not recorded as installed
                    // files.
                    if (full.EndsWith("/")) { Directory.CreateDirectory(SafePath(fresh, full)); continue; }
                    // Rejects entries named like the launch script or the manifest, repeated
                    // names, and any segment that is "." or "..", or that ends in a dot or a
                    // space, which Windows path handling trims.
                    if (Protected(full) || !seen.Add(full) || full.Split('/').Any(x => x.EndsWith(".") || x.EndsWith(" ") || x == ".." || x == ".")) throw new Exception("Archive non conforme.");
                    // Sums the uncompressed lengths declared by the entries and stops as soon as
                    // the total exceeds the catalog value.
                    expanded += entry.Length; if (expanded > g.unpackedSize) throw new Exception("Archive trop volumineuse.");
                    // Entries keep forward-slash relative names, which is the form stored in the
                    // manifest and the transaction.
                    string dest = SafePath(fresh, full); Directory.CreateDirectory(Path.GetDirectoryName(dest)); entry.ExtractToFile(dest, false); entries.Add(full);
                }
            }
            // The declared total must equal unpackedSize exactly, and the executable must sit at
            // the root of the extracted content.
            if (expanded != g.unpackedSize || !File.Exists(Path.Combine(fresh, g.executable))) throw new Exception("Archive du jeu incomplète.");
            cancel.ThrowIfCancellationRequested();
            // Checked again because the game could have been started during the download and
            // extraction.
            if (Running(Executable(g))) throw new Exception("Ferme le jeu pour installer la mise à jour.");
            progress.Report(new UpdateProgress { fraction = 0.92, text = "Installation de la mise à jour…" });
            Directory.CreateDirectory(target); NoLinks(target); Directory.CreateDirectory(backup);
            Installed old = null; string manifest = Path.Combine(target, "_remake-install.json");
            if (File.Exists(manifest)) old = api.Parse<Installed>(File.ReadAllText(manifest));
            var affected = new List<string>(entries);
            // Files from the previous install that the new archive lacks are added so they get
            // deleted later. For example, old a.dll and b.dll with new a.dll and c.dll give a.dll,
            // c.dll, b.dll.
            if (old != null && old.files != null) affected.AddRange(old.files.Where(x => !Protected(x) && !seen.Contains(x)));
            affected = affected.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var replaced = new List<string>(); var created = new List<string>();
            string tx = Path.Combine(stage, "transaction.json");
            // Any failure in the backup, copy or manifest steps restores the backups, deletes
            // created files and removes the transaction file. An IOException is rethrown as a
            // locked-file message; other errors keep their original exception.
            try {
                // Backup phase: existing files are copied aside and listed as replaced, and
                // missing ones are listed as created so a rollback deletes them.
                foreach (var rel in affected) {
                    string current = SafePath(target, rel); NoLinks(Path.GetDirectoryName(current));
                    if (File.Exists(current)) {
                        if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new Exception("Fichier lié non pris en charge.");
                        string save = SafePath(backup, rel); Directory.CreateDirectory(Path.GetDirectoryName(save)); File.Copy(current, save, false); replaced.Add(rel);
                    } else created.Add(rel);
                }
                // The transaction is written through a .tmp file and Move before any game file
                // changes, so an interruption from here on leaves a record for Recover.
                File.WriteAllText(tx + ".tmp", api.Serialize(new Transaction { sha256 = g.sha256, replaced = replaced, created = created })); File.Move(tx + ".tmp", tx);
                // An old manifest with this same hash (a reinstall) would prove nothing to Recover, so it
                // goes before the copy phase and only the manifest written below marks it finished.
                if (old != null && old.sha256 == g.sha256) File.Delete(manifest);
                // Copy phase: files from the new archive overwrite their targets, and files only
                // in the old install are deleted.
                foreach (var rel in affected) {
                    string destination = SafePath(target, rel);
                    if (seen.Contains(rel)) { Directory.CreateDirectory(Path.GetDirectoryName(destination)); File.Copy(SafePath(fresh, rel), destination, true); }
                    else if (File.Exists(destination)) File.Delete(destination);
                }
                // The new manifest lists only the new archive's entries and is swapped in through
                // a .tmp file as the last step.
                string nextManifest = manifest + ".tmp"; File.WriteAllText(nextManifest, api.Serialize(new Installed { sha256 = g.sha256, version = g.version, files = entries }));
                if (File.Exists(manifest)) File.Replace(nextManifest, manifest, null); else File.Move(nextManifest, manifest);
            } catch (IOException) { Rollback(target, backup, replaced, created); if (File.Exists(tx)) File.Delete(tx); throw new Exception("Un fichier du jeu est verrouillé. Ferme le jeu, puis réessaie."); }
            catch { Rollback(target, backup, replaced, created); if (File.Exists(tx)) File.Delete(tx); throw; }
            // After success the transaction is deleted first, then the backup, the extracted
            // content and the archive.
            if (File.Exists(tx)) File.Delete(tx); Directory.Delete(backup, true); Directory.Delete(fresh, true); File.Delete(archive);
        }, cancel);
        progress.Report(new UpdateProgress { fraction = 1, text = "Prêt à jouer" });
    }

    /// <summary>
    /// Copies each backed-up file back over its target and deletes each file listed as created, if
    /// it exists.
    /// </summary>
    private static void Rollback(string target, string backup, List<string> replaced, List<string> created) {
        foreach (var rel in replaced) File.Copy(SafePath(backup, rel), SafePath(target, rel), true);
        foreach (var rel in created) { string path = SafePath(target, rel); if (File.Exists(path)) File.Delete(path); }
    }

    /// <summary>
    /// DirectoryFor is called first to validate gameId before it is used in the stage path. Returns
    /// at once when no transaction file exists, which is the normal case.
    /// </summary>
    public void Recover(Game g) {
        DirectoryFor(g);
        string stage = Path.Combine(Api.StateDir, "updates", g.gameId); NoLinks(stage);
        string tx = Path.Combine(stage, "transaction.json"); if (!File.Exists(tx)) return;
        string target = DirectoryFor(g); NoLinks(target);
        if (Running(Executable(g))) throw new Exception("Ferme le jeu pour terminer la récupération de la mise à jour.");
        var tr = api.Parse<Transaction>(File.ReadAllText(tx)); string manifest = Path.Combine(target, "_remake-install.json");
        bool complete = false;
        // A missing manifest leaves complete false, so the update is rolled back.
        if (File.Exists(manifest)) complete = api.Parse<Installed>(File.ReadAllText(manifest)).sha256 == tr.sha256;
        string backup = Path.Combine(stage, "backup"); NoLinks(backup);
        // A manifest whose sha256 matches the transaction proves the copy phase finished, because
        // the manifest is replaced last and Install removes one of the same hash before copying;
        // otherwise the replaced files are restored from backup and the created ones removed.
        if (!complete) Rollback(target, backup, tr.replaced, tr.created);
        // The transaction and backup are discarded either way; leftover content and the archive
        // are cleared or overwritten by the next Install.
        File.Delete(tx); if (Directory.Exists(backup)) Directory.Delete(backup, true);
    }

    /// <summary>
    /// A game counts as current when the manifest hash matches the catalog entry, the executable
    /// exists and every listed file is present. Any exception, including a missing manifest, yields
    /// false.
    /// </summary>
    public bool Current(Game g) {
        try {
            string manifest = Path.Combine(DirectoryFor(g), "_remake-install.json");
            var installed = api.Parse<Installed>(File.ReadAllText(manifest));
            return installed.sha256 == g.sha256 && File.Exists(Executable(g)) && installed.files != null && installed.files.All(name => File.Exists(SafePath(DirectoryFor(g), name)));
        } catch { return false; }
    }
    /// <summary>
    /// Only for the game id "flo": reads the token after --token in _start.bat, which must be
    /// "flo_" followed by 64 letters, digits, underscores or hyphens; otherwise returns null.
    /// </summary>
    public string ExistingToken(Game g) {
        if (g.gameId != "flo") return null;
        string start = Path.Combine(DirectoryFor(g), "_start.bat"); if (!File.Exists(start)) return null;
        Match m = Regex.Match(File.ReadAllText(start), "--token\\s+\"?(flo_[A-Za-z0-9_-]{64})\"?"); return m.Success ? m.Groups[1].Value : null;
    }
    public void Start(Game g, string token) {
        // The allowed characters include no quote or space, so the token stays inside the quoted
        // argument built below.
        if (!Regex.IsMatch(token ?? "", "^[A-Za-z0-9_-]{20,512}$")) throw new Exception("Token de lancement invalide.");
        if (Running(Executable(g))) throw new Exception("Le jeu est déjà ouvert.");
        Process.Start(new ProcessStartInfo { FileName = Executable(g), Arguments = "--token \"" + token + "\"", WorkingDirectory = DirectoryFor(g), UseShellExecute = false });
    }
    /// <summary>
    /// Finds processes by the executable's name, then compares full module paths without regard to
    /// case. Any exception while reading a matching process's path counts as running, so a game
    /// that may be open blocks the operation.
    /// </summary>
    public static bool Running(string exe) {
        foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe))) using (p) try {
            if (string.Equals(Path.GetFullPath(p.MainModule.FileName), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase)) return true;
        } catch { return true; }
        return false;
    }
    /// <summary>
    /// Rejects empty, rooted or colon-containing paths, then requires the resolved path to start
    /// with the root plus a separator, compared without regard to case. Under C:\root, "a/../b"
    /// resolves to C:\root\b and passes, while "../x" is refused.
    /// </summary>
    private static string SafePath(string root, string relative) {
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.IndexOf(':') >= 0) throw new Exception("Archive invalide.");
        string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        string prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new Exception("Chemin d'archive invalide.");
        return full;
    }
    /// <summary>
    /// Walks the path and every ancestor but checks only those that exist, so a folder not yet
    /// created passes.
    /// </summary>
    private static void NoLinks(string path) {
        for (var item = new DirectoryInfo(path); item != null; item = item.Parent) if (item.Exists && (item.Attributes & FileAttributes.ReparsePoint) != 0) throw new Exception("Un dossier contient un lien Windows. Choisis un dossier normal.");
    }
    /// <summary>
    /// Compares only the file name, so these two names are protected in any subfolder.
    /// </summary>
    private static bool Protected(string relative) { string name = Path.GetFileName(relative); return name.Equals("_start.bat", StringComparison.OrdinalIgnoreCase) || name.Equals("_remake-install.json", StringComparison.OrdinalIgnoreCase); }
}
}
