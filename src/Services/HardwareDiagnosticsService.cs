/*
 * Runs a fixed list of read-only Windows PowerShell hardware queries, each in its own child
 * process, and turns their JSON output into report sections. ScanAsync walks the query table in
 * order, and ScanCategoryAsync runs the single entry matching an id. Both go through
 * ScanSectionAsync, which calls ExecuteQueryAsync and turns any failure other than caller
 * cancellation into a failed section rather than an exception. ExecuteQueryAsync starts the
 * process, reads both output streams under size caps, enforces a 30-second limit and parses the
 * result as a JSON array. CreateTextReport renders a finished report as plain text, with one block
 * per section and one numbered block per record.
 */
namespace ValsaNex.Services
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Text;
    using System.Text.Json;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Collects read-only hardware evidence from Windows management interfaces.
    /// Windows and firmware may omit or generalize fan/thermal telemetry.
    /// </summary>
    public static class HardwareDiagnosticsService
    {
        /// <summary>
        /// Cap on standard output: 16 * 1024 * 1024 = 16,777,216 characters. ReadBoundedAsync
        /// counts decoded chars, not bytes. Standard error gets its own 64 * 1024 cap in
        /// ExecuteQueryAsync.
        /// </summary>
        private const int MaximumOutputCharacters = 16 * 1024 * 1024;

        /// <summary>
        /// Each entry's Id is the key ScanCategoryAsync matches, its Title labels progress and
        /// report text, and its Command is pasted into the script built by ExecuteQueryAsync. Array
        /// order is scan and report order. In BatteryHealth, a design capacity of 50000 and a
        /// full-charge capacity of 42500 give health 85 and wear 15. ThermalZones divides a raw
        /// reading by ten and subtracts 273.15, so 3000 becomes 26.85; it nulls results outside
        /// -100 to 250.
        /// </summary>
        private static readonly (string Id, string Title, string Command)[] Queries =
        {
            ("Computer", "Computer Identity", "Get-CimInstance Win32_ComputerSystem | Select-Object Manufacturer,Model,SystemType,TotalPhysicalMemory,NumberOfProcessors,NumberOfLogicalProcessors"),
            ("Processor", "Processor Information", "Get-CimInstance Win32_Processor | Select-Object Name,Manufacturer,NumberOfCores,NumberOfLogicalProcessors,MaxClockSpeed,CurrentClockSpeed,LoadPercentage,AddressWidth,L2CacheSize,L3CacheSize,Status"),
            ("Memory", "Physical Memory Modules", "Get-CimInstance Win32_PhysicalMemory | Select-Object Manufacturer,PartNumber,Capacity,Speed,ConfiguredClockSpeed,DeviceLocator,BankLabel,SMBIOSMemoryType,FormFactor"),
            ("MemorySlots", "Memory Array Information", "Get-CimInstance Win32_PhysicalMemoryArray | Select-Object MemoryDevices,MaxCapacity,MaxCapacityEx,MemoryErrorCorrection"),
            ("Motherboard", "Motherboard Information", "Get-CimInstance Win32_BaseBoard | Select-Object Manufacturer,Product,Version,Status"),
            ("Firmware", "BIOS and Firmware", "Get-CimInstance Win32_BIOS | Select-Object Manufacturer,SMBIOSBIOSVersion,@{Name='ReleaseDate';Expression={if($_.ReleaseDate){([datetime]$_.ReleaseDate).ToString('yyyy-MM-dd')}else{''}}},SMBIOSMajorVersion,SMBIOSMinorVersion,Status"),
            ("Graphics", "Graphics Adapters", "Get-CimInstance Win32_VideoController | Select-Object Name,AdapterCompatibility,VideoProcessor,DriverVersion,CurrentHorizontalResolution,CurrentVerticalResolution,CurrentRefreshRate,Status,ConfigManagerErrorCode"),
            ("Storage", "Physical Disk Inventory", "Get-CimInstance Win32_DiskDrive | Select-Object Model,Manufacturer,Size,MediaType,InterfaceType,FirmwareRevision,Partitions,Status"),
            ("StorageHealth", "Reported Storage Health", "Get-PhysicalDisk -ErrorAction Stop | Select-Object FriendlyName,MediaType,BusType,Size,HealthStatus,OperationalStatus,FirmwareVersion"),
            ("Volumes", "Local Storage Volumes", "Get-CimInstance Win32_LogicalDisk -Filter 'DriveType=3' | Select-Object DeviceID,FileSystem,Size,FreeSpace"),
            ("Battery", "Battery Information", "Get-CimInstance Win32_Battery | Select-Object Name,BatteryStatus,EstimatedChargeRemaining,EstimatedRunTime,DesignVoltage,Status"),
            ("BatteryHealth", "Advanced Battery Health", "$static=@(Get-CimInstance -Namespace root/wmi -ClassName BatteryStaticData); $full=@(Get-CimInstance -Namespace root/wmi -ClassName BatteryFullChargedCapacity); foreach($b in $static){$matches=@($full | Where-Object {$_.InstanceName -eq $b.InstanceName}); $design=$b.DesignedCapacity; $capacity=$null; $health=$null; $wear=$null; if($matches.Count -eq 1){$capacity=$matches[0].FullChargedCapacity}; if($null -ne $design -and $null -ne $capacity -and $design -gt 0 -and $capacity -gt 0 -and $design -lt 4294967295 -and $capacity -lt 4294967295){$health=[math]::Round(100.0*$capacity/$design,2); $wear=[math]::Round([math]::Max(0,100-$health),2)}; [pscustomobject]@{BatteryName=$b.DeviceName; DesignedCapacity=$design; FullChargedCapacity=$capacity; EstimatedHealthPercent=$health; EstimatedWearPercent=$wear; Assessment='Firmware-reported capacity estimate; not a load test'}}"),
            ("BatteryCycles", "Battery Charge Cycles", "Get-CimInstance -Namespace root/wmi -ClassName BatteryCycleCount | Select-Object CycleCount,Active"),
            ("StorageReliability", "Advanced Storage Reliability", "foreach($disk in @(Get-PhysicalDisk -ErrorAction Stop)){try{$counters=@($disk | Get-StorageReliabilityCounter -ErrorAction Stop); if($counters.Count -eq 0){[pscustomobject]@{Disk=$disk.FriendlyName; DeviceId=$disk.DeviceId; Assessment='Reliability counters unavailable'}}else{foreach($counter in $counters){[pscustomobject]@{Disk=$disk.FriendlyName; DeviceId=$disk.DeviceId; HealthStatus=[string]$disk.HealthStatus; TemperatureCelsius=$counter.Temperature; MaximumTemperatureCelsius=$counter.TemperatureMax; WearPercent=$counter.Wear; PowerOnHours=$counter.PowerOnHours; ReadErrorsTotal=$counter.ReadErrorsTotal; ReadErrorsUncorrected=$counter.ReadErrorsUncorrected; WriteErrorsTotal=$counter.WriteErrorsTotal; WriteErrorsUncorrected=$counter.WriteErrorsUncorrected; StartStopCycleCount=$counter.StartStopCycleCount; LoadUnloadCycleCount=$counter.LoadUnloadCycleCount; Assessment='Device-reported counters; zero values may be unsupported'}}}}catch{[pscustomobject]@{Disk=$disk.FriendlyName; DeviceId=$disk.DeviceId; Assessment='Reliability counters unavailable: '+$_.Exception.Message}}}"),
            ("ThermalZones", "ACPI Thermal Zone Temperatures", "function Convert-TsiTemperature($value){if($null -eq $value){return $null}; if($value -le 0 -or $value -ge 4294967295){return $null}; $temperature=($value/10.0)-273.15; if($temperature -lt -100 -or $temperature -gt 250){return $null}; return [math]::Round($temperature,2)}; foreach($zone in @(Get-CimInstance -Namespace root/wmi -ClassName MSAcpi_ThermalZoneTemperature -ErrorAction Stop)){$current=Convert-TsiTemperature $zone.CurrentTemperature; $critical=Convert-TsiTemperature $zone.CriticalTripPoint; $passive=Convert-TsiTemperature $zone.PassiveTripPoint; $margin=$null; if($null -ne $current -and $null -ne $critical){$margin=[math]::Round($critical-$current,2)}; $assessment='Firmware thermal-zone reading; not necessarily CPU temperature'; if($null -eq $current){$assessment='Temperature reading unavailable'}; [pscustomobject]@{ThermalZone=$zone.InstanceName; Active=$zone.Active; TemperatureCelsius=$current; CriticalTripCelsius=$critical; PassiveTripCelsius=$passive; CriticalMarginCelsius=$margin; Assessment=$assessment}}"),
            ("FanInventory", "Cooling Fan Inventory", "Get-CimInstance Win32_Fan | Select-Object Name,Manufacturer,Status,Availability,VariableSpeed,DesiredSpeed,@{Name='Assessment';Expression={'Reported fan inventory; DesiredSpeed is not measured RPM'}}"),
            ("TemperatureProbes", "Temperature Probe Availability", "Get-CimInstance Win32_TemperatureProbe | Select-Object Name,Status,Availability,Accuracy,Resolution,@{Name='Assessment';Expression={'Sensor inventory only; live readings may not be provided by Windows'}}"),
            ("CoolingDevices", "Cooling Device Inventory", "Get-CimInstance Win32_HeatPipe | Select-Object Name,Status,Availability,ActiveCooling,@{Name='Assessment';Expression={'Firmware-reported cooling device information'}}"),
            ("ThermalEvents", "Recent Thermal Shutdown Events", "try{$events=@(Get-WinEvent -FilterHashtable @{LogName='System'; ProviderName='Microsoft-Windows-Kernel-Power'; Id=86; StartTime=(Get-Date).AddDays(-30)} -MaxEvents 100 -ErrorAction Stop); $events | Select-Object @{Name='EventTime';Expression={$_.TimeCreated.ToString('o')}},Id,LevelDisplayName,@{Name='Assessment';Expression={'Reported critical thermal shutdown event; investigate cooling'}}}catch{if($_.FullyQualifiedErrorId -like 'NoMatchingEventsFound*'){[pscustomobject]@{Assessment='No matching events found in the accessible 30-day history'}}else{throw}}"),
            ("OperatingSystem", "Windows and Memory Resources", "Get-CimInstance Win32_OperatingSystem | Select-Object Caption,Version,BuildNumber,OSArchitecture,TotalVisibleMemorySize,FreePhysicalMemory,TotalVirtualMemorySize,FreeVirtualMemory,@{Name='LastBootUpTime';Expression={if($_.LastBootUpTime){([datetime]$_.LastBootUpTime).ToString('o')}else{''}}}"),
            ("USB", "USB Controllers", "Get-CimInstance Win32_USBController | Select-Object Name,Manufacturer,Status,ConfigManagerErrorCode"),
            ("NetworkAdapters", "Physical Network Adapters", "Get-CimInstance Win32_NetworkAdapter -Filter 'PhysicalAdapter=True' | Select-Object Name,Manufacturer,AdapterType,Speed,NetEnabled,NetConnectionStatus,Status")
        };

        /// <summary>
        /// Reads the stream to its end into one string and throws IOException as soon as the next
        /// chunk would push the total past maximum. Memory use is therefore bounded by maximum plus
        /// one 8192-char buffer.
        /// </summary>
        private static async Task<string> ReadBoundedAsync(StreamReader reader, int maximum, CancellationToken token)
        {
            var text = new StringBuilder();
            var buffer = new char[8192];
            while (true)
            {
                // ReadAsync returns 0 only at end of stream, which here means the child process
                // closed that pipe.
                var count = await reader.ReadAsync(buffer.AsMemory(), token);
                if (count == 0)
                    break;
                // With maximum 65536, 60000 chars already held and an 8192-char chunk, 68192 >
                // 65536 throws before appending. A stream of exactly maximum chars is accepted.
                if (text.Length + count > maximum)
                    throw new IOException("Diagnostic output limit exceeded.");
                text.Append(buffer, 0, count);
            }
            return text.ToString();
        }

        /// <summary>
        /// Runs one query command in a fresh powershell.exe and returns its output as a detached
        /// JSON array element. Every failure (missing executable, timeout, non-zero exit, empty or
        /// malformed output, size limits) surfaces as an exception after the child process tree is
        /// killed.
        /// </summary>
        private static async Task<JsonElement> ExecuteQueryAsync(string command, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // Uses an absolute path under the system directory, so no search of PATH or the
            // working directory takes place.
            var executable = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
            if (!File.Exists(executable))
                throw new FileNotFoundException("Windows PowerShell is unavailable.");

            // Both streams are redirected so they can be read and capped here. UTF-8 decoding
            // matches the BOM-less UTF-8 console encoding the script sets.
            var startInfo = new ProcessStartInfo
            {
                FileName = executable,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = Environment.SystemDirectory
            };
            // The command is wrapped in @(...) so that zero, one or many results become an array.
            // Passing it to ConvertTo-Json via -InputObject keeps a single item or an empty result
            // as "[" ... "]" rather than a bare object or nothing. With ErrorActionPreference set
            // to Stop, cmdlet errors end the script instead of being skipped.
            foreach (var argument in new[]
                     {
                         "-NoLogo", "-NoProfile", "-NonInteractive", "-Command",
                         "$ErrorActionPreference='Stop'; $ProgressPreference='SilentlyContinue'; " +
                         "[Console]::OutputEncoding=[System.Text.UTF8Encoding]::new($false); " +
                         "$items=@(" + command + "); ConvertTo-Json -InputObject $items -Depth 6 -Compress"
                     })
            {
                // ArgumentList quotes each element as one argument, so the whole script travels as
                // the single value after -Command.
                startInfo.ArgumentList.Add(argument);
            }

            // This linked token fires on either the caller's cancellation or the 30-second limit.
            // ScanSectionAsync tells the two apart by checking the caller's token.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            // Process.Start can return null; that case becomes an exception before any stream is
            // touched.
            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Hardware diagnostic process failed to start.");
            try
            {
                // Both pipes are drained at the same time, so a child blocked on a full stderr
                // pipe cannot stall the stdout read or the exit wait.
                var stdout = ReadBoundedAsync(process.StandardOutput, MaximumOutputCharacters, timeout.Token);
                var stderr = ReadBoundedAsync(process.StandardError, 64 * 1024, timeout.Token);
                var exit = process.WaitForExitAsync(timeout.Token);
                // WaitAsync makes the timeout end the await even if one of the tasks ignores its
                // token.
                await Task.WhenAll(stdout, stderr, exit).WaitAsync(timeout.Token);
                var output = await stdout;
                var error = await stderr;
                // Only the capped stderr text is put into the message; any stdout is discarded on
                // failure.
                if (process.ExitCode != 0)
                    throw new InvalidOperationException("Hardware query failed: " + error);
                // An empty result still prints "[]", so whitespace-only output means the script
                // produced nothing at all.
                if (string.IsNullOrWhiteSpace(output))
                    throw new IOException("Windows returned no diagnostic data.");

                // The JSON depth limit of 32 sits well above the depth 6 requested from
                // ConvertTo-Json, so normal output parses while deeper input is rejected.
                using var document = JsonDocument.Parse(output, new JsonDocumentOptions { MaxDepth = 32 });
                if (document.RootElement.ValueKind != JsonValueKind.Array)
                    throw new IOException("Unexpected hardware report format.");
                // More than 10000 top-level records is treated as an error even if the text fit
                // within the character cap.
                if (document.RootElement.GetArrayLength() > 10000)
                    throw new IOException("Hardware record limit exceeded.");
                // Clone copies the root out of the document, which is disposed when this block
                // exits; without it the returned element would refer to released memory.
                return document.RootElement.Clone();
            }
            catch
            {
                // Runs on any failure, including timeout and caller cancellation, so no
                // powershell.exe or its children is left running. Kill errors are swallowed so
                // that the original exception is the one rethrown.
                try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Turns one query into a section: a success carries the array and a record-count
        /// assessment, and a failure carries a null Data plus a message. Only cancellation by the
        /// caller's own token escapes as an exception.
        /// </summary>
        private static async Task<HardwareDiagnosticSection> ScanSectionAsync(string id, string title, string command, CancellationToken token)
        {
            try
            {
                var data = await ExecuteQueryAsync(command, token);
                // A zero-length array still counts as success, for example on a machine with no
                // battery, and is described as "No records reported by Windows."
                var count = data.GetArrayLength();
                return new HardwareDiagnosticSection(
                    id,
                    title,
                    true,
                    data,
                    count == 0 ? "No records reported by Windows." : count + " record(s) reported by Windows.");
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                // Reached when cancellation came from the internal 30-second token while the
                // caller's token is still live.
                return new HardwareDiagnosticSection(id, title, false, null, "Diagnostic query timed out.");
            }
            catch (OperationCanceledException)
            {
                // Caller cancellation is propagated so that a full scan stops instead of recording
                // every remaining section as failed.
                throw;
            }
            catch (Exception ex)
            {
                // The exception message becomes the assessment, for example "Hardware query
                // failed: " followed by PowerShell's stderr text.
                return new HardwareDiagnosticSection(id, title, false, null, ex.Message);
            }
        }

        /// <summary>
        /// Runs every query one after another on the shared token. A failed section is recorded and
        /// the loop moves on, while cancellation ends the whole scan with no partial report.
        /// progress is dereferenced directly, so it must not be null.
        /// </summary>
        public static async Task<HardwareDiagnosticReport> ScanAsync(IProgress<string> progress, CancellationToken token)
        {
            var sections = new List<HardwareDiagnosticSection>();
            progress.Report("Starting ZENVALOR hardware diagnostics.");
            foreach (var definition in Queries)
            {
                // Checked before each section so cancellation between queries stops the scan
                // before another process is started.
                token.ThrowIfCancellationRequested();
                // sections.Count + 1 is the 1-based position of the query about to run, since
                // exactly one section is added per iteration.
                progress.Report($"Scanning {sections.Count + 1}/{Queries.Length}: {definition.Title}");
                var section = await ScanSectionAsync(definition.Id, definition.Title, definition.Command, token);
                sections.Add(section);
                // Each section yields one "[OK]" or "[WARNING]" line carrying the same assessment
                // text that is stored in the section.
                progress.Report((section.Successful ? "[OK] " : "[WARNING] ") + section.Title + ": " + section.Assessment);
            }

            // The timestamp is taken after all queries finish, so it marks completion rather than
            // start.
            var report = new HardwareDiagnosticReport(DateTime.UtcNow, sections);
            progress.Report("Successful queries: " + report.SuccessfulSections);
            progress.Report("Unavailable or failed queries: " + report.FailedSections);
            return report;
        }

        /// <summary>
        /// Finds the query whose Id equals category ignoring case, so "batteryhealth" runs
        /// BatteryHealth. Titles are not matched.
        /// </summary>
        public static async Task<HardwareDiagnosticSection> ScanCategoryAsync(string category, CancellationToken token)
        {
            foreach (var definition in Queries)
            {
                if (string.Equals(category, definition.Id, StringComparison.OrdinalIgnoreCase))
                    return await ScanSectionAsync(definition.Id, definition.Title, definition.Command, token);
            }
            // Reached for any category that matches no Id, including null.
            throw new ArgumentException("Unsupported hardware diagnostic category.");
        }

        /// <summary>
        /// Builds the report text from the header counts, then each section in stored order, then
        /// fixed closing notes.
        /// </summary>
        public static string CreateTextReport(HardwareDiagnosticReport report)
        {
            var text = new StringBuilder();
            text.AppendLine("========================================");
            text.AppendLine("ZENVALOR SOFTWARE INSTALLER PRO");
            text.AppendLine("PROFESSIONAL HARDWARE DIAGNOSTICS");
            text.AppendLine("Developed by Jordan Sample");
            text.AppendLine("========================================");
            // The "u" format prints the stored time with a trailing Z, without converting it.
            text.AppendLine("Captured UTC: " + report.CapturedAtUtc.ToString("u"));
            text.AppendLine("Successful sections: " + report.SuccessfulSections);
            text.AppendLine("Failed sections: " + report.FailedSections);

            foreach (var section in report.Sections)
            {
                text.AppendLine();
                text.AppendLine("----------------------------------------");
                text.AppendLine(section.Title.ToUpperInvariant());
                text.AppendLine("----------------------------------------");
                text.AppendLine("Query successful: " + section.Successful);
                text.AppendLine(section.Assessment);
                // Failed sections have a null Data, so they show only the success flag and
                // assessment.
                if (section.Data.HasValue)
                {
                    var index = 0;
                    foreach (var record in section.Data.Value.EnumerateArray())
                    {
                        text.AppendLine();
                        // Records are numbered from 1 within each section, and numbering restarts
                        // for the next section.
                        text.AppendLine("Record " + (++index));
                        // A non-object array element, such as a bare string or number, is written
                        // whole on one line.
                        if (record.ValueKind != JsonValueKind.Object)
                        {
                            text.AppendLine(record.ToString());
                            continue;
                        }
                        foreach (var property in record.EnumerateObject())
                        {
                            // JSON null, for example a battery health that could not be computed,
                            // prints as "Not reported". Nested objects and arrays print as their
                            // raw JSON text.
                            var value = property.Value.ValueKind == JsonValueKind.Null
                                ? "Not reported"
                                : property.Value.ToString();
                            text.AppendLine(property.Name + ": " + value);
                        }
                    }
                }
            }

            text.AppendLine();
            text.AppendLine("Reported hardware status is not a guarantee of hardware reliability.");
            text.AppendLine("Memory and disk capacity fields retain their native Windows property units.");
            text.AppendLine("No hardware configuration was modified.");
            return text.ToString();
        }
    }
}
