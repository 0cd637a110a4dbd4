using System.Runtime.InteropServices;
using ObvoTor.SuperPack.Core.Boost;
using ObvoTor.SuperPack.Core.Tweaks;

namespace ObvoTor.SuperPack.Core.Support;

/// <summary>
/// O resultado de mandar abrir a tela da BIOS. Começada é o reinício já programado, com a
/// mensagem do que o técnico precisa fazer; não começada é o motivo, sempre com a saída que
/// existe em vez de só o aviso.
/// </summary>
public sealed record FirmwareRestartResult(bool Started, string Message);

/// <summary>
/// Abre a tela da BIOS/UEFI com a opção do firmware nativa do Windows
/// (<c>shutdown.exe /r /fw</c>).
/// </summary>
/// <remarks>
/// Um PC com BIOS antiga (modo legado) é recusado antes de qualquer coisa, com o caminho para a
/// mesma tela pela tecla da placa-mãe; o firmware que recusa o pedido recebe o mesmo caminho.
/// </remarks>
public sealed class FirmwareRestart
{
    /// <summary>Segundos entre o pedido e o desligar de fato. A janela para cancelar é sempre esta.</summary>
    public const int DelaySeconds = 15;

    /// <summary>
    /// Como o Windows diz se está no firmware antigo (legado) ou no UEFI. Testável.
    /// </summary>
    public static Func<bool?> UefiProbe = RealUefi;

    /// <summary>Testável: nos testes o <c>shutdown.exe</c> de verdade nunca roda.</summary>
    public static Func<ICommandRunner> RunnerFactory = () => new RealCommandRunner();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFirmwareType(out int firmwareType);

    /// <summary>
    /// Returns null when the firmware type is unknown, when not on Windows, or when the call fails,
    /// and Restart still goes ahead in that case.
    /// </summary>
    private static bool? RealUefi()
    {
        try
        {
            // FirmwareTypeUefi é 2, FirmwareTypeBios é 1; o resto é desconhecido e cai em null.
            return OperatingSystem.IsWindows() && GetFirmwareType(out var type)
                ? type == 2 ? true : type == 1 ? false : null
                : null;
        }
        catch { return null; }
    }

    public FirmwareRestartResult Restart()
    {
        var uefi = UefiProbe();
        // Only a confirmed legacy BIOS is refused here; a null probe result still tries shutdown
        // and relies on the exit code.
        if (uefi == false)
            return new FirmwareRestartResult(false,
                "Este PC usa a BIOS antiga (modo legado), e o Windows não consegue abrir a tela da BIOS sozinho. Reinicie o PC e aperte logo no começo a tecla da sua placa-mãe (quase sempre Del ou F2).");

        // Os quinze segundos são a janela para cancelar.
        CommandResult r;
        try
        {
            // The 20000 ms limit covers only shutdown.exe scheduling the restart, not the 15 s
            // countdown before the PC goes down.
            r = RunnerFactory().Run("shutdown.exe", $"/r /fw /t {DelaySeconds} /c \"SuperPack: reiniciando para a tela da BIOS\"", 20000);
        }
        catch (Exception ex)
        {
            return new FirmwareRestartResult(false, "Não consegui pedir o reinício: " + ex.Message);
        }
        if (r.TimedOut)
            return new FirmwareRestartResult(false, "O Windows não respondeu ao pedido de reinício. Tente de novo.");
        if (r.ExitCode == 0)
            return new FirmwareRestartResult(true,
                $"O PC vai reiniciar em {DelaySeconds} segundos e abrir a tela da BIOS. Salve o que estiver aberto. Para cancelar, abra o PowerShell e digite: shutdown /a");

        // Código 203 é o firmware recusando o pedido do Windows: nada fecha.
        var output = (r.Output ?? "").Trim();
        // The refusal is detected by exit code or by text in the output, since the message can
        // come in English or name the /fw switch.
        if (r.ExitCode == 203 || output.Contains("/fw", StringComparison.OrdinalIgnoreCase)
            || output.Contains("environment option", StringComparison.OrdinalIgnoreCase))
            return new FirmwareRestartResult(false,
                "O firmware deste PC não aceita ser aberto pelo Windows. Reinicie o PC e aperte logo no começo a tecla da sua placa-mãe (quase sempre Del ou F2).");

        // O outro caminho de recusa: acesso negado, o SuperPack aberto sem administrador.
        if (r.ExitCode == 5 || output.Contains("denied", StringComparison.OrdinalIgnoreCase)
            || output.Contains("negado", StringComparison.OrdinalIgnoreCase))
            return new FirmwareRestartResult(false,
                "O Windows recusou: abra o SuperPack como administrador e tente de novo.");

        // Any other failure shows the raw code and output so the technician has something to
        // search for.
        return new FirmwareRestartResult(false,
            "O Windows não aceitou o pedido (código " + r.ExitCode + (output.Length > 0 ? ": " + output : "") + ").");
    }
}
