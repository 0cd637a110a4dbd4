namespace ObvoTor.SuperPack.Core.Technician;

public sealed partial class TechMemoryLoad
{
    private static readonly string[] PatternNames = { "zeros", "uns", "0xAA", "0x55", "endereço", "endereço invertido", "aleatório", "bit andando" };

    /// <summary>Conta as palavras e os bits que voltaram diferentes num bloco de 1 MiB e avisa; só os 20 primeiros
    /// eventos viram texto.</summary>
    private void Report(int idx, int pattern, Span<ulong> got, Span<ulong> exp, long mb)
    {
        long words = 0, bits = 0;
        for (int i = 0; i < got.Length; i++)
        {
            ulong diff = got[i] ^ exp[i];
            if (diff == 0) continue;
            words++;
            for (; diff != 0; diff &= diff - 1) bits++;
        }
        Interlocked.Add(ref _words, words);
        Interlocked.Add(ref _bits, bits);
        if (Interlocked.Increment(ref _errorEvents) <= 20)
            Details.Enqueue($"Memória, perto do MB {mb} (trabalhador {idx + 1}): {words} palavra(s) e {bits} bit(s) voltaram diferentes do padrão {PatternNames[pattern]}.");
        try { ErrorFound?.Invoke(); } catch { }
    }
}
