/*
 * Signs in, registers and signs out against the account service and turns its replies into an
 * immutable LauncherIdentityV1. Sign-in is two requests: POST session returns a token, then GET
 * profile with that token supplies the identity fields. Registration posts the credentials without
 * a session and then signs in with created set. Status codes map to fixed error strings, and
 * unexpected statuses carry the number, e.g. a 500 on register gives REGISTER_HTTP_500.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Velrivia.PilotLauncher;

/// <summary>
/// A signed-in session: the bearer token and the profile the server returned for it.
/// </summary>
internal sealed class LauncherIdentityV1
{
    /// <summary>
    /// Every value is set once here; the setters are private, so an identity never changes after
    /// construction.
    /// </summary>
    internal LauncherIdentityV1(string token, string login, string accountId, string profileId, bool selectedRealm, bool created, string nativeProfileId, long revision, long generation)
    {
        Token = token; Login = login; AccountId = accountId; ProfileId = profileId; SelectedRealm = selectedRealm;
        Created = created; NativeProfileId = nativeProfileId; Revision = revision; Generation = generation;
    }
    internal string Token { get; private set; }
    internal string Login { get; private set; }
    internal string AccountId { get; private set; }
    internal string ProfileId { get; private set; }
    internal bool SelectedRealm { get; private set; }
    internal bool Created { get; private set; }
    internal string NativeProfileId { get; private set; }
    internal long Revision { get; private set; }
    internal long Generation { get; private set; }
}

/// <summary>
/// Account calls over DeliveryHttps, whose route list allows exactly session, register and
/// profile. Failures travel as upper-case codes in IOException messages.
/// </summary>
internal static class LauncherIdentityClientV1
{
    /// <summary>
    /// 64 KiB, passed as the reply limit on every request.
    /// </summary>
    private const int ReplyLimit = 65536;

    /// <summary>
    /// Public sign-in always reports created as false.
    /// </summary>
    internal static LauncherIdentityV1 SignIn(string login, string password, bool selectedRealm)
    {
        return SignIn(login, password, selectedRealm, false);
    }

    /// <summary>
    /// The only local check is a non-empty login; a null password is sent as an empty string by
    /// Body.
    /// </summary>
    internal static LauncherIdentityV1 Register(string login, string password)
    {
        if (String.IsNullOrEmpty(login)) throw new IOException("LOGIN_REQUIRED");
        // Registration exists only in the selected realm and is sent without a session.
        DeliveryResponse reply = new DeliveryHttps(null, true).Request("POST", "/api/v1/register", Body(login, password), ReplyLimit);
        if (reply.Status == 409) throw new IOException("LOGIN_TAKEN");
        if (reply.Status != 200 && reply.Status != 201) throw new IOException("REGISTER_HTTP_" + reply.Status.ToString(CultureInfo.InvariantCulture));
        // A successful registration continues with a normal sign-in, so a sign-in failure after
        // registering still throws.
        return SignIn(login, password, true, true);
    }

    internal static void Logout(string token, bool selectedRealm)
    {
        // Without a token no request is sent.
        if (String.IsNullOrEmpty(token)) return;
        // The status is ignored: the session is over for this launcher either way.
        new DeliveryHttps(token, selectedRealm).Request("DELETE", "/api/v1/session", null, ReplyLimit);
    }

    private static LauncherIdentityV1 SignIn(string login, string password, bool selectedRealm, bool created)
    {
        if (String.IsNullOrEmpty(login)) throw new IOException("LOGIN_REQUIRED");
        // The session request carries no token; the credentials go in the JSON body.
        DeliveryResponse session = new DeliveryHttps(null, selectedRealm).Request("POST", "/api/v1/session", Body(login, password), ReplyLimit);
        if (session.Status == 401 || session.Status == 403) throw new IOException("LOGIN_REJECTED");
        if (session.Status != 200) throw new IOException("LOGIN_HTTP_" + session.Status.ToString(CultureInfo.InvariantCulture));
        // Text yields null when the key is missing or not a string.
        string token = Text(Parse(session), "token");
        // DeliveryHttps refuses a token that is not 43 URL-safe Base64 characters.
        DeliveryResponse profile = new DeliveryHttps(token, selectedRealm).Request("GET", "/api/v1/profile", null, ReplyLimit);
        if (profile.Status == 401 || profile.Status == 403) throw new IOException("LOGIN_REJECTED");
        if (profile.Status != 200) throw new IOException("PROFILE_HTTP_" + profile.Status.ToString(CultureInfo.InvariantCulture));
        Dictionary<string, object> map = Parse(profile);
        // The typed login is used when the profile omits it; a missing revision or generation
        // becomes 0.
        return new LauncherIdentityV1(token, Text(map, "login") ?? login, Text(map, "accountId"), Text(map, "profileId"), selectedRealm, created,
            Text(map, "nativeProfileId"), Number(map, "revision"), Number(map, "generation"));
    }

    private static byte[] Body(string login, string password)
    {
        return DeliveryContract.Utf8.GetBytes(DeliveryContract.Json.Serialize(new Dictionary<string, object> { { "login", login }, { "password", password ?? "" } }));
    }

    private static Dictionary<string, object> Parse(DeliveryResponse response)
    {
        Dictionary<string, object> map = null;
        // Invalid JSON or a top-level value that is not an object both end as LOGIN_REPLY.
        try { map = DeliveryContract.Json.DeserializeObject(DeliveryContract.Utf8.GetString(response.Bytes)) as Dictionary<string, object>; }
        catch (Exception) { }
        if (map == null) throw new IOException("LOGIN_REPLY");
        return map;
    }

    private static string Text(Dictionary<string, object> map, string key) { object value; return map.TryGetValue(key, out value) ? value as string : null; }

    /// <summary>
    /// A missing, null or unconvertible value gives 0; a numeric string such as "12" converts to
    /// 12, "abc" gives 0.
    /// </summary>
    private static long Number(Dictionary<string, object> map, string key)
    {
        object value;
        if (!map.TryGetValue(key, out value) || value == null) return 0;
        try { return Convert.ToInt64(value, CultureInfo.InvariantCulture); } catch (Exception) { return 0; }
    }
}
