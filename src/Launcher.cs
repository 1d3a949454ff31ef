/*
 * Points the per-user RustDesk configuration at a fixed rendezvous and relay host and key, then
 * extracts the RustDesk client embedded in this assembly to a fresh temporary folder, runs it and
 * waits for it to exit. Main first stops if a rustdesk process is already running, then calls
 * Configure. Configure reads the [options] section and the text before the first section header,
 * and stops with a warning if they already name a different server or key. Otherwise it rewrites
 * the keys through SetKey and writes the result through a backup and a temporary file. The
 * temporary folder is deleted afterwards even when a step fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal static class Launcher
{
    private const string Host = "rustdesk.helpdesk.example";
    private const string Key  = "SERVER_PUBLIC_KEY_PLACEHOLDER";

    private static void Warn(string s)
    {
        MessageBox.Show(s, "DORVARA Assistance", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private static string GetOption(string txt, string key)
    {
        // Multiline anchors let each line match on its own; only single-quoted values count, so
        // "key = 'abc'" gives abc, while a missing key or an unquoted value gives null.
        Match m = Regex.Match(txt, "(?m)^\\s*" + Regex.Escape(key) + "\\s*=\\s*'([^']*)'\\s*$");
        return m.Success ? m.Groups[1].Value : null;
    }

    // Sets (or inserts) a key inside [section]; creates the section if missing.
    private static string SetKey(string txt, string section, string key, string value)
    {
        string[] lines = Regex.Split(txt, "\\r?\\n");
        if (lines[lines.Length - 1] == "") Array.Resize(ref lines, lines.Length - 1);   // text's final newline ends a line, not one more
        StringBuilder o = new StringBuilder();
        // An empty section name targets the preamble, the lines before any header, so the key is
        // inserted before the first header and no header is ever appended.
        bool root = section == "";
        bool inSec = root;
        bool done = false;
        bool found = root;

        foreach (string line in lines)
        {
            Match m = Regex.Match(line, "^\\s*\\[([^\\]]+)\\]\\s*$");
            if (m.Success)
            {
                // Reaching a new header while still inside the target section without having
                // written the key appends it as the section's last line.
                if (inSec && !done) { o.AppendLine(key + " = '" + value + "'"); done = true; }
                inSec = string.Equals(m.Groups[1].Value, section, StringComparison.OrdinalIgnoreCase);
                if (inSec) found = true;
            }
            // The first existing line for the key is replaced by the new value and any later
            // duplicates in the same section are dropped.
            if (inSec && Regex.IsMatch(line, "^\\s*" + Regex.Escape(key) + "\\s*="))
            {
                if (!done) { o.AppendLine(key + " = '" + value + "'"); done = true; }
                continue;
            }
            o.AppendLine(line);
        }

        // A missing section is appended at the end with the key under it; AppendLine gives every
        // output line the platform newline.
        if (!found) o.AppendLine("[" + section + "]");
        if (!done) o.AppendLine(key + " = '" + value + "'");
        return o.ToString();
    }

    private static bool IsDorvaraEndpoint(string value)
    {
        if (String.IsNullOrWhiteSpace(value)) return false;
        // Surrounding spaces and trailing slashes are ignored, and the host matches both with and
        // without port 21116.
        string normalized = value.Trim().TrimEnd('/');
        return String.Equals(normalized, Host, StringComparison.OrdinalIgnoreCase)
            || String.Equals(normalized, Host + ":21116", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsPublicEndpoint(string value)
    {
        // A blank or missing value is treated as the public default, so an unset rendezvous_server
        // may be replaced.
        if (String.IsNullOrWhiteSpace(value)) return true;
        string normalized = value.Trim().TrimEnd('/');
        return normalized.EndsWith(".rustdesk.com:21116", StringComparison.OrdinalIgnoreCase)
            || normalized.EndsWith(".rustdesk.com", StringComparison.OrdinalIgnoreCase);
    }

    private static bool Configure(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string cur = File.Exists(path) ? File.ReadAllText(path) : "";
        // Captures everything after the [options] header up to the next line that starts with a
        // bracket, or to the end of the text.
        Match active = Regex.Match(cur, "(?ms)^\\s*\\[options\\]\\s*\\r?\\n(?<body>.*?)(?=^\\s*\\[|\\z)");
        string activeOptions = active.Success ? active.Groups["body"].Value : "";
        string customRendezvous = GetOption(activeOptions, "custom-rendezvous-server");
        string customKey = GetOption(activeOptions, "key");
        if (!String.IsNullOrEmpty(customRendezvous) && !IsDorvaraEndpoint(customRendezvous)) {
            Warn("Une configuration RustDesk privee differente est deja presente. DORVARA Assistance ne la modifiera pas.");
            return false;
        }
        if (!String.IsNullOrEmpty(customKey) && customKey != Key) {
            Warn("Une cle RustDesk personnalisee differente est deja presente. DORVARA Assistance ne la modifiera pas.");
            return false;
        }

        string next = cur;
        // parts[0] is the text before the first line that begins with a section bracket.
        string[] parts = Regex.Split(cur, "(?m)^\\s*\\[");
        string preamble = parts[0];
        string rendezvous = GetOption(preamble, "rendezvous_server");
        if (IsPublicEndpoint(rendezvous) || IsDorvaraEndpoint(rendezvous))
            next = SetKey(next, "", "rendezvous_server", Host);
        else {
            Warn("Un serveur RustDesk non standard est present dans la configuration. Aucun changement applique.");
            return false;
        }
        next = SetKey(next, "options", "custom-rendezvous-server", Host);
        next = SetKey(next, "options", "relay-server", Host);
        next = SetKey(next, "options", "key", Key);

        // Returns without writing when the rewritten text is identical to the file, including its
        // line endings.
        if (next == cur) return true;     // already configured
        if (File.Exists(path))
        {
            string backup = path + ".dorvara-before-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + ".bak";
            // Passing false means an existing backup with the same name makes the copy throw
            // rather than be overwritten.
            File.Copy(path, backup, false);
        }
        string temp = path + ".dorvara-new-" + Guid.NewGuid().ToString("N");
        try
        {
            // Written as UTF-8 without a byte order mark.
            File.WriteAllText(temp, next, new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        finally
        {
            // Removes a leftover temporary file if the write, replace or move failed.
            if (File.Exists(temp)) File.Delete(temp);
        }
        return true;
    }

    [STAThread]
    static void Main()
    {
        string tempDir = null;
        try
        {
            // The process name is matched without its .exe extension.
            if (Process.GetProcessesByName("rustdesk").Length > 0)
            {
                Warn("RustDesk est deja ouvert. Fermez-le avant de lancer DORVARA Assistance.");
                return;
            }

            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string cfg = Path.Combine(roaming, "RustDesk", "config", "RustDesk2.toml");

            if (!Configure(cfg)) return;

            tempDir = Path.Combine(Path.GetTempPath(), "DORVARA-Assistance-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            string exe = Path.Combine(tempDir, "rustdesk.exe");
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("RustDeskPayload"))
            {
                // The client is read from the embedded resource named RustDeskPayload.
                if (stream == null) throw new Exception("Client RustDesk absent du lanceur.");
                using (FileStream output = new FileStream(exe, FileMode.CreateNew, FileAccess.Write))
                    stream.CopyTo(output);
            }
            ProcessStartInfo startInfo = new ProcessStartInfo(exe);
            startInfo.WorkingDirectory = tempDir;
            startInfo.UseShellExecute = false;
            using (Process child = Process.Start(startInfo))
            {
                if (child == null) throw new Exception("Impossible de lancer RustDesk.");
                // Waiting here keeps the extracted executable in place until the client exits,
                // because the finally block deletes its folder.
                child.WaitForExit();
            }
        }
        catch (Exception e)
        {
            Warn("Demarrage impossible : " + e.Message);
        }
        finally
        {
            if (tempDir != null)
            {
                // A failure to delete the folder is ignored.
                try { Directory.Delete(tempDir, true); } catch {}
            }
        }
    }
}
