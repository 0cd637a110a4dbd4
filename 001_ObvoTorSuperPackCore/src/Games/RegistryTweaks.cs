/*
 * Puts the Windows registry behind IRegistryAccess; RealRegistry uses the 64-bit view of
 * LocalMachine or CurrentUser. Reads, listings and CanWrite swallow errors and return null, an
 * empty list or a boolean. Set and Delete try direct access first and, only for LocalMachine when
 * access is denied and SystemRegistryWriter is available, retry through it with a callback that
 * rereads the value to confirm the result, rethrowing the original exception when that retry
 * reports failure. RealCpuPriority forwards to PermanentGamePriorityManager.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;

namespace ObvoTor.SuperPack.Core.Games;

/// <summary>Acesso ao registro isolado para o teste enxergar.</summary>
public interface IRegistryAccess
{
    object? Get(RegHive hive, string path, string name);
    void Set(RegHive hive, string path, string name, RegKind kind, object value);
    void Delete(RegHive hive, string path, string name);

    IReadOnlyList<string> SubKeys(RegHive hive, string path);
    IReadOnlyList<string> ValueNames(RegHive hive, string path);
    void DeleteKeyTree(RegHive hive, string path);

    /// <summary>Vale para a chave e também para ela ainda não existir.</summary>
    bool CanWrite(RegHive hive, string path);

    /// <summary>Há como gravar com privilégio de sistema quando o acesso direto é negado.</summary>
    bool CanWriteAsSystem { get; }
}

public sealed class RealRegistry : IRegistryAccess
{
    /// <summary>
    /// Any hive other than LocalMachine maps to CurrentUser; Registry64 gives the same keys
    /// whatever the process bitness.
    /// </summary>
    private static RegistryKey Base(RegHive h) =>
        RegistryKey.OpenBaseKey(h == RegHive.LocalMachine ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Registry64);

    public object? Get(RegHive hive, string path, string name)
    {
        try
        {
            using var root = Base(hive);
            using var key = root.OpenSubKey(path);
            // Null when the key or value is absent or the read throws.
            return key?.GetValue(name);
        }
        catch { return null; }
    }

    public bool CanWriteAsSystem => SystemRegistryWriter.Available;

    public void Set(RegHive hive, string path, string name, RegKind kind, object value)
    {
        try { SetDirect(hive, path, name, kind, value); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException &&
            hive == RegHive.LocalMachine && SystemRegistryWriter.Available)
        {
            if (!SystemRegistryWriter.TrySet(path, name, kind, value, () => Same(Get(hive, path, name), kind, value)))
                throw;
        }
    }

    /// <summary>
    /// DWords are read back as int, so 4294967295 returns as -1: Convert.ToInt64 gives -1, which
    /// differs from 4294967295, but (uint) of it matches. That is why both forms are tried. Strings
    /// compare case-sensitively, and any other kind, such as Binary, is never Same.
    /// </summary>
    private static bool Same(object? now, RegKind kind, object value) =>
        now is not null && (kind == RegKind.DWord
            ? Convert.ToInt64(now) == (uint)Convert.ToUInt32(value) || (uint)Convert.ToInt64(now) == Convert.ToUInt32(value)
            : kind == RegKind.String && string.Equals(Convert.ToString(now), Convert.ToString(value), StringComparison.Ordinal));

    private void SetDirect(RegHive hive, string path, string name, RegKind kind, object value)
    {
        using var root = Base(hive);
        // CreateSubKey opens or creates the key; a null result becomes UnauthorizedAccessException
        // so Set's filter can catch it.
        using var key = root.CreateSubKey(path) ?? throw new UnauthorizedAccessException("sem permissão em " + path);
        // The cast keeps the bit pattern, so 4294967295 is stored as -1. Kinds other than DWord
        // and Binary are written as strings, with null becoming "".
        if (kind == RegKind.DWord) key.SetValue(name, (int)Convert.ToUInt32(value), RegistryValueKind.DWord);
        else if (kind == RegKind.Binary) key.SetValue(name, (byte[])value, RegistryValueKind.Binary);
        else key.SetValue(name, Convert.ToString(value) ?? "", RegistryValueKind.String);
    }

    public void DeleteKeyTree(RegHive hive, string path)
    {
        using var root = Base(hive);
        // A missing key is not an error.
        root.DeleteSubKeyTree(path, throwOnMissingSubKey: false);
    }

    public bool CanWrite(RegHive hive, string path)
    {
        try
        {
            using var root = Base(hive);
            var p = path;
            while (true)
            {
                // The exact key needs SetValue rights and each ancestor needs CreateSubKey rights,
                // since the key would have to be created under it. The first key that exists
                // decides. E.g. for "A\B\C" where only "A" exists, C and B open as null and the
                // answer depends on creating under A.
                using var key = root.OpenSubKey(p, p == path ? RegistryRights.SetValue : RegistryRights.CreateSubKey);
                if (key is not null) return true;
                var cut = p.LastIndexOf('\\');
                // No ancestor exists at all: treated as writable. Access denial returns false, and
                // any other exception returns true.
                if (cut < 0) return true;
                p = p[..cut];
            }
        }
        catch (UnauthorizedAccessException) { return false; }
        catch (System.Security.SecurityException) { return false; }
        catch { return true; }
    }

    public IReadOnlyList<string> SubKeys(RegHive hive, string path)
    {
        try
        {
            using var root = Base(hive);
            using var key = root.OpenSubKey(path);
            // A missing key gives an empty list.
            return key?.GetSubKeyNames() ?? Array.Empty<string>();
        }
        catch { return Array.Empty<string>(); }
    }

    public IReadOnlyList<string> ValueNames(RegHive hive, string path)
    {
        try
        {
            using var root = Base(hive);
            using var key = root.OpenSubKey(path);
            return key?.GetValueNames() ?? Array.Empty<string>();
        }
        catch { return Array.Empty<string>(); }
    }

    public void Delete(RegHive hive, string path, string name)
    {
        // Não existir já é o que se quer: é desfazer uma mudança que nunca precisou existir.
        try
        {
            using var root = Base(hive);
            using var key = root.OpenSubKey(path, writable: true);
            key?.DeleteValue(name, throwOnMissingValue: false);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException &&
            hive == RegHive.LocalMachine && SystemRegistryWriter.Available)
        {
            // The system write counts as done when the value now reads as null.
            if (!SystemRegistryWriter.TryDelete(path, name, () => Get(hive, path, name) is null))
                throw;
        }
    }
}

public sealed class RealCpuPriority : ICpuPriority
{
    /// <summary>
    /// Any state other than Disabled counts as on.
    /// </summary>
    public bool IsOn(string exePath) => PermanentGamePriorityManager.GetState(exePath) != PermanentPriorityState.Disabled;
    public bool Enable(string exePath, out string message) => PermanentGamePriorityManager.Enable(exePath, out message);
    public bool Disable(string exePath, out string message) => PermanentGamePriorityManager.Disable(exePath, out message);
}
