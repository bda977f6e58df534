/*
 * Finds the icon kept for a catalogue package in the icons folder of the application storage. A
 * package whose icon has not been stored gives an empty path.
 */
namespace ValsaNex.Services;

public static class SoftwareIconService
{
    public static string GetIconPath(string packageId)
    {
        if (string.IsNullOrWhiteSpace(packageId) || packageId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return "";

        string path = Path.Combine(ApplicationStorageService.IconsDirectory, packageId + ".png");
        return File.Exists(path) ? path : "";
    }
}
