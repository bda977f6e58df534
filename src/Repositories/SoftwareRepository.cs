/*
 * Supplies the built-in catalogue of packages offered for online installation, grouped by category
 * key. Each call builds a fresh list of new SoftwarePackage objects, so selection and status
 * changes made on one list do not show up in lists returned by other calls.
 */
using System.Collections.Generic;
using ValsaNex.Models;

namespace ValsaNex.Repositories
{
    public static class SoftwareRepository
    {
        /// <summary>
        /// The second argument of each Create call becomes PackageId, which SoftwarePackage also
        /// uses to look up its icon. Category strings are plain keys, so a new entry must spell its
        /// category exactly like the existing ones to be grouped with them.
        /// </summary>
        public static List<SoftwarePackage> GetPackages()
        {
            return new List<SoftwarePackage>
           {
               Create("Google Chrome", "Google.Chrome", "Browsers", "Google"),
               Create("Mozilla Firefox", "Mozilla.Firefox", "Browsers", "Mozilla"),
               Create("Brave", "Brave.Brave", "Browsers", "Brave Software"),
               Create("Opera", "Opera.Opera", "Browsers", "Opera"),

               Create("Wireshark", "WiresharkFoundation.Wireshark", "Cybersecurity", "Wireshark Foundation"),
               Create("Nmap", "Insecure.Nmap", "Cybersecurity", "Nmap Project"),
               Create("KeePassXC", "KeePassXCTeam.KeePassXC", "Cybersecurity", "KeePassXC"),

               Create("Malwarebytes", "Malwarebytes.Malwarebytes", "VirusRemoval", "Malwarebytes"),

               Create("PuTTY", "PuTTY.PuTTY", "NetworkTools", "Simon Tatham"),
               Create("WinSCP", "WinSCP.WinSCP", "NetworkTools", "WinSCP"),

               Create("CPU-Z", "CPUID.CPU-Z", "SystemDiagnostics", "CPUID"),
               Create("HWiNFO", "REALiX.HWiNFO", "SystemDiagnostics", "REALiX"),

               Create("CrystalDiskInfo", "CrystalDewWorld.CrystalDiskInfo", "DiskManagement", "Crystal Dew World"),
               Create("CrystalDiskMark", "CrystalDewWorld.CrystalDiskMark", "DiskManagement", "Crystal Dew World"),

               Create("AnyDesk", "AnyDeskSoftwareGmbH.AnyDesk", "RemoteSupport", "AnyDesk"),
               Create("RustDesk", "RustDesk.RustDesk", "RemoteSupport", "RustDesk"),
               Create("TeamViewer", "TeamViewer.TeamViewer", "RemoteSupport", "TeamViewer"),

               Create("LibreOffice", "TheDocumentFoundation.LibreOffice", "OfficeTools", "The Document Foundation"),
               Create("Adobe Acrobat Reader", "Adobe.Acrobat.Reader.64-bit", "OfficeTools", "Adobe"),

               Create("VLC Media Player", "VideoLAN.VLC", "Multimedia", "VideoLAN"),
               Create("OBS Studio", "OBSProject.OBSStudio", "Multimedia", "OBS Project"),
               Create("Audacity", "Audacity.Audacity", "Multimedia", "Audacity"),
               Create("HandBrake", "HandBrake.HandBrake", "Multimedia", "HandBrake"),

               Create("7-Zip", "7zip.7zip", "Utilities", "Igor Pavlov"),
               Create("WinRAR", "RARLab.WinRAR", "Utilities", "RARLAB"),
               Create("Notepad++", "Notepad++.Notepad++", "Utilities", "Notepad++"),

               Create("Git", "Git.Git", "DevelopmentTools", "Git"),
               Create("Visual Studio Code", "Microsoft.VisualStudioCode", "DevelopmentTools", "Microsoft"),

               Create("GIMP", "GIMP.GIMP.3", "Photography", "GIMP Team"),
               Create("darktable", "darktable.darktable", "Photography", "darktable")
           };
        }

        /// <summary>
        /// Sets only the four descriptive fields; InstallStatus starts at Unknown, IsSelected
        /// starts false, and Source keeps the default from SoftwarePackage.
        /// </summary>
        private static SoftwarePackage Create(string name, string id, string category, string publisher)
        {
            return new SoftwarePackage
            {
                Name = name,
                PackageId = id,
                Category = category,
                Publisher = publisher
            };
        }
    }
}
