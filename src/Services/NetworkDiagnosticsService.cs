/*
 * Runs the network centre's diagnostics. Inventory, Wi-Fi, firewall, connection, route, ARP and
 * statistics reports run one Windows networking command each; ping, DNS lookup and traceroute run
 * against a validated host; the TCP and NAS tests open a TCP connection themselves, the NAS test
 * on the SMB port 445. Hosts are checked as an IP address or a DNS name before any use, so no
 * value can reach a command as an option.
 */
using System.Net;
using System.Net.Sockets;

namespace ValsaNex.Services;

public static class NetworkDiagnosticsService
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);

    public static bool RequiresTarget(string operation) =>
        operation is "Ping" or "DNS" or "Trace" or "TCP" or "NAS";

    /// <summary>
    /// Returns the trimmed host when it is an IP address or a DNS name of labels of 1 to 63
    /// letters, digits or hyphens that neither start nor end with a hyphen, 253 characters at most.
    /// </summary>
    public static string ValidateHost(string host)
    {
        host = (host ?? "").Trim();
        if (IPAddress.TryParse(host, out _)) return host;
        bool valid = host.Length is > 0 and <= 253 && host.TrimEnd('.').Split('.').All(label =>
            label.Length is > 0 and <= 63 && label[0] != '-' && label[^1] != '-' &&
            label.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'));
        if (!valid) throw new ArgumentException("Enter a valid hostname or IP address.");
        return host;
    }

    public static int ValidatePort(string port)
    {
        if (!int.TryParse((port ?? "").Trim(), out int value) || value is < 1 or > 65535)
            throw new ArgumentException("Enter a TCP port from 1 to 65535.");
        return value;
    }

    internal static (string FileName, string[] Arguments) BuildCommand(string operation, string host)
    {
        return operation switch
        {
            "Inventory" => (WindowsRepairService.SystemExecutable("ipconfig.exe"), new[] { "/all" }),
            "WiFi" => (WindowsRepairService.SystemExecutable("netsh.exe"), new[] { "wlan", "show", "interfaces" }),
            "Ping" => (WindowsRepairService.SystemExecutable("ping.exe"), new[] { "-n", "4", host }),
            "DNS" => (WindowsRepairService.SystemExecutable("nslookup.exe"), new[] { host }),
            "Trace" => (WindowsRepairService.SystemExecutable("tracert.exe"), new[] { "-d", "-h", "30", host }),
            "Firewall" => (WindowsRepairService.SystemExecutable("netsh.exe"), new[] { "advfirewall", "show", "allprofiles" }),
            "Connections" => (WindowsRepairService.SystemExecutable("netstat.exe"), new[] { "-ano" }),
            "Routes" => (WindowsRepairService.SystemExecutable("route.exe"), new[] { "print" }),
            "Neighbors" => (WindowsRepairService.SystemExecutable("arp.exe"), new[] { "-a" }),
            "Statistics" => (WindowsRepairService.SystemExecutable("netstat.exe"), new[] { "-e" }),
            _ => throw new ArgumentException("Unsupported network diagnostic: " + operation)
        };
    }

    public static async Task<NetworkDiagnosticResult> RunAsync(string operation, string host, string port, CancellationToken token)
    {
        if (RequiresTarget(operation)) host = ValidateHost(host);
        if (operation == "TCP") return await TestTcpAsync(host, ValidatePort(port), token);
        if (operation == "NAS") return await TestTcpAsync(host, 445, token);

        var (fileName, arguments) = BuildCommand(operation, host);
        var (exitCode, output) = await WindowsRepairService.RunProcessAsync(fileName, arguments, null, token);
        return new NetworkDiagnosticResult(output, exitCode, exitCode == 0);
    }

    /// <summary>
    /// A refused or unreachable port and a connection that takes longer than ten seconds are
    /// reported as closed; the caller's own cancellation still throws.
    /// </summary>
    private static async Task<NetworkDiagnosticResult> TestTcpAsync(string host, int port, CancellationToken token)
    {
        using var client = new TcpClient();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(ConnectTimeout);
        var watch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            await client.ConnectAsync(host, port, timeout.Token);
            return new NetworkDiagnosticResult($"TCP {host}:{port} open ({watch.ElapsedMilliseconds} ms, {client.Client.RemoteEndPoint}).", null, true);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            return new NetworkDiagnosticResult($"TCP {host}:{port} did not answer within {ConnectTimeout.TotalSeconds} s.", null, false);
        }
        catch (SocketException ex)
        {
            return new NetworkDiagnosticResult($"TCP {host}:{port} unreachable: {ex.Message}", null, false);
        }
    }
}
