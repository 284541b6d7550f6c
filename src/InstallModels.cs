/*
 * Plain data shapes for Installer: the manifest kept in the game folder, progress reports, and the
 * pending-update record that Recover reads.
 */
using System.Collections.Generic;

namespace ZenreLia
{
    public class Installed { public string sha256 { get; set; } public string version { get; set; } public List<string> files { get; set; } }
    public class UpdateProgress { public double fraction; public string text; }
    public class Transaction { public string sha256 { get; set; } public List<string> replaced { get; set; } public List<string> created { get; set; } }
}
