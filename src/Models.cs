/*
 * Data shapes for the web service's JSON: an account, a session with tokens, expiresIn in seconds
 * and the remember flag that Api persists, a game entry that Installer validates and installs, the
 * catalog's game list, and a launch reply carrying a token.
 */
using System.Collections.Generic;

namespace ZenreLia {
public class Account { public string id { get; set; } public string email { get; set; } public string username { get; set; } }
public class Session { public string accessToken { get; set; } public string refreshToken { get; set; } public int expiresIn { get; set; } public bool remember { get; set; } public Account account { get; set; } }
public class Game { public string gameId { get; set; } public string title { get; set; } public string description { get; set; } public string version { get; set; } public string sha256 { get; set; } public long size { get; set; } public long unpackedSize { get; set; } public string executable { get; set; } public string installFolder { get; set; } public string downloadPath { get; set; } public string notes { get; set; } public bool linked { get; set; } }
public class Catalog { public List<Game> games { get; set; } }
public class Launch { public string token { get; set; } public string playerId { get; set; } public string username { get; set; } }
}
