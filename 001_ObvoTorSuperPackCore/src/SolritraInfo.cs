using System.IO;
using System.Reflection;

namespace ObvoTor.SuperPack.Core;

/// <summary>Informações centrais da SOLRITRA: versão, nome do produto, caminho da chave de registro e pastas de trabalho.</summary>
public static class SolritraInfo
{
    public const string ProductName = "SuperPack Ultimate";
    public const string RegistryPath = @"SOFTWARE\ObvoTor\SOLRITRA Setup";

    /// <summary>
    /// Version uses only major.minor.build; when the assembly carries no version, "3.0.0" is
    /// reported instead.
    /// </summary>
    public static string Version
        => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "3.0.0";

    /// <summary>
    /// Machine-wide data lives under CommonApplicationData, shared by every user, not in a per-user
    /// profile.
    /// </summary>
    public static string ProgramDataDir
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SOLRITRA");

    public static string WorkDir => Path.Combine(ProgramDataDir, "work");
}
