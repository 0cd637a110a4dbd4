/*
 * Synthesizes short mono WAV cues for clip events and caches them. Notes maps each sound to tones,
 * each given as a frequency and an onset spacing. Wav mixes those tones into one sample buffer,
 * trims the silent tail, then normalizes and soft-clips it. It wraps the 16-bit samples in a RIFF
 * header and caches the bytes per sound.
 */
using System.IO;

namespace ObvoTor.SuperPack.Core.Clips;

/// <summary>WAVs curtos gerados na hora (uma nota senoidal com dois sobretons e decaimento) para os avisos dos clipes.</summary>
public static class ClipSounds
{
    private const int Rate = 44100;
    private static readonly Dictionary<ClipSound, byte[]> Cache = new();

    public static (double Hz, int Ms)[] Notes(ClipSound s) => s switch
    {
        ClipSound.Saved => new[] { (1568.0, 400) },
        ClipSound.Error => new[] { (392.0, 190), (293.7, 380) },
        ClipSound.RecordStart => new[] { (2093.0, 400) },
        _ => new[] { (1175.0, 400) },
    };

    public static byte[] Wav(ClipSound s)
    {
        // A cache hit returns the same array on every call.
        lock (Cache) { if (Cache.TryGetValue(s, out var c)) return c; }
        var soft = s == ClipSound.Error;
        var notes = Notes(s);
        // The buffer adds the note spacings to a quarter second, plus another half second. For
        // Saved that is 11025 + 17640 + 22050 = 50715 samples.
        var tail = 11025; foreach (var (_, ms) in notes) tail += Rate * ms / 1000;
        var len = tail + 22050;
        var samp = new double[len];
        var at = 0;
        foreach (var (f, ms) in notes)
        {
            var decay = soft ? 5.5 : 10.0;
            // Each note rings for up to 0.9 s whatever its ms. The ms value only sets where the
            // next note starts, so Error's two notes overlap and add together.
            var n = Math.Min(samp.Length - at, Rate * 9 / 10);
            for (var i = 0; i < n; i++)
            {
                var t = i / (double)Rate;
                var env = Math.Min(1, t / 0.004);
                var v = Math.Sin(2 * Math.PI * f * t) * Math.Exp(-t * decay)
                    + 0.3 * Math.Sin(2 * Math.PI * f * 2 * t) * Math.Exp(-t * decay * 1.8)
                    + 0.08 * Math.Sin(2 * Math.PI * f * 3 * t) * Math.Exp(-t * decay * 3);
                samp[at + i] += v * env;
            }
            at += Rate * ms / 1000;
        }
        // Trailing samples below 0.002 are cut away before the 20 ms margin is added back.
        var total = samp.Length;
        while (total > 1 && Math.Abs(samp[total - 1]) < 0.002) total--;
        total = Math.Min(samp.Length, total + 882); // 20 ms depois do último som: sem corte seco
        var peak = 0.0;
        for (var i = 0; i < total; i++) peak = Math.Max(peak, Math.Abs(samp[i]));
        var limit = soft ? 0.85 : 0.68; // ~ -3,4 dBFS nos avisos; o erro fica em ~ -1,4 dBFS
        // The peak is scaled to 0.9. Tanh divided by tanh(1.15) then maps that peak to about 0.95
        // of limit before conversion to 16-bit.
        var gain = peak > 0 ? 0.9 / peak : 1.0;
        var shorts = new List<short>(total);
        for (var i = 0; i < total; i++)
        {
            var fade = i > total - 882 ? Math.Max(0, (total - i) / 882.0) : 1.0;
            shorts.Add((short)(Math.Tanh(samp[i] * gain * 1.15) / Math.Tanh(1.15) * limit * fade * 32767));
        }
        using var ms2 = new MemoryStream();
        using (var bw = new BinaryWriter(ms2))
        {
            var dataLen = shorts.Count * 2;
            // Standard 44-byte header: the RIFF size is 36 plus the data length, and the fmt chunk
            // declares PCM, one channel, 44100 Hz, 2-byte blocks and 16 bits.
            bw.Write(new[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F' }); bw.Write(36 + dataLen);
            bw.Write(new[] { (byte)'W', (byte)'A', (byte)'V', (byte)'E', (byte)'f', (byte)'m', (byte)'t', (byte)' ' });
            bw.Write(16); bw.Write((short)1); bw.Write((short)1); bw.Write(Rate); bw.Write(Rate * 2); bw.Write((short)2); bw.Write((short)16);
            bw.Write(new[] { (byte)'d', (byte)'a', (byte)'t', (byte)'a' }); bw.Write(dataLen);
            foreach (var v in shorts) bw.Write(v);
        }
        var bytes = ms2.ToArray();
        lock (Cache) Cache[s] = bytes;
        return bytes;
    }
}
