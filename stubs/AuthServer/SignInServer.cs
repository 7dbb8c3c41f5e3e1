// Stand-in for the app's sign-in server, which cannot be had here: an ASP.NET Core minimal API,
// bound to 127.0.0.1, that speaks what SessionService sends and reads and no more. Its RSA key is
// made at start; accounts come from accounts.json beside it. Sessions live in memory, written
// through to sessions.txt beside it, so that a session outlasts a restart of the stand-in as it
// outlasts one of the real server.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BelmeRen.AuthServer;

public static class SignInServer
{
    private const string CookieName = "belmeren_session";
    private const string CookieDomain = ".shop.example";

    public static WebApplication Create(string[] args)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        WebApplication app = builder.Build();

        RSA key = RSA.Create(2048);
        string keyId = Guid.NewGuid().ToString("N");
        string pem = key.ExportSubjectPublicKeyInfoPem();
        string signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(pem), HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1));
        var accounts = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "accounts.json")));
        string sessionsPath = Path.Combine(AppContext.BaseDirectory, "sessions.txt");
        var sessions = new HashSet<string>(File.Exists(sessionsPath) ? File.ReadAllLines(sessionsPath) : []);
        bool Change(Func<bool> change)
        {
            lock (sessions)
            {
                bool changed = change();
                File.WriteAllLines(sessionsPath, sessions);
                return changed;
            }
        }

        app.MapPost("/key/", () => Results.Json(new { pubkey = pem, enc_pubkey = signature, id = keyId }));

        // A login with "credential" opens a session; one with "session" checks that it is open.
        app.MapPost("/login/", async (HttpContext context) =>
        {
            IFormCollection form = await context.Request.ReadFormAsync();
            using Aes aes = OpenCryptosystem(form["cryptosystem"], key, keyId);
            if (aes == null)
            {
                return Error("unknown key");
            }
            string sessionId;
            if (form.ContainsKey("credential"))
            {
                JsonElement credential = JsonDocument.Parse(form["credential"].ToString()).RootElement;
                string username = Encoding.UTF8.GetString(Decrypt(aes, credential.GetProperty("username").GetString()));
                string password = Encoding.UTF8.GetString(Decrypt(aes, credential.GetProperty("password").GetString()));
                if (!accounts.TryGetValue(username, out string expected) || expected != password)
                {
                    return Error("wrong username or password");
                }
                sessionId = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                Change(() => sessions.Add(sessionId));
            }
            else
            {
                sessionId = SessionId(aes, form["session"]);
                lock (sessions)
                {
                    if (!sessions.Contains(sessionId))
                    {
                        return Error("unknown session");
                    }
                }
            }
            SetCookie(context, sessionId, DateTime.UtcNow.AddDays(30));
            byte[] id = Encoding.UTF8.GetBytes(sessionId);
            return Results.Json(new { status = 200, session_id = Convert.ToBase64String(aes.EncryptCbc(id, aes.IV)) });
        });

        app.MapPost("/logout/", async (HttpContext context) =>
        {
            IFormCollection form = await context.Request.ReadFormAsync();
            using Aes aes = OpenCryptosystem(form["cryptosystem"], key, keyId);
            if (aes == null)
            {
                return Error("unknown key");
            }
            string sessionId = SessionId(aes, form["session"]);
            if (!Change(() => sessions.Remove(sessionId)))
            {
                return Error("unknown session");
            }
            SetCookie(context, sessionId, DateTime.UnixEpoch);
            return Results.Json(new { status = 200 });
        });

        return app;
    }

    /// <summary>
    /// The app's AES key and IV, sent RSA-encrypted under the key named by id; null for another key.
    /// </summary>
    private static Aes OpenCryptosystem(string json, RSA key, string keyId)
    {
        JsonElement cryptosystem = JsonDocument.Parse(json).RootElement;
        if (cryptosystem.GetProperty("id").GetString() != keyId)
        {
            return null;
        }
        Aes aes = Aes.Create();
        aes.Key = key.Decrypt(cryptosystem.GetProperty("key").GetBytesFromBase64(), RSAEncryptionPadding.Pkcs1);
        aes.IV = key.Decrypt(cryptosystem.GetProperty("IV").GetBytesFromBase64(), RSAEncryptionPadding.Pkcs1);
        return aes;
    }

    private static byte[] Decrypt(Aes aes, string base64) => aes.DecryptCbc(Convert.FromBase64String(base64), aes.IV);

    private static string SessionId(Aes aes, string json) =>
        Encoding.UTF8.GetString(Decrypt(aes, JsonDocument.Parse(json).RootElement.GetProperty("session_id").GetString()));

    private static IResult Error(string message) => Results.Json(new { status = 400, error = message });

    /// <summary>
    /// In the form that the app's CookieService reads; an expiry in the past removes the cookie.
    /// </summary>
    private static void SetCookie(HttpContext context, string value, DateTime expires)
    {
        context.Response.Headers.Append("Set-Cookie",
            $"{CookieName}={value}; path=/; expires={expires.ToString("ddd, dd-MMM-yyyy HH:mm:ss", CultureInfo.InvariantCulture)} GMT; domain={CookieDomain}");
    }
}
