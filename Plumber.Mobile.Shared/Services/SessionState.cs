/*
 * Keeps the sign-in session as separate Preferences strings. SignIn writes the LoginResult fields
 * under prefixed keys, the getters read them back on every access with empty defaults, and Clear
 * removes the prefixed keys. Nothing is cached, so a value written by SignIn shows at once in
 * IsSignedIn and the other getters.
 */
using Plumber.Infrastructure.Http;

namespace Plumber.Mobile.Shared.Services;

/// <summary>
/// The signed-in owner and the server address, kept in Preferences so they survive a restart.
/// </summary>
public static class SessionState
{
    private const string Prefix = "plumber.session.";

    public static string ServerUrl
    {
        // The server address key lies outside Prefix, which is why Clear never reaches it.
        get => Preferences.Get("plumber.serverUrl", string.Empty);
        set => Preferences.Set("plumber.serverUrl", value.Trim());
    }

    public static string Token => Preferences.Get(Prefix + "token", string.Empty);
    public static string DisplayName => Preferences.Get(Prefix + "displayName", string.Empty);
    public static string BusinessName => Preferences.Get(Prefix + "businessName", string.Empty);
    /// <summary>
    /// A missing or unparsable stored id reads as Guid.Empty instead of throwing; StoreId and
    /// BusinessId behave the same way.
    /// </summary>
    public static Guid UserId => Guid.TryParse(Preferences.Get(Prefix + "userId", string.Empty), out var id) ? id : Guid.Empty;
    public static Guid StoreId => Guid.TryParse(Preferences.Get(Prefix + "storeId", string.Empty), out var id) ? id : Guid.Empty;
    public static Guid BusinessId => Guid.TryParse(Preferences.Get(Prefix + "businessId", string.Empty), out var id) ? id : Guid.Empty;

    /// <summary>
    /// Only the token decides sign-in, so an empty token counts as signed out whatever the other
    /// keys hold.
    /// </summary>
    public static bool IsSignedIn => Token.Length > 0;

    public static void SignIn(LoginResult login)
    {
        Preferences.Set(Prefix + "token", login.Token);
        Preferences.Set(Prefix + "displayName", login.DisplayName);
        Preferences.Set(Prefix + "userId", login.UserId.ToString());
        Preferences.Set(Prefix + "storeId", login.StoreId.ToString());
        Preferences.Set(Prefix + "businessId", login.BusinessId.ToString());
    }

    /// <summary>Forgets the owner; the server address stays.</summary>
    public static void Clear()
    {
        foreach (var key in new[] { "token", "displayName", "businessName", "userId", "storeId", "businessId" })
            Preferences.Remove(Prefix + key);
    }
}
