// Stand-in for the launcher's network service, which cannot be had here. It is not the service:
// it does only what lets the launcher run (accounts, sessions, the game catalog, player tokens and
// downloads), for real but in memory, and listens on 127.0.0.1 only.
// Usage: NetworkService.exe PORT PACKAGES [EXPIRES_IN]. Each game in the PACKAGES folder is a NAME.zip
// with a NAME.json beside it holding gameId, title, description, version, executable and installFolder.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace ZenreLia.Stubs
{
    public class NetworkService
    {
        private class User { public Account account; public string password; public Dictionary<string, Launch> players = new Dictionary<string, Launch>(); }
        private class Grant { public User user; public string access, refresh; public DateTime expires; public bool remember; }
        private class Failure : Exception { public int Status; public Failure(int status, string text) : base(text) { Status = status; } }

        private readonly string packages;
        private readonly int expiresIn;
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, User> users = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Grant> byAccess = new Dictionary<string, Grant>(), byRefresh = new Dictionary<string, Grant>();
        private readonly Dictionary<string, string> downloads = new Dictionary<string, string>();

        public NetworkService(string packages, int expiresIn)
        {
            this.packages = packages;
            this.expiresIn = expiresIn;
        }

        public static void Main(string[] args)
        {
            new NetworkService(args[1], args.Length > 2 ? int.Parse(args[2]) : 3600).Start(int.Parse(args[0]));
            Console.WriteLine("Service stand-in on http://127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() => { while (true) Handle(listener.GetContext()); }) { IsBackground = true }.Start();
        }

        private void Handle(HttpListenerContext context)
        {
            object answer;
            try { answer = Route(context.Request); }
            catch (Exception error) { context.Response.StatusCode = (error as Failure)?.Status ?? 500; answer = new { message = error.Message }; }
            // An unknown route gets a plain-text page, as a web server in front of the service would give.
            if (answer == null) { context.Response.StatusCode = 404; answer = Encoding.UTF8.GetBytes("Introuvable."); }
            var bytes = answer as byte[] ?? Encoding.UTF8.GetBytes(serializer.Serialize(answer));
            context.Response.ContentType = answer is byte[] ? "application/octet-stream" : "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private object Route(HttpListenerRequest request)
        {
            string path = request.Url.AbsolutePath;
            bool post = request.HttpMethod == "POST";
            var body = post ? serializer.Deserialize<Dictionary<string, object>>(new StreamReader(request.InputStream).ReadToEnd()) : null;
            if (post && path == "/v1/auth/register")
            {
                string email = Field(body, "email"), password = Field(body, "password"), username = Field(body, "username");
                if (email == "" || password == "" || username == "") throw new Failure(400, "Remplis tous les champs.");
                if (users.ContainsKey(email)) throw new Failure(409, "Un compte existe déjà avec cet e-mail.");
                var user = users[email] = new User { account = new Account { id = Guid.NewGuid().ToString(), email = email, username = username }, password = password };
                return Open(user, Field(body, "remember") == "True");
            }
            if (post && path == "/v1/auth/login")
            {
                User user;
                if (!users.TryGetValue(Field(body, "email"), out user) || user.password != Field(body, "password")) throw new Failure(401, "E-mail ou mot de passe incorrect.");
                return Open(user, Field(body, "remember") == "True");
            }
            if (post && path == "/v1/auth/refresh")
            {
                Grant old;
                if (!byRefresh.TryGetValue(Field(body, "refreshToken"), out old)) throw new Failure(401, "Session expirée. Reconnecte-toi.");
                End(old);
                return Open(old.user, old.remember);
            }
            Grant grant;
            string header = request.Headers["Authorization"] ?? "";
            if (!header.StartsWith("Bearer ") || !byAccess.TryGetValue(header.Substring(7), out grant) || grant.expires <= DateTime.UtcNow) throw new Failure(401, "Session expirée. Reconnecte-toi.");
            if (post && path == "/v1/auth/logout") { End(grant); return new { }; }
            if (post && path == "/v1/auth/password")
            {
                if (Field(body, "currentPassword") != grant.user.password) throw new Failure(400, "Mot de passe actuel incorrect.");
                if (Field(body, "newPassword") == "") throw new Failure(400, "Choisis un nouveau mot de passe.");
                grant.user.password = Field(body, "newPassword");
                return new { };
            }
            if (!post && path == "/v1/games") return new Catalog { games = Games(grant.user) };
            string zip;
            if (!post && path.StartsWith("/v1/downloads/") && downloads.TryGetValue(path.Substring(14), out zip)) return File.ReadAllBytes(zip);
            var launch = Regex.Match(path, "^/v1/games/([^/]+)/launch$");
            if (post && launch.Success && Games(grant.user).Any(g => g.gameId == launch.Groups[1].Value))
            {
                Launch player; string gameId = launch.Groups[1].Value, token = Field(body, "token");
                // An existing player's token links that player to the account; otherwise the
                // account's player for the game is answered, made on the first launch.
                if (token != "") player = grant.user.players[gameId] = new Launch { token = token, playerId = Guid.NewGuid().ToString(), username = grant.user.account.username };
                else if (!grant.user.players.TryGetValue(gameId, out player)) player = grant.user.players[gameId] = new Launch { token = "flo_" + Token(48), playerId = Guid.NewGuid().ToString(), username = grant.user.account.username };
                return player;
            }
            return null;
        }

        private Session Open(User user, bool remember)
        {
            var grant = new Grant { user = user, access = Token(32), refresh = Token(32), expires = DateTime.UtcNow.AddSeconds(expiresIn), remember = remember };
            byAccess[grant.access] = grant; byRefresh[grant.refresh] = grant;
            return new Session { accessToken = grant.access, refreshToken = grant.refresh, expiresIn = expiresIn, remember = remember, account = user.account };
        }

        private void End(Grant grant) { byAccess.Remove(grant.access); byRefresh.Remove(grant.refresh); }

        private List<Game> Games(User user)
        {
            var games = new List<Game>();
            foreach (var details in Directory.GetFiles(packages, "*.json").OrderBy(x => x))
            {
                var game = serializer.Deserialize<Game>(File.ReadAllText(details));
                string zip = Path.ChangeExtension(details, ".zip"), id = downloads.FirstOrDefault(x => x.Value == zip).Key;
                using (var file = File.OpenRead(zip)) using (var sha = SHA256.Create()) game.sha256 = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
                using (var archive = ZipFile.OpenRead(zip)) game.unpackedSize = archive.Entries.Sum(e => e.Length);
                if (id == null) downloads[id = Guid.NewGuid().ToString()] = zip;
                game.size = new FileInfo(zip).Length; game.downloadPath = "/v1/downloads/" + id; game.linked = user.players.ContainsKey(game.gameId);
                games.Add(game);
            }
            return games;
        }

        private static string Field(Dictionary<string, object> body, string name)
        {
            object value;
            return body != null && body.TryGetValue(name, out value) && value != null ? Convert.ToString(value) : "";
        }

        private static string Token(int bytes)
        {
            var data = new byte[bytes];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(data);
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
