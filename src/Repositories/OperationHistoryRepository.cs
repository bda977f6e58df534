/*
 * Keeps an append-only log of finished operations as JSON Lines, one serialised entry per line in
 * the history directory. Add appends under a lock. Load reads each line back, skips blank lines,
 * reports unreadable ones through the optional warnings collection and still loads the rest, then
 * returns entries newest first by completion time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using ValsaNex.Models;
using ValsaNex.Services;

namespace ValsaNex.Repositories;

public static class OperationHistoryRepository
{
    private static readonly object SyncRoot = new();

    public static string StorageFolder
        => ApplicationStorageService.HistoryDirectory;

    public static string HistoryFile
        => Path.Combine(StorageFolder, "operation_history.jsonl");

    public static void Add(OperationHistoryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        if (string.IsNullOrWhiteSpace(entry.Name))
            throw new ArgumentException("Operation name is required.");

        lock (SyncRoot)
        {
            Directory.CreateDirectory(StorageFolder);

            var line = JsonSerializer.Serialize(entry);
            // A UTF-8 encoding without a byte order mark keeps every line, including the first, as
            // plain JSON.
            File.AppendAllText(HistoryFile, line + Environment.NewLine, new UTF8Encoding(false));
        }
    }

    public static List<OperationHistoryEntry> Load(ICollection<string>? warnings = null)
    {
        lock (SyncRoot)
        {
            var entries = new List<OperationHistoryEntry>();

            if (!File.Exists(HistoryFile))
                return entries;

            var lineNumber = 0;

            // The counter also advances on blank lines, so reported numbers match the physical
            // line in the file.
            foreach (var line in File.ReadLines(HistoryFile))
            {
                lineNumber++;

                if (string.IsNullOrWhiteSpace(line))
                    continue;

                try
                {
                    var entry = JsonSerializer.Deserialize<OperationHistoryEntry>(line);

                    // A line that is literally "null" deserialises to null and is reported with
                    // this message, which carries no line number.
                    if (entry is null)
                        throw new InvalidDataException("Empty history record.");

                    entries.Add(entry);
                }
                catch (JsonException)
                {
                    warnings?.Add($"Invalid history record at line {lineNumber}.");
                }
                catch (InvalidDataException exception)
                {
                    warnings?.Add(exception.Message);
                }
            }

            return entries
                .OrderByDescending(e => e.CompletedAt)
                .ToList();
        }
    }
}
