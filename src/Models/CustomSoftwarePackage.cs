/*
 * Describes a user-registered local or shared-folder installer: its path, installer type, silent
 * arguments, expected SHA-256, architecture and whether it needs administrator rights. Each new
 * instance gets a fresh GUID as Id and a UTC DateAdded, and integrity checking is on by default.
 */
using System;

namespace ValsaNex.Models;

public class CustomSoftwarePackage
{
    public string Id { get; set; } = Guid.NewGuid().ToString();

    public string Name { get; set; } = "";

    public string Publisher { get; set; } = "";

    public string Version { get; set; } = "";

    public string Category { get; set; } = "Utilities";

    public string Description { get; set; } = "";

    public string InstallerPath { get; set; } = "";

    public string InstallerType { get; set; } = "";

    public string SilentArguments { get; set; } = "";

    public string IconPath { get; set; } = "";

    public string Architecture { get; set; } = "Any";

    public string SHA256 { get; set; } = "";

    public bool VerifyIntegrity { get; set; } = true;

    public bool SilentInstallation { get; set; }

    public bool RequiresAdministrator { get; set; }

    public DateTime DateAdded { get; set; } = DateTime.UtcNow;

    public bool IsSelected { get; set; } = false;
}
