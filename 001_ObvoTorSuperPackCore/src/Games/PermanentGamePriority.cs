namespace ObvoTor.SuperPack.Core.Games;

/// <summary>Prioridade da CPU que o Windows dá ao .exe sempre que ele abre.</summary>
public enum PermanentPriorityState { Disabled, Enabled, Other }

/// <summary>
/// Prioridade alta permanente por .exe: PerfOptions\CpuPriorityClass = 3 (alta) nas opções de
/// execução da imagem (IFEO). Vale a cada vez que o jogo abre, com ou sem o SuperPack aberto.
/// </summary>
public static class PermanentGamePriorityManager
{
    private const string Ifeo = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\";
    private const string Value = "CpuPriorityClass";
    private const uint High = 3;

    /// <summary>Registro usado. Trocável para teste.</summary>
    public static Func<IRegistryAccess> Registry = () => new RealRegistry();

    private static string Key(string exePath) => Ifeo + Path.GetFileName(exePath.Trim().Trim('"')) + @"\PerfOptions";

    public static PermanentPriorityState GetState(string exePath)
    {
        var v = Registry().Get(RegHive.LocalMachine, Key(exePath), Value);
        if (v is null) return PermanentPriorityState.Disabled;
        try { return Convert.ToUInt32(v) == High ? PermanentPriorityState.Enabled : PermanentPriorityState.Other; }
        catch { return PermanentPriorityState.Other; }
    }

    public static bool Enable(string exePath, out string message) => Change(exePath, true, out message);

    public static bool Disable(string exePath, out string message) => Change(exePath, false, out message);

    private static bool Change(string exePath, bool on, out string message)
    {
        var exe = Path.GetFileName(exePath.Trim().Trim('"'));
        if (exe.Length == 0) { message = "Este jogo não tem um programa (.exe) conhecido."; return false; }
        try
        {
            if (on) Registry().Set(RegHive.LocalMachine, Key(exePath), Value, RegKind.DWord, High);
            else Registry().Delete(RegHive.LocalMachine, Key(exePath), Value);
            message = on ? "Prioridade alta permanente ligada para " + exe + "." : "Prioridade de " + exe + " de volta ao normal.";
            return true;
        }
        catch (Exception e)
        {
            message = "Não consegui mudar a prioridade de " + exe + (e is UnauthorizedAccessException ? ": abra o SuperPack como administrador." : ": " + e.Message);
            return false;
        }
    }
}
