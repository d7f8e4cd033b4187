/*
 * Loads, saves and clears the hub token. When TokenStore.Keychain is set it runs the macOS
 * security tool against one generic-password item named by Account and Service; otherwise it
 * delegates to TokenStore's local storage at hub-token.bin under persistentDataPath and an editor
 * key. Every method catches all exceptions and logs a warning, returning null or false where it
 * has a result.
 */
using System;
using UnityEngine;

namespace DordaRia.Net
{
  /// <summary>
  /// The hub session token, kept with the same store the auth token uses.
  /// </summary>
  public static class HubTokenStore
  {
    const string Service = "GarlaNix";
    const string Account = "hub-token";
    const string EditorKey = "garlanix.hub.token";

    static string WinPath => System.IO.Path.Combine(Application.persistentDataPath, "hub-token.bin");

    public static string Load()
    {
      try
      {
        if (!TokenStore.Keychain) return TokenStore.LoadLocal(WinPath, EditorKey);
        var (code, output) = TokenStore.Run("/usr/bin/security",
          $"find-generic-password -a \"{Account}\" -s \"{Service}\" -w");
        // The -w flag prints only the secret. A nonzero exit, such as a missing item, or blank
        // output gives null.
        return code == 0 && output.Trim().Length > 0 ? output.Trim() : null;
      }
      catch (Exception e)
      {
        Debug.LogWarning("[Hub] token read failed: " + e.Message);
        return null;
      }
    }

    public static bool Save(string token)
    {
      try
      {
        if (!TokenStore.Keychain) return TokenStore.SaveLocal(WinPath, EditorKey, token);
        // -U updates an existing item instead of failing on a duplicate. Only exit code 0 counts
        // as saved.
        return TokenStore.Run("/usr/bin/security",
          $"add-generic-password -U -a \"{Account}\" -s \"{Service}\" -w \"{Quote(token)}\"").code == 0;
      }
      catch (Exception e)
      {
        Debug.LogWarning("[Hub] token save failed: " + e.Message);
        return false;
      }
    }

    /// <summary>
    /// Backslashes are escaped before quotes so the quote escapes are not doubled: a"b\ becomes
    /// a\"b\\. Null becomes an empty string.
    /// </summary>
    static string Quote(string value) =>
      (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");

    public static void Clear()
    {
      try
      {
        // The local store is cleared by saving null. The keychain delete's exit code is ignored,
        // so clearing a missing item is silent.
        if (!TokenStore.Keychain) TokenStore.SaveLocal(WinPath, EditorKey, null);
        else TokenStore.Run("/usr/bin/security",
          $"delete-generic-password -a \"{Account}\" -s \"{Service}\"");
      }
      catch (Exception e)
      {
        Debug.LogWarning("[Hub] token clear failed: " + e.Message);
      }
    }
  }
}
