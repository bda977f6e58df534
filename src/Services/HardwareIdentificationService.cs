/*
 * Identifies the bus and manufacturer behind a Windows hardware identifier and builds a search
 * query for the public update catalogue. Identify checks and uppercases the input, picks the bus
 * from its prefix, reads hex fields through ReadField and looks the vendor code up in the PCI or
 * USB table. When both the vendor and device codes are found, it also builds a shorter search
 * identifier. CreateCatalogUrl checks that identifier against a strict pattern before turning it
 * into a query link.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ValsaNex.Services;

public static class HardwareIdentificationService
{
    /// <summary>
    /// Keys are four-digit hex vendor codes. Matching ignores case, though Identify already passes
    /// uppercase codes.
    /// </summary>
    private static readonly Dictionary<string, string> PciVendors = new(StringComparer.OrdinalIgnoreCase)
    {
        ["8086"] = "Intel", ["10DE"] = "NVIDIA", ["1002"] = "AMD Graphics", ["1022"] = "AMD", ["10EC"] = "Realtek",
        ["14E4"] = "Broadcom", ["168C"] = "Qualcomm Atheros", ["17CB"] = "Qualcomm", ["14C3"] = "MediaTek",
        ["144D"] = "Samsung", ["15AD"] = "VMware", ["1AF4"] = "Virtio / Red Hat", ["1028"] = "Dell",
        ["103C"] = "HP", ["17AA"] = "Lenovo", ["1043"] = "ASUS", ["1462"] = "MSI", ["1B21"] = "ASMedia",
        ["197B"] = "JMicron", ["1B4B"] = "Marvell"
    };

    /// <summary>
    /// This table serves both USB and HID identifiers, which use the same VID_ vendor field.
    /// </summary>
    private static readonly Dictionary<string, string> UsbVendors = new(StringComparer.OrdinalIgnoreCase)
    {
        ["046D"] = "Logitech", ["045E"] = "Microsoft", ["04A9"] = "Canon", ["04B8"] = "Epson", ["03F0"] = "HP",
        ["04F9"] = "Brother", ["04E8"] = "Samsung", ["054C"] = "Sony", ["05AC"] = "Apple", ["0781"] = "SanDisk",
        ["0951"] = "Kingston", ["0BDA"] = "Realtek", ["8087"] = "Intel", ["0A5C"] = "Broadcom",
        ["0CF3"] = "Qualcomm Atheros", ["0E8D"] = "MediaTek", ["0403"] = "FTDI", ["10C4"] = "Silicon Labs",
        ["067B"] = "Prolific", ["1A86"] = "QinHeng Electronics"
    };

    private static string ReadField(string identifier, string prefix, int length)
    {
        // A field counts only if it starts the string or follows a backslash or ampersand, and
        // ends at one of those or at the end. It must also be exactly length hex digits. With
        // prefix VEN_ and length 4, PCI\VEN_ABCD&DEV_1234 gives ABCD, but VEN_ABCDE gives an empty
        // string.
        var pattern = @"(?:^|[\\&])" + Regex.Escape(prefix) + @"([0-9A-F]{" + length.ToString(CultureInfo.InvariantCulture) + @"})(?=$|[\\&])";
        var match = Regex.Match(identifier, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // A missing or malformed field returns an empty string, which the length checks later
        // treat as absent.
        return match.Success ? match.Groups[1].Value.ToUpperInvariant() : "";
    }

    public static HardwareIdentificationResult Identify(string identifier)
    {
        // These checks run on the raw input, so surrounding spaces count toward the 2048-character
        // limit. Any control character, even a trailing newline, is rejected.
        if (string.IsNullOrWhiteSpace(identifier)) throw new ArgumentException("A hardware identifier is required.");
        if (identifier.Length > 2048) throw new ArgumentException("Hardware identifier is too long.");
        foreach (var c in identifier) if (char.IsControl(c)) throw new ArgumentException("Invalid hardware identifier.");
        // Uppercasing lets the ordinal prefix tests below match lowercase input such as pci\ven_.
        var normalized = identifier.Trim().ToUpperInvariant();
        var bus = "Unknown"; var vendorCode = ""; var deviceCode = ""; var subsystemCode = ""; var revision = "";
        var manufacturer = "Unknown manufacturer";
        if (normalized.StartsWith(@"PCI\", StringComparison.Ordinal))
        {
            bus = "PCI";
            vendorCode = ReadField(normalized, "VEN_", 4); deviceCode = ReadField(normalized, "DEV_", 4);
            subsystemCode = ReadField(normalized, "SUBSYS_", 8); revision = ReadField(normalized, "REV_", 2);
            if (PciVendors.TryGetValue(vendorCode, out var vendor)) manufacturer = vendor;
        }
        else if (normalized.StartsWith(@"USB\", StringComparison.Ordinal) || normalized.StartsWith(@"HID\", StringComparison.Ordinal))
        {
            bus = normalized.StartsWith(@"USB\", StringComparison.Ordinal) ? "USB" : "HID";
            vendorCode = ReadField(normalized, "VID_", 4); deviceCode = ReadField(normalized, "PID_", 4);
            // USB and HID revisions are four hex digits, unlike the two-digit PCI revision.
            revision = ReadField(normalized, "REV_", 4);
            if (UsbVendors.TryGetValue(vendorCode, out var vendor)) manufacturer = vendor;
        }
        else if (normalized.StartsWith(@"ACPI\", StringComparison.Ordinal)) bus = "ACPI";
        else if (normalized.StartsWith(@"BTH\", StringComparison.Ordinal) || normalized.StartsWith(@"BTHENUM\", StringComparison.Ordinal) || normalized.StartsWith(@"BTHLEDEVICE\", StringComparison.Ordinal)) bus = "Bluetooth";
        else if (normalized.StartsWith(@"ROOT\", StringComparison.Ordinal)) bus = "Root-enumerated device";
        else if (normalized.StartsWith(@"SWD\", StringComparison.Ordinal)) bus = "Software device";
        else if (normalized.StartsWith(@"SCSI\", StringComparison.Ordinal)) bus = "SCSI storage";
        else if (normalized.StartsWith(@"HDAUDIO\", StringComparison.Ordinal)) bus = "High Definition Audio";
        // The search identifier keeps only the vendor, the device and, for PCI, the subsystem; the
        // revision is dropped. PCI\VEN_ABCD&DEV_1234&SUBSYS_12345678&REV_01 becomes
        // PCI\VEN_ABCD&DEV_1234&SUBSYS_12345678. It stays empty for other buses or when either
        // code is missing.
        var searchId = "";
        if (bus == "PCI" && vendorCode.Length == 4 && deviceCode.Length == 4)
        {
            searchId = @"PCI\VEN_" + vendorCode + "&DEV_" + deviceCode;
            if (subsystemCode.Length == 8) searchId += "&SUBSYS_" + subsystemCode;
        }
        else if ((bus == "USB" || bus == "HID") && vendorCode.Length == 4 && deviceCode.Length == 4)
            searchId = bus + @"\VID_" + vendorCode + "&PID_" + deviceCode;
        // The result keeps the caller's original string, not the trimmed uppercase form.
        return new HardwareIdentificationResult(identifier, bus, vendorCode, deviceCode, subsystemCode, revision, manufacturer, searchId, "Reference identification only. Exact model and driver compatibility require verification.");
    }

    public static string CreateCatalogUrl(HardwareIdentificationResult result)
    {
        // The pattern accepts only the two uppercase shapes that Identify builds, so an empty or
        // hand-edited identifier throws instead of producing a link.
        if (!Regex.IsMatch(result.SearchIdentifier, @"^(PCI\\VEN_[0-9A-F]{4}&DEV_[0-9A-F]{4}(&SUBSYS_[0-9A-F]{8})?|(USB|HID)\\VID_[0-9A-F]{4}&PID_[0-9A-F]{4})$", RegexOptions.CultureInvariant))
            throw new InvalidOperationException("No supported public hardware search identifier.");
        // Escaping turns the backslash and ampersand into percent codes, so the ampersand is not
        // read as the start of a new query parameter.
        return "https://www.catalog.update.microsoft.com/Search.aspx?q=" + Uri.EscapeDataString(result.SearchIdentifier);
    }
}
