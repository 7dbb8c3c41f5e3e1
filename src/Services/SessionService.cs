/*
 * Keeps one application-wide login session with a remote auth service and raises the
 * Authentication event after each login, resume or logout attempt that returns normally. Each
 * request first fetches a server RSA public key, which is accepted only if the signature in the
 * reply verifies under that same key. That key encrypts the key and IV of one AES instance that
 * lives as long as the service, and the AES pair in turn encrypts the user name, password or
 * session ID in the request. A successful login stores the session ID, re-encrypted by
 * CryptographyService, in a local file. The parameterless AuthenticateAsync later replays that
 * file, and UnauthenticateAsync sends it to log out and then deletes it.
 */
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace BelmeRen.Services
{
  public class SessionService
  {
    public class InvalidPublicKeyException : Exception
    {
      public InvalidPublicKeyException()
        : base()
      {
      }
    }

    public class Credential
    {
      [JsonPropertyName("username")]
      public string Username
      {
        get;
        set;
      }

      [JsonPropertyName("password")]
      public string Password
      {
        get;
        set;
      }
    }

    /// <summary>
    /// File under LocalApplicationData holding the base64 session ID; whether it exists decides
    /// what the parameterless AuthenticateAsync and UnauthenticateAsync do.
    /// </summary>
    private readonly string SESSION_FILENAME = "session";
    /// <summary>
    /// The environment variable overrides only this base address; the /key/, /login/ and /logout/
    /// paths are appended to it.
    /// </summary>
    private readonly string REQUEST_URL_BASE = Environment.GetEnvironmentVariable("BELMEREN_AUTH_URL") ?? "https://my.brivebex.co.jp/auth/app";
    private readonly string REQUEST_ORIGIN = "https://my.brivebex.co.jp";

    /// <summary>
    /// Reply of the key endpoint: a PEM public key, a base64 signature over that PEM text, and an
    /// ID sent back with each request encrypted under the key.
    /// </summary>
    private class Certificate
    {
      [JsonPropertyName("pubkey")]
      public string Key
      {
        get;
        set;
      }

      [JsonPropertyName("enc_pubkey")]
      public string Signature
      {
        get;
        set;
      }

      [JsonPropertyName("id")]
      public string ID
      {
        get;
        set;
      }
    }

    /// <summary>
    /// Sent with each request so the server can recover the AES key and IV; both arrays are
    /// RSA-encrypted and serialized by System.Text.Json as base64 strings.
    /// </summary>
    private class Cryptosystem
    {
      [JsonPropertyName("key")]
      public byte[] Key
      {
        get;
        set;
      }

      [JsonPropertyName("IV")]
      public byte[] IV
      {
        get;
        set;
      }

      [JsonPropertyName("id")]
      public string ID
      {
        get;
        set;
      }
    }

    private enum Status
    {
      OK = 200,
      Error = 400
    }

    /// <summary>
    /// Used both as the outgoing payload, where only ID is set, and as the parsed reply; a reply
    /// with no status leaves Status null, which every caller treats as failure.
    /// </summary>
    private class Session
    {
      [JsonPropertyName("session_id")]
      public string ID
      {
        get;
        set;
      }

      [JsonPropertyName("status")]
      public Status?
        Status
      {
        get;
        set;
      }

      [JsonPropertyName("error")]
      public string Error
      {
        get;
        set;
      }
    }

    /// <summary>
    /// Pairs the imported RSA key with the server's key ID; callers hold it in a using block, so
    /// the RSA object is disposed after the two Encrypt calls.
    /// </summary>
    private class Key
      : IDisposable
    {
      public RSA RSA { get; }

      public string ID { get; }

      public Key(RSA rsa_, string id_)
      {
        RSA = rsa_;
        ID = id_;
      }

      public void Dispose()
        => RSA?.Dispose();
    }

    private static SessionService _current;

    public bool Authenticated
    {
      get;
      private set;
    }
    public event EventHandler Authentication;

    /// <summary>
    /// Aes.Create generates a random key and IV once, and every request reuses that pair. The login
    /// reply's session ID is decrypted with the same pair, so it must not change between sending a
    /// login and reading its reply.
    /// </summary>
    private readonly Aes _aes = Aes.Create();
    private SessionService()
    {
      // configure AES instance
      _aes.Mode = CipherMode.CBC;
      _aes.Padding = PaddingMode.PKCS7;
    }
    /// <summary>
    /// Created lazily on first access; the private constructor leaves this as the only way to get
    /// an instance.
    /// </summary>
    public static SessionService Current
    {
      get
      {
        if (_current == null)
        {
          _current = new SessionService();
        }
        return _current;
      }
    }
    /// <summary>
    /// Returns true at once when already authenticated. With no session file it also returns true,
    /// without sending a request and without setting Authenticated. Otherwise the stored ID is
    /// replayed to /login/: status OK sets Authenticated, and any other status deletes the file, so
    /// the next call takes the no-file path.
    /// </summary>
    public async Task<bool> AuthenticateAsync()
    {
      bool result = false;
      if (Authenticated)
      {
        result = true;
      }
      else
      {
        // if session file exists
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), SESSION_FILENAME);
        if (!File.Exists(path))
        {
          result = true;
        }
        else
        {
          // initialize request
          Session session = new Session();

          // decrypt session ID
          byte[] session_id = Convert.FromBase64String(File.ReadAllText(path));
          // The file holds CryptographyService ciphertext; it becomes raw ID bytes again and is
          // then encrypted with the shared AES pair for transport.
          byte[] session_id_ = CryptographyService.Current.GetPlaintext(session_id);
          using (ICryptoTransform encryptor = _aes.CreateEncryptor())
          {
            session.ID = Convert.ToBase64String(encryptor.TransformFinalBlock(session_id_, 0, session_id_.Length));
          }

          // initialize cryptosystem
          Cryptosystem cryptosystem = new Cryptosystem();
          // HttpRequestException or InvalidPublicKeyException from fetching the key leaves this
          // method before Authentication is raised.
          using (Key key = await GetPublicKeyAsync())
          {
            cryptosystem.Key = key.RSA.Encrypt(_aes.Key, RSAEncryptionPadding.Pkcs1);
            cryptosystem.IV = key.RSA.Encrypt(_aes.IV, RSAEncryptionPadding.Pkcs1);
            cryptosystem.ID = key.ID;
          }

          FormUrlEncodedContent request_parameters = new FormUrlEncodedContent(
            new Dictionary<string, string>()
            {
              ["session"] = JsonSerializer.Serialize<Session>(session),
              ["cryptosystem"] = JsonSerializer.Serialize<Cryptosystem>(cryptosystem)
            });

          // post
          try
          {
            // use a fresh cookie container
            using HttpClientHandler handler = new HttpClientHandler();
            handler.CookieContainer = new CookieContainer();

            using HttpClient client = new HttpClient(handler);
            client.DefaultRequestHeaders.Add("Origin", REQUEST_ORIGIN);
            client.DefaultRequestHeaders.Add("User-Agent", Service._custom_user_agent);
            // EnsureSuccessStatusCode throws HttpRequestException for a non-2xx reply, and that
            // exception passes through unchanged. Any other failure, a timeout included, is
            // rethrown as HttpRequestException carrying only the message.
            HttpResponseMessage response = (await client.PostAsync(REQUEST_URL_BASE + @"/login/", request_parameters)).EnsureSuccessStatusCode();
            session = JsonSerializer.Deserialize<Session>(await response.Content.ReadAsStringAsync());
            await CookieService.SetCookiesAsync(response);
          }
          catch (HttpRequestException)
          {
            throw;
          }
          catch (Exception exception)
          {
            throw new HttpRequestException(exception.Message);
          }

          // validate session
          if (session.Status == Status.OK)
          {
            Authenticated = true;
            result = true;
          }
          else
          {
            // A reply without status OK, including one with no status at all, discards the stored
            // session so later calls do not replay it.
            File.Delete(path);
            Authenticated = false;
          }
        }
      }
      // Raised on success and on failure alike, so listeners must read Authenticated rather than
      // assume success.
      Authentication?.Invoke(this, EventArgs.Empty);
      return result;
    }
    /// <summary>
    /// Each credential field gets its own encryptor with the same key and IV, so each starts a
    /// fresh CBC chain. On status OK the returned session ID is decrypted, stored through
    /// CryptographyService, and Authenticated is set. Otherwise the session file and Authenticated
    /// stay as they were and the method returns false.
    /// </summary>
    public async Task<bool> AuthenticateAsync(Credential credential_)
    {
      bool result = false;

      // convert user name and password to internal representation
      byte[] username = Encoding.UTF8.GetBytes(credential_.Username),
             password = Encoding.UTF8.GetBytes(credential_.Password);
      Credential credential = new Credential();

      // encrypt user name
      using (ICryptoTransform encryptor = _aes.CreateEncryptor())
      {
        credential.Username = Convert.ToBase64String(encryptor.TransformFinalBlock(username, 0, username.Length));
      }
      // encrypt password
      using (ICryptoTransform encryptor = _aes.CreateEncryptor())
      {
        credential.Password = Convert.ToBase64String(encryptor.TransformFinalBlock(password, 0, password.Length));
      }

      // initialize cryptosystem
      Cryptosystem cryptosystem = new Cryptosystem();
      using (Key key = await GetPublicKeyAsync())
      {
        cryptosystem.Key = key.RSA.Encrypt(_aes.Key, RSAEncryptionPadding.Pkcs1);
        cryptosystem.IV = key.RSA.Encrypt(_aes.IV, RSAEncryptionPadding.Pkcs1);
        cryptosystem.ID = key.ID;
      }

      FormUrlEncodedContent request_parameters = new FormUrlEncodedContent(
          new Dictionary<string, string>()
          {
            ["credential"] = JsonSerializer.Serialize<Credential>(credential),
            ["cryptosystem"] = JsonSerializer.Serialize<Cryptosystem>(cryptosystem)
          });

      // post
      Session session = null;
      // Unlike the parameterless overload, this one swallows TaskCanceledException, which a
      // timeout raises. Session then stays null, the null-conditional check below fails, and the
      // method returns false.
      try
      {
        // use a fresh cookie container
        using HttpClientHandler handler = new HttpClientHandler();
        handler.CookieContainer = new CookieContainer();

        using HttpClient client = new HttpClient(handler);
        client.DefaultRequestHeaders.Add("Origin", REQUEST_ORIGIN);
        client.DefaultRequestHeaders.Add("User-Agent", Service._custom_user_agent);
        HttpResponseMessage response = (await client.PostAsync(REQUEST_URL_BASE + @"/login/", request_parameters)).EnsureSuccessStatusCode();
        session = JsonSerializer.Deserialize<Session>(await response.Content.ReadAsStringAsync());
        await CookieService.SetCookiesAsync(response);
      }
      catch (HttpRequestException)
      {
        throw;
      }
      catch (TaskCanceledException)
      {
      }
      catch (Exception exception)
      {
        throw new HttpRequestException(exception.Message);
      }

      // validate session
      if (session?.Status == Status.OK)
      {
        // decrypt session ID
        byte[] session_id = Convert.FromBase64String(session.ID);
        // The server returns the ID encrypted with the key and IV sent in this request, so
        // decryption depends on the same _aes state.
        using (ICryptoTransform decryptor = _aes.CreateDecryptor())
        {
          session_id = decryptor.TransformFinalBlock(session_id, 0, session_id.Length);
        }
        // encrypt session ID
        File.WriteAllText
        (
          Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), SESSION_FILENAME),
          Convert.ToBase64String(CryptographyService.Current.GetCiphertext(session_id))
        );
        Authenticated = true;
        result = true;
      }
      Authentication?.Invoke(this, EventArgs.Empty);
      return result;
    }
    /// <summary>
    /// Returns true only when the server confirms the logout. With no session file nothing is sent,
    /// Authenticated is unchanged and the result is false. When a file exists it is deleted and
    /// Authenticated cleared whatever status comes back.
    /// </summary>
    public async Task<bool> UnauthenticateAsync()
    {
      bool result = false;
      string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), SESSION_FILENAME);
      if (File.Exists(path))
      {
        // initialize request
        Session session = new Session();

        // decrypt session ID
        byte[] session_id = Convert.FromBase64String(File.ReadAllText(path));
        byte[] session_id_ = CryptographyService.Current.GetPlaintext(session_id);
        using (ICryptoTransform encryptor = _aes.CreateEncryptor())
        {
          session.ID = Convert.ToBase64String(encryptor.TransformFinalBlock(session_id_, 0, session_id_.Length));
        }

        // initialize cryptosystem
        Cryptosystem cryptosystem = new Cryptosystem();
        using (Key key = await GetPublicKeyAsync())
        {
          cryptosystem.Key = key.RSA.Encrypt(_aes.Key, RSAEncryptionPadding.Pkcs1);
          cryptosystem.IV = key.RSA.Encrypt(_aes.IV, RSAEncryptionPadding.Pkcs1);
          cryptosystem.ID = key.ID;
        }

        FormUrlEncodedContent request_parameters = new FormUrlEncodedContent(
          new Dictionary<string, string>()
          {
            ["session"] = JsonSerializer.Serialize<Session>(session),
            ["cryptosystem"] = JsonSerializer.Serialize<Cryptosystem>(cryptosystem)
          });

        // post
        try
        {
          // use a fresh cookie container
          using HttpClientHandler handler = new HttpClientHandler();
          handler.CookieContainer = new CookieContainer();
          
          using HttpClient client = new HttpClient(handler);
          client.DefaultRequestHeaders.Add("Origin", REQUEST_ORIGIN);
          client.DefaultRequestHeaders.Add("User-Agent", Service._custom_user_agent);
          HttpResponseMessage response = (await client.PostAsync(REQUEST_URL_BASE + @"/logout/", request_parameters)).EnsureSuccessStatusCode();
          session = JsonSerializer.Deserialize<Session>(await response.Content.ReadAsStringAsync());
          await CookieService.SetCookiesAsync(response);
        }
        catch (HttpRequestException)
        {
          throw;
        }
        catch (TaskCanceledException)
        {
        }
        catch (Exception exception)
        {
          throw new HttpRequestException(exception.Message);
        }

        // validate session
        if (session.Status == Status.OK)
        {
          File.Delete(path);
          Authenticated = false;
          result = true;
        }
        else
        {
          // Also reached after a swallowed cancellation, because session is then still the
          // outgoing object, whose Status is null.
          File.Delete(path);
          Authenticated = false;
        }
      }
      Authentication?.Invoke(this, EventArgs.Empty);
      return result;
    }

    /// <summary>
    /// Posts an empty form to /key/, imports the PEM public key from the reply, and verifies the
    /// reply's signature over the UTF-8 PEM text with that key, using SHA-512 and PKCS#1 padding. A
    /// verified key is returned and the caller disposes it. An unverified one is disposed here and
    /// reported with InvalidPublicKeyException.
    /// </summary>
    private async Task<Key> GetPublicKeyAsync()
    {
      Key result = null;

      // create RSA
      RSA rsa = RSA.Create();
      bool valid = false;
      try
      {
        Certificate certificate;
        using (HttpClient client = new HttpClient())
        {
          client.DefaultRequestHeaders.Add("Origin", REQUEST_ORIGIN);
          client.DefaultRequestHeaders.Add("User-Agent", Service._custom_user_agent);
          certificate = JsonSerializer.Deserialize<Certificate>(await (await client.PostAsync(REQUEST_URL_BASE + @"/key/", new FormUrlEncodedContent(new Dictionary<string, string>()))).EnsureSuccessStatusCode().Content.ReadAsStringAsync());
        }

        // parse and import public key
        rsa.ImportParameters(
          DotNetUtilities.ToRSAParameters(
            (RsaKeyParameters) new PemReader(new StringReader(certificate.Key)).ReadObject()));
        
        // validate public key
        using (SHA512 hasher = SHA512.Create())
        {
          valid = rsa.VerifyHash(hasher.ComputeHash(Encoding.UTF8.GetBytes(certificate.Key)), Convert.FromBase64String(certificate.Signature), HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);
        }

        // validate RSA and initialize key
        if (valid)
        {
          result = new Key(rsa, certificate.ID);
        }
      }
      catch (HttpRequestException)
      {
        throw;
      }
      catch (Exception exception)
      {
        // Timeouts and PEM, cast and JSON errors also surface here as HttpRequestException.
        throw new HttpRequestException(exception.Message);
      }

      // if invalid
      if (!valid)
      {
        rsa.Dispose();
        throw new InvalidPublicKeyException();
      }
      return result;
    }
  }
}
