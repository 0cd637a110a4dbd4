using System.Globalization;
using Microsoft.Win32;

namespace ObvoTor.SuperPack.Core.History;

// As etapas do processo de otimização, na ordem certa.

public static class WorkflowProgress
{
    // Valores gravados em Registry/Processo (HKCU\Software\ObvoTor\SOLRITRASetup\Processo)
    private const string RegistryPath = @"Software\ObvoTor\SOLRITRASetup\Processo";

    public const int StepCount = 3;
    public static readonly string[] StepNames = { "Preparar o Windows", "Iniciar otimização", "Configurar BIOS" };

    private static bool _migrated;

    // Registros sem a marca "Layout" = "3" são do layout antigo: o valor de Etapa4 passa
    // para Etapa3, e Etapa4, Etapa5 e Resultado são apagados. Isto realinha o que já havia, uma vez só.
    private static void EnsureMigrated()
    {
        // The flag is set before the registry is touched, so a failed or inaccessible migration is
        // never retried in this process; Reset does not call it.
        if (_migrated) return;
        _migrated = true;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath, true);
            if (key is null || Convert.ToString(key.GetValue("Layout")) == "3") return;

            // Only a non-empty Etapa4 is carried over; Etapa3 is deleted first so an old-layout
            // Etapa3 never survives on its own.
            var viuSha = Convert.ToString(key.GetValue("Etapa4")) ?? string.Empty;
            key.DeleteValue("Etapa3", throwOnMissingValue: false);
            if (viuSha.Length > 0) key.SetValue("Etapa3", viuSha, RegistryValueKind.String);
            key.DeleteValue("Etapa4", throwOnMissingValue: false);
            key.DeleteValue("Etapa5", throwOnMissingValue: false);
            key.DeleteValue("Resultado", throwOnMissingValue: false);
            key.SetValue("Layout", "3", RegistryValueKind.String);
        }
        catch { }
    }

    public static void SaveStep(int index, string value)
    {
        EnsureMigrated();
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath)!;
            // Writing the mark on every save keeps a key created here from being migrated later as
            // if it were old.
            key.SetValue("Layout", "3", RegistryValueKind.String);      // registros sem marca são do layout antigo
            key.SetValue("Etapa" + (index + 1).ToString(CultureInfo.InvariantCulture), value, RegistryValueKind.String);
            key.SetValue("AtualizadoEm", DateTime.Now.ToString("s"), RegistryValueKind.String);
            // concluiu todas? marca o fim (pra Histórico pintar o total certo)
            bool todas = true;
            // FinalizadoEm is rewritten on every save once all three steps hold a non-blank value,
            // so it tracks the latest save, not the first completion.
            for (var i = 1; i <= StepCount; i++)
                if (string.IsNullOrWhiteSpace(Convert.ToString(key.GetValue("Etapa" + i.ToString(CultureInfo.InvariantCulture))))) todas = false;
            if (todas) key.SetValue("FinalizadoEm", DateTime.Now.ToString("s"), RegistryValueKind.String);
        }
        catch { /* registro inacessível: o guia segue sem histórico */ }
    }

    // Um valor avulso do processo (o teste de desempenho, as marcas do painel).
    public static string ReadValue(string name)
    {
        EnsureMigrated();
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            return key is null ? string.Empty : Convert.ToString(key.GetValue(name)) ?? string.Empty;
        }
        catch { return string.Empty; }
    }

    public static string GetStep(int index)
        => ReadValue("Etapa" + (index + 1).ToString(CultureInfo.InvariantCulture));

    public static bool IsStepDone(int index) => !string.IsNullOrWhiteSpace(GetStep(index));

    // Zera o progresso: apaga as etapas gravadas e as marcas de data.
    public static void Reset()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath)!;
            // Clears up to Etapa5 so values left by the old five-step layout go too; Layout is
            // kept, so no migration runs again.
            for (var i = 1; i <= 5; i++)
                key.DeleteValue("Etapa" + i.ToString(CultureInfo.InvariantCulture), throwOnMissingValue: false);
            key.DeleteValue("Resultado", throwOnMissingValue: false);
            key.DeleteValue("FinalizadoEm", throwOnMissingValue: false);
            key.DeleteValue("AtualizadoEm", throwOnMissingValue: false);
        }
        catch { /* registro inacessível: o guia segue do zero */ }
    }

    public static int FirstPendingIndex()
    {
        for (var i = 0; i < StepCount; i++)
            if (!IsStepDone(i)) return i;
        // -1 means all StepCount steps are done; callers must check it before indexing StepNames.
        return -1; // todas as etapas já estão salvas
    }

    public static int CompletedCount()
    {
        var done = 0;
        for (var i = 0; i < StepCount; i++)
            if (IsStepDone(i)) done++;
        return done;
    }
}
