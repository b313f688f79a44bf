/*
 * Fixed licensing values: product ID, default API address and user-agent string.
 */
namespace QuadCrypt.Desktop.Licensing;

public static class LicenseConstants
{
    public const string ProductId = "quadcrypt";
    public const string DefaultApiUrl = "https://api.license-server.example";
    public const string UserAgent = "QuadCrypt/4.1";
}
