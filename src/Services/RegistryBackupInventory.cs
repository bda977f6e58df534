/*
 * Declares an inventory record pairing registry backup records with warnings.
 */
using Microsoft.Win32;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace ValsaNex.Services;

public sealed record RegistryBackupInventory(List<RegistryBackupRecord> Records,List<string> Warnings);
