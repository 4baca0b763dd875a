using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;

public static class Util
{
    public static string getApp(string key)
    {
        return ConfigurationManager.AppSettings[key];
    }

    public static int GetInt(object value)
    {
        int result;
        int.TryParse(GetString(value), out result);
        return result;
    }

    public static string GetString(object value)
    {
        return value == null || value == DBNull.Value ? "" : value.ToString();
    }

    /// <summary>
    /// Deletes the log files under LogPath that were last written more than LogDays days ago.
    /// </summary>
    public static void DeleteLog()
    {
        if (!Directory.Exists(getApp("LogPath")))
        {
            return;
        }
        DateTime oldest = DateTime.Now.AddDays(-GetInt(getApp("LogDays")));
        foreach (string file in Directory.GetFiles(getApp("LogPath")))
        {
            if (File.GetLastWriteTime(file) < oldest)
            {
                File.Delete(file);
            }
        }
    }

    /// <summary>
    /// AES with a key and IV made from the EncryptKey setting, so the same text always gives the
    /// same Base64 result.
    /// </summary>
    public static string Encrypt(string clearText)
    {
        byte[] keyText = Encoding.UTF8.GetBytes(getApp("EncryptKey"));
        using (Aes aes = Aes.Create())
        using (SHA256 sha = SHA256.Create())
        using (MD5 md5 = MD5.Create())
        {
            aes.Key = sha.ComputeHash(keyText);
            aes.IV = md5.ComputeHash(keyText);
            byte[] clearBytes = Encoding.UTF8.GetBytes(clearText);
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                return Convert.ToBase64String(encryptor.TransformFinalBlock(clearBytes, 0, clearBytes.Length));
            }
        }
    }
}
