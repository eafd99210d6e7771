/*
 * Creates inbound Windows Firewall allow rules, one TCP and one UDP, for a port and executable by
 * running netsh, then reports the outcome as key=value lines. PrintFirewallAllowCli is the core.
 * When the process lacks administrator rights, it can relaunch its own executable through a runas
 * prompt with a flag that stops a second elevation. Every path records status lines that are
 * written to the report file and the console. RequestFirewallAllowFromGame turns the exit code
 * into a user message, and FirewallLanRuleExists queries netsh for the TCP rule only.
 */
using System.Diagnostics;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// Exit codes are 2 on a non-Windows system, 5 when administrator rights are missing and
    /// elevation is not allowed, 0 when the rules were created or an elevated relaunch was started,
    /// and 1 when either add fails or an exception occurs. The summary is written and printed in
    /// every case, including after an exception.
    /// </summary>
    private static int PrintFirewallAllowCli(int port, string targetExe, bool allowElevation)
    {
        SetConsoleUtf8BestEffort();
        // A zero or negative port falls back to 7757, so port 0 yields rule names ending in "7757
        // TCP" and "7757 UDP discovery".
        int safePort = port > 0 ? port : 7757;
        string selfExe = CurrentExecutablePathBestEffort();
        string exe = NormalizeCliPathArg(targetExe);
        // An empty or whitespace target means the rules are scoped to this executable.
        if (string.IsNullOrWhiteSpace(exe)) exe = selfExe;
        // The port is part of each rule name, so each port gets its own rule pair.
        // FirewallLanRuleExists rebuilds this same TCP name, so both formats must stay identical.
        string tcpRuleName = "FunCraft LAN " + safePort + " TCP";
        string udpRuleName = "FunCraft LAN " + safePort + " UDP discovery";
        var summary = new List<string>
        {
            "FunCraft firewall toestaan",
            "firewallReportPath=" + FirewallReportPath,
            "firewallRuleName=" + tcpRuleName,
            "firewallDiscoveryRuleName=" + udpRuleName,
            "firewallPort=" + safePort,
            "firewallExe=" + exe,
            "firewallSelfExe=" + selfExe,
            "firewallRequiresAdmin=1"
        };
        int exitCode;
        try
        {
            if (!OperatingSystem.IsWindows())
            {
                summary.Add("firewallStatus=UNSUPPORTED");
                summary.Add("firewallMessage=Windows Firewall-regels zijn alleen op Windows beschikbaar.");
                exitCode = 2;
            }
            else if (!IsWindowsAdministrator())
            {
                if (allowElevation)
                {
                    // The elevated child gets --firewall-no-elevate so it cannot start another
                    // prompt, and the resolved port and exe so it creates the same rules. The
                    // child is not awaited, so exit code 0 here only means the prompt was
                    // launched.
                    using var process = new Process();
                    process.StartInfo.FileName = selfExe;
                    process.StartInfo.Arguments = "--allow-firewall --firewall-no-elevate --firewall-port="
                        + safePort + " --firewall-exe=" + QuoteCliArg(exe);
                    process.StartInfo.WorkingDirectory = AppContext.BaseDirectory;
                    // The runas verb only takes effect with shell execution, which is why
                    // UseShellExecute is true.
                    process.StartInfo.UseShellExecute = true;
                    process.StartInfo.Verb = "runas";
                    process.Start();
                    summary.Add("firewallStatus=ELEVATION_STARTED");
                    summary.Add("firewallMessage=Bevestig de Windows administrator-melding om de LAN-regel te maken.");
                    exitCode = 0;
                }
                else
                {
                    summary.Add("firewallStatus=NEEDS_ADMIN");
                    summary.Add("firewallMessage=Start met administratorrechten of klik in FunCraft op Firewall toestaan.");
                    exitCode = 5;
                }
            }
            else
            {
                // The rules are deleted by name before they are added, so a rerun replaces them
                // instead of adding another rule with the same name. The delete exit codes are
                // only logged, because the rules may not exist yet.
                int deleteExit = RunNetshFirewall(new[] { "advfirewall", "firewall", "delete", "rule", "name=" + tcpRuleName }, out string deleteOut, out string deleteErr);
                int udpDeleteExit = RunNetshFirewall(new[] { "advfirewall", "firewall", "delete", "rule", "name=" + udpRuleName }, out string udpDeleteOut, out string udpDeleteErr);
                int addExit = RunNetshFirewall(new[]
                {
                    "advfirewall", "firewall", "add", "rule",
                    "name=" + tcpRuleName,
                    "dir=in",
                    "action=allow",
                    "protocol=TCP",
                    "localport=" + safePort,
                    "program=" + exe,
                    "profile=private",
                    "enable=yes"
                }, out string addOut, out string addErr);
                int udpAddExit = RunNetshFirewall(new[]
                {
                    "advfirewall", "firewall", "add", "rule",
                    "name=" + udpRuleName,
                    "dir=in",
                    "action=allow",
                    "protocol=UDP",
                    "localport=" + safePort,
                    "program=" + exe,
                    "profile=private",
                    "enable=yes"
                }, out string udpAddOut, out string udpAddErr);
                summary.Add("firewallDeleteExitCode=" + deleteExit);
                summary.Add("firewallDeleteOutput=" + deleteOut);
                summary.Add("firewallDeleteError=" + deleteErr);
                summary.Add("firewallDiscoveryDeleteExitCode=" + udpDeleteExit);
                summary.Add("firewallDiscoveryDeleteOutput=" + udpDeleteOut);
                summary.Add("firewallDiscoveryDeleteError=" + udpDeleteErr);
                summary.Add("firewallAddExitCode=" + addExit);
                summary.Add("firewallAddOutput=" + addOut);
                summary.Add("firewallAddError=" + addErr);
                summary.Add("firewallDiscoveryAddExitCode=" + udpAddExit);
                summary.Add("firewallDiscoveryAddOutput=" + udpAddOut);
                summary.Add("firewallDiscoveryAddError=" + udpAddErr);
                // Success depends only on the two add commands. For example, failed deletes with
                // both add exit codes at 0 still give OK.
                bool sessionOk = addExit == 0 && udpAddExit == 0;
                summary.Add("firewallStatus=" + (sessionOk ? "OK" : "FAIL"));
                summary.Add("firewallMessage=" + (sessionOk
                    ? "TCP- en UDP-firewallregels zijn gemaakt."
                    : "Firewallregels maken is mislukt; zie output."));
                exitCode = !sessionOk ? 1 : 0;
            }
        }
        catch (Exception ex)
        {
            summary.Add("firewallStatus=FAIL");
            summary.Add("firewallError=" + ex.Message);
            exitCode = 1;
        }

        // The report file is written before the console output, so the file is present even if
        // printing fails.
        WriteLinesSafe(FirewallReportPath, summary);
        foreach (string line in summary)
        {
            Console.WriteLine(line);
        }
        return exitCode;
    }

    /// <summary>True when the current Windows user runs with administrator rights; false elsewhere.</summary>
    private static bool IsWindowsAdministrator()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            return new System.Security.Principal.WindowsPrincipal(identity)
                .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    /// <summary>
    /// Runs netsh with the given arguments, waits at most 15 s and returns its exit code with the
    /// trimmed standard output and error; a timeout kills netsh and returns -1.
    /// </summary>
    private static int RunNetshFirewall(string[] arguments, out string output, out string error)
    {
        using var process = new Process();
        process.StartInfo.FileName = "netsh";
        // ArgumentList passes each element as its own argument, so an exe path with spaces in
        // "program=" needs no manual quoting.
        foreach (var argument in arguments) process.StartInfo.ArgumentList.Add(argument);
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.CreateNoWindow = true;
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.RedirectStandardError = true;
        process.Start();
        // Both streams are read asynchronously, so a full error pipe cannot block the output read.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(15000))
        {
            try { process.Kill(true); } catch { }
            output = "";
            error = "netsh timeout";
            return -1;
        }
        // Result waits for each read to finish. After WaitForExit succeeds, both streams have
        // reached their end.
        output = stdout.Result.Trim();
        error = stderr.Result.Trim();
        return process.ExitCode;
    }

    private static string RequestFirewallAllowFromGame(int port)
    {
        // The call passes the game's own executable and allows elevation. Any nonzero exit code
        // gives the failure text, and 0 covers both an elevated launch and rules that were
        // actually created.
        int r = PrintFirewallAllowCli(port, CurrentExecutablePathBestEffort(), true);
        return r == 0
            ? "Firewall toestaan gestart; bevestig de Windows-melding als die verschijnt."
            : "Firewall toestaan mislukt; zie firewall-laatste-run.txt.";
    }

    internal static bool FirewallLanRuleExists(int port)
    {
        // On non-Windows systems the rule is reported as present, so no rule creation is
        // attempted.
        if (!OperatingSystem.IsWindows()) return true;
        int safePort = port > 0 ? port : 7757;
        string ruleName = "FunCraft LAN " + safePort + " TCP";
        try
        {
            // Only the TCP rule is checked; the UDP discovery rule is not queried. The rule counts
            // as present when netsh exits with 0, prints something and the output lacks "No rules
            // match".
            int r = RunNetshFirewall(new[] { "advfirewall", "firewall", "show", "rule", "name=" + ruleName },
                out string outText, out string _);
            return r == 0 && !string.IsNullOrEmpty(outText)
                && outText.IndexOf("No rules match", StringComparison.OrdinalIgnoreCase) < 0;
        }
        catch
        {
            // Failure to run netsh is reported as "rule missing" rather than thrown.
            return false;
        }
    }
}
