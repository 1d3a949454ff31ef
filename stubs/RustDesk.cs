// Stand-in for the RustDesk client, a host program that can't be had here. The launcher embeds it in the
// real client's place; it reads the configuration that the launcher prepared and prints the servers and
// the key that it would connect with, then exits.
using System;
using System.IO;
using System.Text.RegularExpressions;

internal static class RustDesk
{
    /// <summary>
    /// Prints and exits; RustDesk itself keeps running.
    /// </summary>
    static void Main()
    {
        string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string txt = File.ReadAllText(Path.Combine(roaming, "RustDesk", "config", "RustDesk2.toml"));
        foreach (string key in new[] { "custom-rendezvous-server", "relay-server", "key" })
        {
            Match m = Regex.Match(txt, "(?m)^\\s*" + key + "\\s*=\\s*'([^']*)'");
            Console.WriteLine(key + " = " + (m.Success ? m.Groups[1].Value : ""));
        }
    }
}
