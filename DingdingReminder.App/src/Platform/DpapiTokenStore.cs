/*
 * Saves a token string as UTF-8 bytes, encrypted with DPAPI for the current Windows user plus a
 * fixed entropy, in a file under local application data. Reading never throws: a missing or
 * unreadable file comes back as null.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using DingdingReminder.Core;

namespace DingdingReminder.App.Platform;

/// <summary>
/// access_token 用 DPAPI（CurrentUser）加密落盘。换机器/换系统用户就读不出来，
/// 不用让用户额外记口令。
/// </summary>
public sealed class DpapiTokenStore : ITokenStore
{
    /// <summary>
    /// Protect and Unprotect must use the same entropy bytes, so changing this string makes
    /// existing token files unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("dingding-reminder.v1");
    private static string TokenPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DingdingReminder", "token.bin");

    public string? Read()
    {
        try
        {
            if (!File.Exists(TokenPath)) return null;
            var cipher = File.ReadAllBytes(TokenPath);
            var plain = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch { return null; }  // 文件坏了 / 换机了 → 当作没登录
    }

    public void Write(string token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(TokenPath)!);
        var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropy, DataProtectionScope.CurrentUser);
        // Unlike Read, exceptions here reach the caller, and the whole file is overwritten.
        File.WriteAllBytes(TokenPath, cipher);
    }

    public void Clear()
    {
        try { if (File.Exists(TokenPath)) File.Delete(TokenPath); } catch { }
    }
}
