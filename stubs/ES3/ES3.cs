// Stand-in for Easy Save 3 (ES3): key -> value save files stored as one JSON object, optionally
// AES-encrypted, written straight to disk (Location.File) or kept in memory per path until
// StoreCachedFile (Location.Cache).
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class ES3Settings
{
    public string path;
    public ES3.Location location = ES3.Location.File;
    public ES3.EncryptionType encryptionType = ES3.EncryptionType.None;
    public string encryptionPassword = "";

    public ES3Settings(string path, ES3.EncryptionType encryptionType, string encryptionPassword)
    {
        this.path = path;
        this.encryptionType = encryptionType;
        this.encryptionPassword = encryptionPassword;
    }

    public ES3Settings(ES3.Location location)
    {
        this.location = location;
    }
}

public static class ES3
{
    public enum Location { File, Cache }
    public enum EncryptionType { None, AES }

    private const int KeyDerivationIterations = 100;
    private const int IvLength = 16;

    private static readonly object Sync = new object();
    // Location.Cache contents, by full file path.
    private static readonly Dictionary<string, JObject> CachedFiles = new Dictionary<string, JObject>(StringComparer.Ordinal);
    private static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
    {
        DateParseHandling = DateParseHandling.None,
    });

    public static void Save<T>(string key, T value, ES3Settings settings)
    {
        if (key == null) throw new ArgumentNullException(nameof(key));
        string path = FullPath(settings);
        JToken token = value == null ? JValue.CreateNull() : JToken.FromObject(value, Serializer);
        lock (Sync)
        {
            if (settings.location == Location.Cache)
            {
                if (!CachedFiles.TryGetValue(path, out JObject cached))
                {
                    cached = File.Exists(path) ? ReadFile(path, settings) : new JObject();
                    CachedFiles[path] = cached;
                }
                cached[key] = token;
            }
            else
            {
                JObject data = File.Exists(path) ? ReadFile(path, settings) : new JObject();
                data[key] = token;
                WriteFile(path, data, settings);
            }
        }
    }

    /// <summary>Throws FileNotFoundException for a missing file and KeyNotFoundException for a missing key.</summary>
    public static T Load<T>(string key, ES3Settings settings)
    {
        if (key == null) throw new ArgumentNullException(nameof(key));
        lock (Sync)
        {
            JObject data = ReadData(FullPath(settings), settings)
                ?? throw new FileNotFoundException($"ES3 file not found: {settings.path}", settings.path);
            if (!data.TryGetValue(key, out JToken token))
                throw new KeyNotFoundException($"Key \"{key}\" was not found in ES3 file {settings.path}.");
            return token.ToObject<T>(Serializer);
        }
    }

    /// <summary>A null filePath means settings.path; a missing file or key gives defaultValue.</summary>
    public static T Load<T>(string key, string filePath, T defaultValue, ES3Settings settings)
    {
        if (key == null) throw new ArgumentNullException(nameof(key));
        if (settings == null) throw new ArgumentNullException(nameof(settings));
        if (filePath != null)
        {
            settings = new ES3Settings(filePath, settings.encryptionType, settings.encryptionPassword)
            {
                location = settings.location
            };
        }
        lock (Sync)
        {
            JObject data = ReadData(FullPath(settings), settings);
            if (data == null || !data.TryGetValue(key, out JToken token))
                return defaultValue;
            return token.ToObject<T>(Serializer);
        }
    }

    /// <summary>False when the file does not exist.</summary>
    public static bool KeyExists(string key, ES3Settings settings)
    {
        if (key == null) throw new ArgumentNullException(nameof(key));
        lock (Sync)
        {
            JObject data = ReadData(FullPath(settings), settings);
            return data != null && data.ContainsKey(key);
        }
    }

    /// <summary>Writes the cached contents of settings.path to disk and drops them from the cache.
    /// Does nothing when nothing is cached for that path.</summary>
    public static void StoreCachedFile(ES3Settings settings)
    {
        string path = FullPath(settings);
        lock (Sync)
        {
            if (!CachedFiles.TryGetValue(path, out JObject cached))
                return;
            WriteFile(path, cached, settings);
            CachedFiles.Remove(path);
        }
    }

    private static string FullPath(ES3Settings settings)
    {
        if (settings == null) throw new ArgumentNullException(nameof(settings));
        if (string.IsNullOrWhiteSpace(settings.path))
            throw new ArgumentException("ES3Settings.path is not set.", nameof(settings));
        return Path.GetFullPath(settings.path);
    }

    // Cache settings see the cached contents first; null means there is no such file.
    private static JObject ReadData(string path, ES3Settings settings)
    {
        if (settings.location == Location.Cache && CachedFiles.TryGetValue(path, out JObject cached))
            return cached;
        return File.Exists(path) ? ReadFile(path, settings) : null;
    }

    private static JObject ReadFile(string path, ES3Settings settings)
    {
        byte[] bytes = File.ReadAllBytes(path);
        string json;
        try
        {
            if (settings.encryptionType == EncryptionType.AES)
                bytes = Decrypt(bytes, settings.encryptionPassword);
            json = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes);
            if (json.Length > 0 && json[0] == '\uFEFF')
                json = json.Substring(1);
            if (string.IsNullOrWhiteSpace(json))
                return new JObject();
            using var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None };
            JToken root = JToken.ReadFrom(reader);
            if (reader.Read())
                throw new JsonReaderException("Unexpected content after the JSON object.");
            return root as JObject ?? throw new JsonReaderException("The file does not hold a JSON object.");
        }
        catch (Exception ex) when (ex is CryptographicException || ex is DecoderFallbackException || ex is JsonException)
        {
            string hint = settings.encryptionType == EncryptionType.AES ? " (wrong password or not encrypted?)" : "";
            throw new InvalidDataException($"Could not read ES3 file {path}{hint}: {ex.Message}", ex);
        }
    }

    private static void WriteFile(string path, JObject data, ES3Settings settings)
    {
        byte[] bytes = new UTF8Encoding(false).GetBytes(data.ToString(Formatting.None));
        if (settings.encryptionType == EncryptionType.AES)
            bytes = Encrypt(bytes, settings.encryptionPassword);
        string dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        File.WriteAllBytes(path, bytes);
    }

    // File layout: 16-byte random IV, then AES-CBC/PKCS7 ciphertext. The IV is also the PBKDF2 salt.
    private static byte[] Encrypt(byte[] plain, string password)
    {
        byte[] iv = RandomNumberGenerator.GetBytes(IvLength);
        using Aes aes = Aes.Create();
        aes.Key = DeriveKey(password, iv);
        byte[] cipher = aes.EncryptCbc(plain, iv, PaddingMode.PKCS7);
        byte[] result = new byte[IvLength + cipher.Length];
        iv.CopyTo(result, 0);
        cipher.CopyTo(result, IvLength);
        return result;
    }

    private static byte[] Decrypt(byte[] data, string password)
    {
        if (data.Length < IvLength + 16 || (data.Length - IvLength) % 16 != 0)
            throw new CryptographicException("The data is too short or not a whole number of AES blocks.");
        byte[] iv = data.AsSpan(0, IvLength).ToArray();
        using Aes aes = Aes.Create();
        aes.Key = DeriveKey(password, iv);
        return aes.DecryptCbc(data.AsSpan(IvLength), iv, PaddingMode.PKCS7);
    }

    private static byte[] DeriveKey(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password ?? ""), salt, KeyDerivationIterations, HashAlgorithmName.SHA256, 32);
}
