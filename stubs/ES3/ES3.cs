// Stand-in for Easy Save 3 (ES3): key -> value save files stored as one AES-encrypted JSON object, written straight to disk (Location.File) or kept in memory per path until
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
    public ES3.EncryptionType encryptionType;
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
    public enum EncryptionType { AES }

    private const int IvLength = 16;

    // Location.Cache contents, by full file path.
    private static readonly Dictionary<string, JObject> CachedFiles = new Dictionary<string, JObject>();

    public static void Save<T>(string key, T value, ES3Settings settings)
    {
        string path = Path.GetFullPath(settings.path);
        JObject data = ReadData(path, settings) ?? new JObject();
        data[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
        if (settings.location == Location.Cache)
            CachedFiles[path] = data;
        else
            WriteFile(path, data, settings);
    }

    /// <summary>Throws FileNotFoundException for a missing file and KeyNotFoundException for a missing key.</summary>
    public static T Load<T>(string key, ES3Settings settings)
    {
        JObject data = ReadData(Path.GetFullPath(settings.path), settings) ?? throw new FileNotFoundException("ES3 file not found", settings.path);
        return data.TryGetValue(key, out JToken token) ? token.ToObject<T>() : throw new KeyNotFoundException($"Key \"{key}\" is not in {settings.path}");
    }

    /// <summary>A null filePath means settings.path; a missing file or key gives defaultValue.</summary>
    public static T Load<T>(string key, string filePath, T defaultValue, ES3Settings settings)
    {
        JObject data = ReadData(Path.GetFullPath(filePath ?? settings.path), settings);
        return data != null && data.TryGetValue(key, out JToken token) ? token.ToObject<T>() : defaultValue;
    }

    /// <summary>False when the file does not exist.</summary>
    public static bool KeyExists(string key, ES3Settings settings)
    {
        JObject data = ReadData(Path.GetFullPath(settings.path), settings);
        return data != null && data.ContainsKey(key);
    }

    /// <summary>Writes the cached contents of settings.path to disk and drops them from the cache.</summary>
    public static void StoreCachedFile(ES3Settings settings)
    {
        string path = Path.GetFullPath(settings.path);
        if (CachedFiles.Remove(path, out JObject cached))
            WriteFile(path, cached, settings);
    }

    // Cache settings see the cached contents first; null means there is no such file. A wrong
    // password fails in the decryption or in the JSON it gives.
    private static JObject ReadData(string path, ES3Settings settings)
    {
        if (settings.location == Location.Cache && CachedFiles.TryGetValue(path, out JObject cached))
            return cached;
        if (!File.Exists(path))
            return null;
        byte[] bytes = File.ReadAllBytes(path);
        using Aes aes = Aes.Create();
        aes.Key = DeriveKey(settings.encryptionPassword, bytes.AsSpan(0, IvLength).ToArray());
        bytes = aes.DecryptCbc(bytes.AsSpan(IvLength), bytes.AsSpan(0, IvLength), PaddingMode.PKCS7);
        return JObject.Parse(new UTF8Encoding(false, true).GetString(bytes));
    }

    // File layout: a random 16-byte IV, then AES-CBC/PKCS7 ciphertext. The IV is also the key's salt.
    private static void WriteFile(string path, JObject data, ES3Settings settings)
    {
        byte[] iv = RandomNumberGenerator.GetBytes(IvLength);
        using Aes aes = Aes.Create();
        aes.Key = DeriveKey(settings.encryptionPassword, iv);
        byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(data.ToString(Formatting.None)), iv, PaddingMode.PKCS7);
        byte[] bytes = new byte[IvLength + cipher.Length];
        iv.CopyTo(bytes, 0);
        cipher.CopyTo(bytes, IvLength);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, bytes);
    }

    private static byte[] DeriveKey(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password ?? ""), salt, 100, HashAlgorithmName.SHA256, 32);
}
