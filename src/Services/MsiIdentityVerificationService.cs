/*
 * Asks Windows Installer itself what it knows about one product code: whether the product is
 * installed for this user, and the name, publisher and version it registered. The batch
 * uninstaller compares these with the registry entry before removal and queries again after
 * msiexec to confirm that the registration is gone. Nothing is changed.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ValsaNex.Services;

/// <summary>
/// RegistrationAbsent is true only when Windows Installer does not know the product at all. State
/// is "Installed", "Advertised", "Absent" (installed for another user) or "Unknown".
/// </summary>
public sealed record MsiProductIdentity(
    string ProductCode,
    bool RegistrationAbsent,
    string State,
    string ProductName,
    string Publisher,
    string Version);

public static class MsiIdentityVerificationService
{
    // INSTALLSTATE values returned by MsiQueryProductState.
    private const int StateUnknown = -1, StateAdvertised = 1, StateAbsent = 2, StateDefault = 5;
    private const uint ErrorMoreData = 234;

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern int MsiQueryProductState(string product);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiGetProductInfo(string product, string property, StringBuilder? value, ref uint length);

    public static MsiProductIdentity Inspect(string productCode)
    {
        if (!Guid.TryParseExact(productCode, "B", out var product) || product == Guid.Empty)
            throw new InvalidOperationException("Invalid MSI product identity.");
        string code = product.ToString("B").ToUpperInvariant();
        int state = MsiQueryProductState(code);
        if (state != StateDefault)
            return new MsiProductIdentity(code, state == StateUnknown, DescribeState(state), "", "", "");
        return new MsiProductIdentity(code, false, DescribeState(state),
            ReadProperty(code, "ProductName"), ReadProperty(code, "Publisher"), ReadProperty(code, "VersionString"));
    }

    private static string DescribeState(int state) => state switch
    {
        StateDefault => "Installed",
        StateAdvertised => "Advertised",
        StateAbsent => "Absent",
        _ => "Unknown"
    };

    /// <summary>
    /// Asks for the length first, then reads the value; a property the product does not set reads
    /// as empty.
    /// </summary>
    private static string ReadProperty(string productCode, string property)
    {
        uint length = 0;
        uint result = MsiGetProductInfo(productCode, property, null, ref length);
        if (result != 0 && result != ErrorMoreData) return "";
        var value = new StringBuilder((int)++length);
        return MsiGetProductInfo(productCode, property, value, ref length) == 0 ? value.ToString() : "";
    }
}
