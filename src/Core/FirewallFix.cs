/*
 * Builds a PowerShell script that opens inbound firewall access for the party and runs it
 * elevated. Script first writes lines that delete inbound block rules for each program, since
 * Windows Firewall block rules win over allow rules, then adds one allow rule per protocol and
 * port. RunElevated saves the script to the temp folder and starts it through a UAC prompt.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace BloodborneLauncher.Core;

/// <summary>
/// Adds inbound firewall rules for the party port (TCP and UDP) and for party
/// discovery on UDP 9308, after removing inbound block rules for the programs.
/// </summary>
public static class FirewallFix
{
    private const string Name = "Nightwatch Co-op";

    /// <summary>
    /// Environment.ProcessPath can be null, in which case only the probe gets rules.
    /// </summary>
    public static string Script(int port) =>
        Script(port, Path.Combine(Paths.BinariesDir, Paths.Program("bb-probe")),
               Environment.ProcessPath);

    public static string Script(int port, string exe, string? launcher = null)
    {
        var lines = new List<string> { UnblockLine(exe) };
        if (launcher is not null) lines.Add(UnblockLine(launcher));
        lines.Add(Rule("party (TCP)", "TCP", port, exe));
        lines.Add(Rule("party (UDP)", "UDP", port, exe));
        lines.Add(Rule("party discovery (UDP)", "UDP", PartyDiscovery.Port, exe));
        if (launcher is not null)
        {
            lines.Add(Rule("party discovery, launcher (UDP)", "UDP", PartyDiscovery.Port, launcher));
        }
        return string.Join("\n", lines);
    }

    private static string Rule(string what, string protocol, int port, string program)
    {
        // Example: port 5000 and "party (TCP)" give "Nightwatch Co-op party (TCP) 5000". Removing
        // any rule with that name first keeps reruns from adding duplicates.
        var name = $"{Name} {what} {port}";
        return $"Remove-NetFirewallRule -DisplayName '{name}' -ErrorAction SilentlyContinue; " +
               $"New-NetFirewallRule -DisplayName '{name}' -Direction Inbound " +
               $"-Program '{program.Replace("'", "''")}' -Protocol {protocol} -LocalPort {port} " +
               "-Profile Any -Action Allow | Out-Null";
    }

    public static string UnblockLine(string exe)
    {
        // Doubling single quotes keeps a path such as C:\It's\game.exe inside PowerShell's
        // single-quoted string.
        exe = exe.Replace("'", "''");
        return $"Get-NetFirewallApplicationFilter | Where-Object Program -eq '{exe}' | " +
               "Get-NetFirewallRule | Where-Object { $_.Direction -eq 'Inbound' -and $_.Action -eq 'Block' } | Remove-NetFirewallRule";
    }

    /// <summary>Writes the script and runs it from an elevated PowerShell. False when cancelled.</summary>
    public static bool RunElevated(int port)
    {
        var file = Path.Combine(Path.GetTempPath(), "nightwatch-firewall.ps1");
        File.WriteAllText(file, Script(port) + "\nWrite-Host 'Done. You can close this window.'\n");
        var info = new ProcessStartInfo("powershell.exe",
            $"-NoProfile -ExecutionPolicy Bypass -NoExit -File \"{file}\"")
        {
            UseShellExecute = true,
            Verb = "runas",
        };
        try
        {
            // Returns as soon as the window starts. The script's outcome is neither awaited nor
            // read.
            Process.Start(info)?.Dispose();
            return true;
        }
        catch (Win32Exception)
        {
            // Process.Start throws Win32Exception when the UAC prompt is declined.
            return false;
        }
    }
}
