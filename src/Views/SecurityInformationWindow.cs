/*
 * Builds a read-only report of one package's installer signature check, with every visible string
 * chosen in English or Spanish. The constructor fills the header texts, maps the result's status
 * string to a heading, colours that heading from the result's trust flags, and writes one labelled
 * block per detail into the text box. Text is picked once at construction, so a later language
 * change does not update an open window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValsaNex.Models;
using ValsaNex.Services;

namespace ValsaNex.Views
{
    public partial class SecurityInformationWindow : Window
    {
        public SecurityInformationWindow(CustomSoftwarePackage package, SignatureVerificationResult signature)
        {
            InitializeComponent();
            PageTitle.Text = Local("Software Security Information", "Informacion de seguridad del software");
            PackageName.Text = package.Name;
            CloseButton.Content = Local("Close", "Cerrar");
            SecurityNotice.Text = Local("A valid signature does not guarantee that software is malware-free.", "Una firma valida no garantiza que el software este libre de malware.");

            // Status strings outside the four listed, including null, fall to the not-verified
            // heading.
            SignatureStatus.Text = signature.Status switch
            {
                "Valid" => Local("VALID DIGITAL SIGNATURE", "FIRMA DIGITAL VALIDA"),
                "NotSigned" => Local("UNSIGNED INSTALLER", "INSTALADOR SIN FIRMA"),
                "HashMismatch" => Local("SIGNATURE HASH MISMATCH", "ERROR DE INTEGRIDAD DE FIRMA"),
                "NotTrusted" => Local("UNTRUSTED SIGNATURE", "FIRMA NO CONFIABLE"),
                _ => Local("SIGNATURE NOT VERIFIED", "FIRMA NO VERIFICADA")
            };

            // The colour comes from IsTrusted and IsUnsigned, not from Status, so heading text and
            // colour can disagree; IsTrusted wins if both flags are set.
            SignatureStatus.Foreground = signature.IsTrusted
                ? new SolidColorBrush(Color.FromRgb(112, 214, 164))
                : signature.IsUnsigned
                    ? new SolidColorBrush(Color.FromRgb(229, 188, 102))
                    : new SolidColorBrush(Color.FromRgb(239, 133, 133));

            // Thirteen AddDetail calls follow, so even a result with every field empty yields
            // thirteen label and "Unavailable" pairs.
            var builder = new System.Text.StringBuilder();
            AddDetail(builder, "Software", "Software", package.Name);
            AddDetail(builder, "Installer location", "Ubicacion del instalador", signature.FilePath);
            AddDetail(builder, "Signature status", "Estado de la firma", signature.Status);
            AddDetail(builder, "Certificate publisher", "Editor del certificado", signature.Publisher);
            AddDetail(builder, "Certificate subject", "Titular del certificado", signature.Subject);
            AddDetail(builder, "Certificate issuer", "Emisor del certificado", signature.Issuer);
            AddDetail(builder, "Certificate thumbprint", "Huella del certificado", signature.Thumbprint);
            AddDetail(builder, "Valid from", "Valido desde", signature.ValidFrom);
            AddDetail(builder, "Valid until", "Valido hasta", signature.ValidUntil);
            AddDetail(builder, "Timestamp certificate", "Certificado de sello de tiempo", signature.TimestampPublisher);
            AddDetail(builder, "Signature type", "Tipo de firma", signature.SignatureType);
            AddDetail(builder, "Stored SHA-256 reference", "Referencia SHA-256 guardada", package.SHA256);
            AddDetail(builder, "Windows verification message", "Mensaje de verificacion de Windows", signature.StatusMessage);
            DetailsBox.Text = builder.ToString();
        }

        private string Local(string en, string es)
        {
            // Only the exact code "es" selects Spanish; any other value, including null, gives
            // English.
            return LanguageService.CurrentLanguage == "es" ? es : en;
        }

        private void AddDetail(System.Text.StringBuilder builder, string en, string es, string value)
        {
            builder.AppendLine(Local(en, es) + ":");
            // Null, empty or whitespace-only values print the localized "Unavailable" instead of
            // an empty line.
            builder.AppendLine(string.IsNullOrWhiteSpace(value) ? Local("Unavailable", "No disponible") : value);
            // The empty line separates entries, e.g. "Valid from:", the value, then a gap.
            builder.AppendLine();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Wired to CloseButton's Click event in the XAML.
            Close();
        }
    }
}
