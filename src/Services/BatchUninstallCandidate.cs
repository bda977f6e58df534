/*
 * Holds one registry uninstall candidate: its display details and where its key lives.
 */
using System;
using Microsoft.Win32;

namespace ValsaNex.Services;

public sealed record BatchUninstallCandidate(
    string Name,
    string Publisher,
    string Version,
    string ProductCode,
    RegistryHive Hive,
    RegistryView View,
    string RegistryKey);
