using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace DordaRia.Net
{
    // The pet's link token, in the keychain beside the hub token (same service, its own account).
    public static class TokenStore
    {
        const string Service = "GarlaNix";
        const string Account = "pet-token";
        const string EditorKey = "garlanix.pet.token";

        static string WinPath => Path.Combine(Application.persistentDataPath, "pet-token.bin");

        // The keychain tool is only on macOS. Elsewhere the editor keeps a token in PlayerPrefs and
        // a player keeps it in a file under persistent data.
        public static bool Keychain => Application.platform == RuntimePlatform.OSXPlayer
            || Application.platform == RuntimePlatform.OSXEditor;

        // Runs a program (no shell) and returns its exit code and output; one hanging past 10 s
        // is killed and reported as -1.
        public static (int code, string output) Run(string exe, string args)
        {
            var info = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            using var p = Process.Start(info);
            var output = p.StandardOutput.ReadToEndAsync();
            p.StandardError.ReadToEndAsync();   // drained so a chatty program cannot block
            if (!p.WaitForExit(10000))
            {
                try { p.Kill(true); } catch (Exception) { }
                return (-1, "");
            }
            p.WaitForExit();
            return (p.ExitCode, output.Result);
        }

        // A nonzero exit or blank output both mean no token.
        public static string Load()
        {
            if (!Keychain) return LoadLocal(WinPath, EditorKey);
            var (code, output) = Security($"find-generic-password -a \"{Account}\" -s \"{Service}\" -w", "read");
            return code == 0 && output.Trim().Length > 0 ? output.Trim() : null;
        }

        // -U updates an entry that is already there. Backslashes are escaped before quotes.
        public static bool Save(string token)
        {
            if (!Keychain) return SaveLocal(WinPath, EditorKey, token);
            var quoted = (token ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
            return Security($"add-generic-password -U -a \"{Account}\" -s \"{Service}\" -w \"{quoted}\"", "save").code == 0;
        }

        // Nothing stored is not an error, so the exit code is ignored.
        public static void Clear()
        {
            if (!Keychain) SaveLocal(WinPath, EditorKey, null);
            else Security($"delete-generic-password -a \"{Account}\" -s \"{Service}\"", "clear");
        }

        // Blank means no token, as with the keychain; a null token is saved as blank.
        public static string LoadLocal(string file, string editorKey)
        {
            var token = Application.isEditor ? PlayerPrefs.GetString(editorKey, "")
                : File.Exists(file) ? File.ReadAllText(file) : "";
            return token.Trim().Length > 0 ? token.Trim() : null;
        }

        public static bool SaveLocal(string file, string editorKey, string token)
        {
            if (Application.isEditor)
            {
                PlayerPrefs.SetString(editorKey, token ?? "");
                PlayerPrefs.Save();
            }
            else
            {
                File.WriteAllText(file, token ?? "");
            }
            return true;
        }

        static (int code, string output) Security(string args, string what)
        {
            try { return Run("/usr/bin/security", args); }
            catch (Exception e)
            {
                Debug.LogWarning($"[Pet] token {what} failed: {e.Message}");
                return (-1, "");
            }
        }
    }
}
