/*
 * Wraps a JSON web service that uses bearer-token sessions. SignIn posts credentials and passes
 * the returned Session to Accept, which stores it, sets an early local expiry and persists it.
 * Persist writes the session to disk, encrypted with Windows DPAPI, only when it is marked
 * remember; Restore reads it back and refreshes it. Request gets a token through Access and, after
 * a 401, forces one Refresh and retries once. Every HTTP call goes through Send, which turns a
 * failed response into an ApiError, and a one-slot semaphore keeps Refresh calls from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ZenreLia
{
    /// <summary>
    /// Carries the HTTP status of a failed call along with a message for the user; callers test
    /// Status == 401 to decide whether to refresh or forget the session.
    /// </summary>
    public class ApiError : Exception
    {
        public int Status;

        public ApiError(int status, string text) : base(text)
        {
            Status = status;
        }
    }

    public class Api : IDisposable
    {
        /// <summary>
        /// The LAUNCHER_API_URL environment variable overrides the service root. Request paths are
        /// joined to it by plain concatenation, so they must begin with a slash.
        /// </summary>
        public static readonly string BaseUrl = Environment.GetEnvironmentVariable("LAUNCHER_API_URL") ?? "https://network.launcher.example";
        /// <summary>
        /// Per-user local application data folder that holds the encrypted session file, and
        /// Installer's update staging area under "updates".
        /// </summary>
        public static readonly string StateDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenreLia");

        private readonly HttpClient http;
        /// <summary>
        /// One-slot semaphore that lets only one Refresh run at a time.
        /// </summary>
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
        /// <summary>
        /// UTC moment after which the access token counts as stale; MinValue forces a refresh on
        /// the next use.
        /// </summary>
        private DateTime expires = DateTime.MinValue;

        public Session Current { get; private set; }
        private string SessionPath { get { return System.IO.Path.Combine(StateDir, "session.dat"); } }

        public Api()
        {
            // Sets TLS 1.2 through ServicePointManager, which applies to the whole process and not
            // only to this client.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Redirects are not followed, so a 3xx reply reaches Send as a non-success status and
            // becomes an ApiError.
            http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            http.Timeout = TimeSpan.FromSeconds(30);
            http.DefaultRequestHeaders.UserAgent.ParseAdd("ZenreLiaLauncher/1.0.0");
            // Creates the state folder up front so Persist can write session.dat without checking
            // for it.
            System.IO.Directory.CreateDirectory(StateDir);
        }

        public string Serialize(object value) { return serializer.Serialize(value); }
        public T Parse<T>(string value) { return serializer.Deserialize<T>(value); }

        public async Task<Session> SignIn(string email, string password, string name, bool register, bool remember)
        {
            var body = new Dictionary<string, object> { { "email", email }, { "password", password }, { "remember", remember } };
            if (register) body["username"] = name;
            // Sign-in calls send no token and go to /v1/auth/register or /v1/auth/login; username
            // is added to the body only when registering.
            var session = await Send<Session>("/v1/auth/" + (register ? "register" : "login"), body, null);
            Accept(session);
            return session;
        }

        private void Accept(Session value)
        {
            Current = value;
            // The deadline is 45 seconds earlier than the server's, so the token is refreshed
            // before the server rejects it. For example, expiresIn 900 gives a deadline 855
            // seconds from now, and an expiresIn under 45 gives a time already past, so the next
            // Access refreshes at once.
            expires = DateTime.UtcNow.AddSeconds(value.expiresIn - 45);
            Persist();
        }

        private void Persist()
        {
            // When remember is off, any saved file is deleted instead of written, so a later
            // sign-in without remember erases an earlier saved session.
            if (Current == null || !Current.remember) { if (System.IO.File.Exists(SessionPath)) System.IO.File.Delete(SessionPath); return; }
            var bytes = Encoding.UTF8.GetBytes(Serialize(Current));
            // CurrentUser scope ties the file to this Windows user, and the fixed entropy string
            // must match the one Restore passes to Unprotect.
            var encrypted = ProtectedData.Protect(bytes, Encoding.UTF8.GetBytes("ZenreLia session v1"), DataProtectionScope.CurrentUser);
            // Zeroes the plaintext buffer once it has been encrypted.
            Array.Clear(bytes, 0, bytes.Length);
            // Writing to a .tmp file and then calling Replace or Move keeps the previous
            // session.dat whole if the write fails. File.Replace needs an existing destination,
            // which is why the Move branch exists.
            var temporary = SessionPath + ".tmp";
            System.IO.File.WriteAllBytes(temporary, encrypted);
            if (System.IO.File.Exists(SessionPath)) System.IO.File.Replace(temporary, SessionPath, null);
            else System.IO.File.Move(temporary, SessionPath);
        }

        public async Task<bool> Restore()
        {
            if (!System.IO.File.Exists(SessionPath)) return false;
            // A 401 while refreshing, or a file that cannot be decrypted, discards the saved
            // session and returns false; any other ApiError reaches the caller.
            try
            {
                var raw = ProtectedData.Unprotect(System.IO.File.ReadAllBytes(SessionPath), Encoding.UTF8.GetBytes("ZenreLia session v1"), DataProtectionScope.CurrentUser);
                Current = Parse<Session>(Encoding.UTF8.GetString(raw));
                Array.Clear(raw, 0, raw.Length);
                // In a fresh instance, expires is still MinValue here, so Refresh always contacts
                // the server and checks the stored refresh token.
                await Refresh();
                return true;
            }
            catch (ApiError error) { if (error.Status != 401) throw; Forget(); return false; }
            catch (CryptographicException) { Forget(); return false; }
        }

        private async Task Refresh()
        {
            // The expiry check comes after taking the gate, so callers queued behind a refresh see
            // the new deadline and return without a second server call.
            await gate.WaitAsync();
            try
            {
                // With no session, Refresh raises the same 401 that Restore and Request treat as
                // signed out.
                if (Current == null) throw new ApiError(401, "Connecte-toi à ZenreLia.");
                if (expires > DateTime.UtcNow) return;
                // The refreshed session replaces the whole Current object, including remember, and
                // Accept persists it again.
                var session = await Send<Session>("/v1/auth/refresh", new { refreshToken = Current.refreshToken }, null);
                Accept(session);
            }
            finally { gate.Release(); }
        }

        /// <summary>
        /// Reads expires without the gate as a fast path and only enters Refresh when the token is
        /// stale; with no session this surfaces as ApiError 401.
        /// </summary>
        public async Task<string> Access()
        {
            if (expires <= DateTime.UtcNow) await Refresh();
            return Current.accessToken;
        }

        /// <summary>
        /// A 401 on the first attempt resets expires to MinValue so the following Refresh cannot
        /// return early, then repeats the call once with the new token. A second 401 propagates to
        /// the caller.
        /// </summary>
        public async Task<T> Request<T>(string path, object body = null)
        {
            var token = await Access();
            try { return await Send<T>(path, body, token); }
            catch (ApiError error) { if (error.Status != 401) throw; expires = DateTime.MinValue; }
            await Refresh();
            return await Send<T>(path, body, Current.accessToken);
        }

        /// <summary>
        /// A null body means GET, and any other body is serialized to JSON and sent as POST, so a
        /// POST without payload must pass an empty object, as Logout does.
        /// </summary>
        private async Task<T> Send<T>(string path, object body, string token)
        {
            using (var message = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, BaseUrl + path))
            {
                if (token != null) message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                if (body != null) message.Content = new StringContent(Serialize(body), Encoding.UTF8, "application/json");
                using (var response = await http.SendAsync(message))
                {
                    var raw = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        // Fallback text used when the error body is not JSON or has no message
                        // field; parse failures are swallowed so the status code is still
                        // reported.
                        var text = "Le service est indisponible. Réessaie.";
                        try { var parsed = Parse<Dictionary<string, object>>(raw); if (parsed.ContainsKey("message")) text = Convert.ToString(parsed["message"]); } catch { }
                        throw new ApiError((int)response.StatusCode, text);
                    }
                    return Parse<T>(raw);
                }
            }
        }

        /// <summary>
        /// Forget runs even when the server call throws, so local state is cleared first and the
        /// exception then reaches the caller.
        /// </summary>
        public async Task Logout()
        {
            try { if (Current != null) await Request<object>("/v1/auth/logout", new { }); }
            finally { Forget(); }
        }

        /// <summary>
        /// Clears the in-memory session and deletes the saved file, whatever the remember flag was.
        /// </summary>
        public void Forget()
        {
            Current = null; expires = DateTime.MinValue;
            if (System.IO.File.Exists(SessionPath)) System.IO.File.Delete(SessionPath);
        }

        public void Dispose() { http.Dispose(); }
    }
}
