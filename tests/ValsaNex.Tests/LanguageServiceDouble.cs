// Test double for the WPF LanguageService: the linked sources read only CurrentLanguage.
namespace ValsaNex.Services;

public static class LanguageService
{
    public static string CurrentLanguage { get; set; } = "en";
}
