using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using ObvoTor.SuperPack.Core.Games;

namespace ObvoTor.SuperPack.Core.Input;

/// <summary>Perfil de resposta de um jogo (guardado como inteiro em GameEntry.InputMode).</summary>
public enum InputProfile { Normal, Controller, MouseKeyboard, Manual }

public static class InputProfiles
{
    public static InputProfile Of(GameEntry game) =>
        Enum.IsDefined(typeof(InputProfile), game.InputMode) ? (InputProfile)game.InputMode : InputProfile.Normal;

    public static string Name(InputProfile p) => p switch
    {
        InputProfile.Controller => "Controle",
        InputProfile.MouseKeyboard => "Mouse e teclado",
        InputProfile.Manual => "Manual",
        _ => "Normal",
    };

    /// <summary>Ajustes de resposta (TweakCatalog) que o Modo de Jogo liga enquanto o jogo está aberto.</summary>
    public static string[] TweakIds(InputProfile p) => p switch
    {
        InputProfile.Controller => ["usb-suspend-off", "game-bar-button"],
        InputProfile.MouseKeyboard => ["mouse", "kbd-fast", "sticky-keys"],
        _ => [],
    };

    public static string Describe(InputProfile p) => p switch
    {
        InputProfile.Controller => "Para jogar de controle: com o jogo aberto, o USB não entra em economia de energia e o botão Xbox não abre a Barra de Jogos.",
        InputProfile.MouseKeyboard => "Para mouse e teclado: com o jogo aberto, mira sem aceleração do Windows, teclado mais rápido e sem teclas de aderência.",
        InputProfile.Manual => "O SuperPack não mexe na entrada deste jogo: vale o que você deixou ligado acima.",
        _ => "O jogo segue os ajustes de resposta gerais desta página.",
    };
}

/// <summary>Resultado da medição: taxa real de leituras do mouse ou do controle.</summary>
public sealed class InputRateResult
{
    public int Count { get; init; }
    public double Hz { get; init; }
    /// <summary>Leituras suficientes para a taxa valer.</summary>
    public bool Enough { get; init; }
    /// <summary>0 = baixa, 1 = razoável, 2 = boa.</summary>
    public int Level { get; init; }
    public string Summary { get; init; } = "";
    public string Advice { get; init; } = "";
}

public static class InputRateAnalysis
{
    private static readonly CultureInfo Br = new("pt-BR");

    /// <summary>Taxa pela mediana dos intervalos entre leituras (em ms), que ignora as pausas do movimento.</summary>
    public static InputRateResult Analyze(IReadOnlyList<double> stamps, bool controller)
    {
        var gaps = stamps.Zip(stamps.Skip(1), (a, b) => b - a).Where(g => g > 0).OrderBy(g => g).ToList();
        if (gaps.Count < 50)
            return new InputRateResult
            {
                Count = stamps.Count,
                Summary = $"poucas leituras ({stamps.Count})",
                Advice = controller ? "Mexa os direcionais e aperte os botões sem parar durante toda a medição." : "Mexa o mouse em círculos, sem parar, durante toda a medição.",
            };
        var hz = 1000 / gaps[gaps.Count / 2];
        int good = controller ? 500 : 900, ok = controller ? 200 : 450;
        var level = hz >= good ? 2 : hz >= ok ? 1 : 0;
        return new InputRateResult
        {
            Count = stamps.Count, Hz = hz, Enough = true, Level = level,
            Summary = $"{hz.ToString("0", Br)} Hz (uma leitura a cada {(1000 / hz).ToString("0.00", Br)} ms)",
            Advice = level == 2 ? "Taxa ótima: o sistema recebe cada movimento quase na hora."
                : controller ? "Use o controle no cabo USB: sem fio ou por Bluetooth a taxa cai e o atraso sobe."
                : "Aumente a taxa de polling (1000 Hz) no programa do mouse e ligue-o direto no PC, sem hub.",
        };
    }
}

/// <summary>Controle pelo XInput: acha o primeiro ligado e marca a hora de cada leitura nova.</summary>
public static class XInputSampler
{
    [StructLayout(LayoutKind.Sequential)]
    private struct State { public uint Packet; public ushort Buttons; public byte LT, RT; public short LX, LY, RX, RY; }

    [DllImport("xinput1_4.dll")] private static extern int XInputGetState(int user, out State state);

    /// <summary>Índice (0 a 3) do primeiro controle ligado; -1 sem controle (ou sem XInput).</summary>
    public static int FirstConnected()
    {
        try
        {
            for (var i = 0; i < 4; i++)
                if (XInputGetState(i, out _) == 0) return i;
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
        return -1;
    }

    /// <summary>Lê o controle a cada ~1 ms; uma leitura conta quando o número do pacote muda.</summary>
    public static List<double> Capture(int seconds, Action<int>? progress, CancellationToken ct)
    {
        var stamps = new List<double>();
        var pad = FirstConnected();
        if (pad < 0) return stamps;
        var clock = Stopwatch.StartNew();
        uint last = 0;
        while (clock.Elapsed.TotalSeconds < seconds && !ct.IsCancellationRequested)
        {
            if (XInputGetState(pad, out var s) != 0) break;   // controle desligado no meio
            if (s.Packet != last)
            {
                last = s.Packet;
                stamps.Add(clock.Elapsed.TotalMilliseconds);
                if (stamps.Count % 25 == 0) progress?.Invoke(stamps.Count);
            }
            Thread.Sleep(1);
        }
        return stamps;
    }
}
