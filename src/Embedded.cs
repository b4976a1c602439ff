/*
 * Finds the per-user data folder and decrypts AES-encrypted assembly resources, writing them under
 * that folder or returning their text as lines. Get prefers a file already on disk, Extract writes
 * the decrypted bytes, and both return null when a resource is missing or cannot be decrypted.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// AES-encrypted assets compiled into the exe as resources, decrypted on demand
/// onto disk or into memory.
/// </summary>
internal static class Embedded
{
    public static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SharkOnline");

    public static string DataPath(params string[] parts)
    {
        // DataPath("assets", "a.jpg") gives <LocalAppData>\SharkOnline\assets\a.jpg and creates
        // the assets folder, ignoring a failure to create it.
        string path = Path.Combine(new[] { DataDir }.Concat(parts).ToArray());
        try { Directory.CreateDirectory(Path.GetDirectoryName(path)); } catch { }
        return path;
    }

    // The AES key is the SHA-256 hash of this passphrase.
    private static readonly byte[] Key = Sha256(Encoding.UTF8.GetBytes("<ASSET_KEY_PASSPHRASE>"));

    private static byte[] Sha256(byte[] b) { using (SHA256 sha = SHA256.Create()) return sha.ComputeHash(b); }

    /// <summary>
    /// Each resource is laid out as a 16-byte IV followed by AES-CBC ciphertext with PKCS7 padding;
    /// a missing resource, a blob under 16 bytes or any decryption error, such as bad padding,
    /// returns null.
    /// </summary>
    private static byte[] Decrypt(string name)
    {
        try
        {
            byte[] blob;
            using (Stream st = typeof(Embedded).Assembly.GetManifestResourceStream(name))
            {
                if (st == null) return null;
                using (MemoryStream ms = new MemoryStream()) { st.CopyTo(ms); blob = ms.ToArray(); }
            }
            if (blob.Length < 16) return null;
            using (Aes aes = Aes.Create())
            {
                aes.Key = Key;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                byte[] iv = new byte[16];
                Array.Copy(blob, 0, iv, 0, 16);
                aes.IV = iv;
                using (ICryptoTransform dec = aes.CreateDecryptor())
                    return dec.TransformFinalBlock(blob, 16, blob.Length - 16);
            }
        }
        catch { return null; }
    }

    /// <summary>Decrypts to %LocalAppData%\SharkOnline\&lt;sub&gt;\&lt;name&gt;; the file is rewritten only when its size differs.</summary>
    public static string Extract(string name, string sub)
    {
        try
        {
            byte[] data = Decrypt(name);
            if (data == null) return null;
            string target = DataPath(sub, name);
            if (!File.Exists(target) || new FileInfo(target).Length != data.Length)
            {
                // Writing to a .tmp file first means a failed write does not destroy the existing
                // target before the new bytes are complete.
                string tmp = target + ".tmp";
                File.WriteAllBytes(tmp, data);
                if (File.Exists(target)) File.Delete(target);
                File.Move(tmp, target);
            }
            return target;
        }
        catch { return null; }
    }

    /// <summary>A file already on disk wins over the embedded copy.</summary>
    public static string Get(string name, string sub)
    {
        // Unlike DataPath, this does not create the folder; it only checks whether the file is
        // already there.
        string onDisk = Path.Combine(DataDir, sub, name);
        if (File.Exists(onDisk)) return onDisk;
        return Extract(name, sub);
    }

    public static string[] Lines(string name)
    {
        byte[] data = Decrypt(name);
        if (data == null) return null;
        // Splitting on LF alone leaves a trailing CR on each line of CRLF text, and a final
        // newline produces an empty last entry.
        return Encoding.UTF8.GetString(data).Split('\n');
    }
}
