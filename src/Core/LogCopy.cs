using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

namespace BloodborneLauncher.Core
{
    /// Copies the session log files to the clipboard as file drops, so pasting into a
    /// chat attaches them. Each copy is redacted first.
    public static class LogCopy
    {
        public const int Count = 2;

        public static string CrashReportFile =>
            Path.Combine(Path.GetDirectoryName(GameRunner.SessionLog)!, "last_crash_report.txt");

        /// Most-recent-first list of readable logs - current, previous, then session
        /// archives - up to <paramref name="count"/>. With <paramref name="distinct"/>,
        /// a log whose text matches one already chosen is skipped.
        public static List<string> NewestLogs(string logDir, int count = Count, bool archives = true, bool distinct = true)
        {
            var paths = new List<string>
            {
                Path.Combine(logDir, "last_session.log"),
                Path.Combine(logDir, "previous_session.log"),
            };
            string archiveDir = Path.Combine(logDir, "sessions");
            if (archives && Directory.Exists(archiveDir))
                paths.AddRange(new DirectoryInfo(archiveDir).GetFiles("session-*.log")
                    .OrderByDescending(f => f.Name, StringComparer.Ordinal).Select(f => f.FullName));

            var chosen = new List<string>();
            var seen = new HashSet<string>();
            foreach (string path in paths)
            {
                // Stops before reading any further file once enough are chosen.
                if (chosen.Count >= count) break;
                string? text = Read(path);
                // Skipped duplicates are judged by full text, so an unchanged previous log is not
                // picked twice.
                if (text != null && (!distinct || seen.Add(text)))
                    chosen.Add(path);
            }
            return chosen;
        }

        // IPv4 runs, own-address log lines, user profile folders, and IPv6 candidates
        // (not preceded by a word character or ':').
        private static readonly Regex Ip = new(@"\b(\d{1,3})\.(\d{1,3})\.(\d{1,3})\.(\d{1,3})\b", RegexOptions.Compiled);
        private static readonly Regex OwnAddress = new(@"(setx BB_PARTY_LOCAL_IP |local address |to `|print `)(\d+\.\d+\.\d+\.\d+)", RegexOptions.Compiled);
        private static readonly Regex UserFolder = new(@"([A-Za-z]:\\Users\\)[^\\\r\n]+(?=\\)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex IpV6 = new(@"(?<![\w:])(?:[0-9a-f]*:){2,}[0-9a-f:.]*(?:%[\w.-]+)?",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// The same text reduced to output-safe: profile folder, IPv6 and IPv4 addresses
        /// are masked first, then the player name and the given secrets.
        public static string Redact(string text, string player = "",
            IEnumerable<string>? secrets = null)
        {
            // Addresses are masked before secrets, which is why each secret is also matched in its
            // address-masked form.
            text = RedactAddresses(text);

            // Longest-first, each both as given and in its address-redacted form so it
            // still matches after the addresses above were masked. Blank secrets and
            // player names under 3 characters are skipped.
            var pairs = (secrets ?? Enumerable.Empty<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => (value: s, repl: "<secret>"))
                .Concat(player.Trim().Length < 3
                    ? Enumerable.Empty<(string value, string repl)>()
                    : new[] { (player, "<player>") })
                .SelectMany(s => new[] { s, (value: RedactAddresses(s.value), s.repl) })
                .OrderByDescending(s => s.value.Length)
                .ToArray();
            // Alternation tries branches left to right, so longest-first lets a secret win over a
            // shorter one that is its prefix. Matching is case-insensitive, so the evaluator maps
            // back with a case-insensitive lookup; a secret whose masked form equals its raw form
            // just appears twice.
            if (pairs.Length > 0)
                text = Regex.Replace(text,
                    string.Join("|", pairs.Select(s => Regex.Escape(s.value))),
                    m => pairs.First(s => string.Equals(s.value, m.Value, StringComparison.OrdinalIgnoreCase)).repl,
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            return text;
        }

        private static string RedactAddresses(string text)
        {
            // Keeps the drive and Users prefix: C:\Users\name\x becomes C:\Users\<user>\x. The
            // lookahead needs a following backslash, so a path ending at the user folder is not
            // masked.
            text = UserFolder.Replace(text, m => m.Groups[1].Value + "<user>");
            text = IpV6.Replace(text, m =>
            {
                // A trailing dot ending a sentence is trimmed before parsing and appended again
                // after "<IP>".
                string candidate = m.Value.TrimEnd('.'); // keep sentence dots
                // A zone suffix after '%' is dropped for parsing but masked with the address.
                // Matches that don't parse as IPv6 stay unchanged.
                return IPAddress.TryParse(candidate.Split('%')[0], out var address)
                    && address.AddressFamily == AddressFamily.InterNetworkV6
                    ? "<IP>" + m.Value[candidate.Length..]
                    : m.Value;
            });
            text = OwnAddress.Replace(text, m => m.Groups[1].Value + "<your " + VpnKind(m.Groups[2].Value) + " IP>");
            return Ip.Replace(text, m => IsPublic(m.Value) ? "<public IP>" : m.Groups[1].Value + ".x.x.x");
        }

        /// Redacts with the party's own name, passwords, invite code, public address and
        /// join-password slots taken from the settings as secrets.
        public static string Redact(string text, LauncherSettings settings)
        {
            // Null or blank entries are dropped by the overload above.
            var secrets = new List<string?>
            {
                settings.PartyPassword,
                settings.OnlinePassword,
                settings.Str("party_code").Trim(),
                settings.Str("party_public_addr").Trim(),
            };
            // Slot names are masked as well as their passwords.
            foreach (string slot in settings.Map("party_join_passwords").Keys)
            {
                secrets.Add(slot);
                secrets.Add(settings.JoinPassword(slot));
            }
            return Redact(text, settings.Str("party_name"), secrets!);
        }

        /// Names the VPN by the address's first octet: 26.* Radmin, 25.* Hamachi,
        /// 100.* Tailscale, anything else "VPN".
        internal static string VpnKind(string ip) =>
            ip.StartsWith("26.") ? "Radmin"
            : ip.StartsWith("25.") ? "Hamachi"
            : ip.StartsWith("100.") ? "Tailscale"
            : "VPN";

        /// True for an IPv4 address outside loopback, link-local, RFC 1918, CGNAT
        /// (100.64.0.0/10), the Hamachi/Radmin ranges, multicast/reserved and the
        /// special-purpose and documentation ranges.
        public static bool IsPublic(string ip)
        {
            // Anything not IPv4, including unparsable text, counts as not public.
            if (!IPAddress.TryParse(ip, out var address) || address.AddressFamily != AddressFamily.InterNetwork) return false;
            byte[] b = address.GetAddressBytes();
            // The mask tests cover second-octet ranges: 100.64–127 for CGNAT, 172.16–31, and
            // 198.18–19.
            bool localish =
                b[0] == 0 || b[0] == 10 || b[0] == 127 || b[0] >= 224
                || (b[0] == 25 || b[0] == 26)                                                  // Hamachi/Radmin are private
                || (b[0] == 100 && (b[1] & 0xC0) == 0x40)                                      // CGNAT
                || (b[0] == 169 && b[1] == 254)                                                // APIPA
                || (b[0] == 172 && (b[1] & 0xF0) == 0x10)                                      // 172.16-31
                || (b[0] == 192 && b[1] == 168)                                                // 192.168
                || (b[0] == 192 && b[1] == 0 && (b[2] == 0 || b[2] == 2))                      // 192.0.0 IETF, 192.0.2 TEST-NET-1
                || (b[0] == 198 && (b[1] & 0xFE) == 18)                                        // 198.18-19 benchmarking
                || (b[0] == 198 && b[1] == 51 && b[2] == 100)                                  // TEST-NET-2
                || (b[0] == 203 && b[1] == 0 && b[2] == 113);                                  // TEST-NET-3
            return !localish;
        }

        /// Writes the newest logs, redacted, to a fresh temp folder and puts those files
        /// on the clipboard as file drops, so a paste attaches them.
        /// Returns how many files were copied, 0 when there is nothing to copy, or
        /// null when the clipboard stayed busy past every retry.
        public static int? CopyLogs()
        {
            // Current and previous logs are copied even when identical.
            var logs = NewestLogs(Path.GetDirectoryName(GameRunner.SessionLog)!, archives: false, distinct: false);
            if (logs.Count == 0) return 0;

            string drop = Path.Combine(Path.GetTempPath(), "NightwatchCoop-logs");
            // Files still locked stay in the folder but are not in the drop list.
            if (Directory.Exists(drop))
                foreach (string stale in Directory.GetFiles(drop))
                    try { File.Delete(stale); } catch (IOException) { /* still in use */ }
            Directory.CreateDirectory(drop);
            var files = new System.Collections.Specialized.StringCollection();
            foreach (string log in logs)
            {
                string safe = Path.Combine(drop, Path.GetFileName(log));
                // An unreadable log still yields an empty attachment.
                try { File.WriteAllText(safe, Redact(Read(log) ?? "", Workspace.Current.Settings)); }
                catch (IOException) { continue; /* still in use */ }
                files.Add(safe);
            }
            if (files.Count == 0) return 0;
            return SetClipboard(() => System.Windows.Clipboard.SetFileDropList(files)) ? files.Count : null;
        }

        /// Stores a crash report, redacted, for pasting later.
        public static void SaveCrashReport(string report)
        {
            // An I/O or access failure leaves no report and is not reported.
            try { File.WriteAllText(CrashReportFile, Redact(report, Workspace.Current.Settings)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        /// Copies the saved crash report as text, so a chat shows it inline rather than
        /// attaching it. True copied, false clipboard busy, null no report saved.
        public static bool? CopyCrashReport()
        {
            string? report = Read(CrashReportFile);
            // An empty report file counts as no report.
            return report is { Length: > 0 }
                ? ClipboardText.Set(report)
                : null;
        }

        private static bool SetClipboard(Action set)
        {
            // At most 10 tries 50 ms apart, about half a second, and only for clipboard errors.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                try { set(); return true; }
                catch (System.Runtime.InteropServices.ExternalException)
                {
                    // clipboard busy
                    Thread.Sleep(50);
                }
            }
            return false;
        }

        /// Reads with ReadWrite and Delete sharing, so a log still being written can be
        /// read. Null when the file can't be opened.
        internal static string? Read(string path)
        {
            try
            {
                // Delete sharing lets the writer rotate or remove the log while it is read.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream);
                return reader.ReadToEnd();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        }
    }
}
