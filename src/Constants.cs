/*
 * Holds the registry value names used under the per-user subkey, the key container name, the
 * session cookie name and the API and workspace endpoints. Endpoints without a leading slash
 * resolve beneath the versioned API base path. The auth paths, which start with a slash, are
 * requested against a workspace root.
 */
namespace Cytenia.SDK
{
    internal class Constants
    {
        internal const string RegTokenKey = "Token";
        internal const string RegEntropyKey = "Entropy";
        internal const string RegWorkspaceKey = "Workspace";
        internal const string RegSubKey = @"SOFTWARE\Cytenia";
        internal const string KeyContainerName = "CyteniaKeyStore";
        internal const string CookieTokenName = "access_token";
        internal const string RefreshEndpoint = "/auth/refresh";
        internal const string TokenRequestEndpoint = "/auth/session";
        internal const string WorkspacesEndpoint = "workspaces/name/";
        internal const string SearchAccountsEndpoint = "accounts";
        internal const string GetPasswordEndpoint = "accounts/:accountId/secrets?include=password";

        internal const string DefaultWorkspaceUrl = "https://app.cytenia.com";
        internal const string CyteniaAPIUrl = "https://api.cytenia.com/v1/";
    }
}
