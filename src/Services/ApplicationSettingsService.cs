/*
 * Reads and writes the application settings as indented JSON in a Settings folder under the
 * storage data root, with all file access serialized through one lock. Load and Save both pass the
 * object through Validate, so either way only schema version 1 with language "system", "en" or
 * "es" is accepted. GetEffectiveLanguage turns "system" into a concrete language code.
 */
using System;
using System.IO;
using System.Text.Json;
using ValsaNex.Models;

namespace ValsaNex.Services;

public static class ApplicationSettingsService
{
    /// <summary>
    /// Shared by Load and Save so that, within this process, a read never overlaps a save that is
    /// replacing the file.
    /// </summary>
    private static readonly object SyncRoot=new();

    private static readonly JsonSerializerOptions Options=new()
    {
        WriteIndented=true,
        PropertyNameCaseInsensitive=true
    };

    public static string SettingsDirectory=>
        Path.Combine(ApplicationStorageService.DataRoot,"Settings");

    public static string SettingsFile=>
        Path.Combine(SettingsDirectory,"application_settings.json");

    public static ApplicationSettings Load()
    {
        lock(SyncRoot)
        {
            // A missing file is not an error: callers get a new default instance, and nothing is
            // written to disk.
            if(!File.Exists(SettingsFile))
            {
                return new ApplicationSettings();
            }

            string json=File.ReadAllText(SettingsFile);

            // A JSON literal null deserializes to null and is rejected here; a malformed document
            // throws from the serializer instead.
            ApplicationSettings settings=
                JsonSerializer.Deserialize<ApplicationSettings>(json,Options)??
                throw new InvalidDataException("Application settings are invalid.");

            Validate(settings);
            return settings;
        }
    }

    public static void Save(ApplicationSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Validated before the lock and before any file is touched, so invalid settings never
        // reach disk.
        Validate(settings);

        lock(SyncRoot)
        {
            Directory.CreateDirectory(SettingsDirectory);

            // A GUID in the name keeps this temporary file apart from any other save's temporary
            // file or a leftover one.
            string temporaryFile=
                SettingsFile+"."+Guid.NewGuid().ToString("N")+".tmp";

            try
            {
                string json=JsonSerializer.Serialize(settings,Options);

                File.WriteAllText(
                    temporaryFile,
                    json,
                    new System.Text.UTF8Encoding(false));

                if(File.Exists(SettingsFile))
                {
                    // Replace swaps the new content in and keeps the previous file as .backup;
                    // Move is used on the first save, when nothing exists to replace.
                    File.Replace(
                        temporaryFile,
                        SettingsFile,
                        SettingsFile+".backup");
                }
                else
                {
                    File.Move(temporaryFile,SettingsFile);
                }
            }
            finally
            {
                // A temporary file remains only if writing or replacing failed. Errors while
                // deleting it are swallowed so the caller sees the original exception.
                try
                {
                    if(File.Exists(temporaryFile))
                    {
                        File.Delete(temporaryFile);
                    }
                }
                catch
                {
                }
            }
        }
    }

    public static string GetEffectiveLanguage(ApplicationSettings settings)
    {
        Validate(settings);

        // For "system", an installed culture of es-MX gives "es" and de-DE gives "en"; an explicit
        // "en" or "es" passes through unchanged.
        return settings.Language switch
        {
            "system"=>System.Globalization.CultureInfo.InstalledUICulture.TwoLetterISOLanguageName=="es"?"es":"en",
            _=>settings.Language
        };
    }

    private static void Validate(ApplicationSettings settings)
    {
        if(settings.SchemaVersion!=1)
        {
            throw new InvalidDataException("Unsupported settings version.");
        }

        if(settings.Language!="system"&&
           settings.Language!="en"&&
           settings.Language!="es")
        {
            throw new InvalidDataException("Unsupported language preference.");
        }
    }
}
