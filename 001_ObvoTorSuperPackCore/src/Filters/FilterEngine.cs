using System.Text.Json;

namespace ObvoTor.SuperPack.Core.Filters;

/// <summary>
/// O motor: aplica o filtro, reaplica se algo desfizer e restaura o original.
///
/// Guarda os dados ORIGINAIS, aplica, e devolve exatamente o que tinha. O estado
/// fica gravado em disco pra ser devolvido depois de um fechamento ou crash.
///
/// Dois níveis, por monitor:
///  - FLUIDEZ (rampa de gama): brilho, contraste e gama.
///  - SATURAÇÃO: pelo primeiro método que funcionar naquele monitor.
/// </summary>
public sealed class FilterEngine
{
    private readonly IDisplayColorDevice _dev;
    private readonly IReadOnlyList<ISaturationBackend> _backends;
    private readonly string _stateDir;
    private readonly object _lock = new();

    // estado do que NOSSO código mudou (chave = DeviceName do monitor)
    private readonly Dictionary<string, ushort[]> _origRamps = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The curve we last set per monitor; Reassert compares against it, and it is removed together
    /// with the original.
    /// </summary>
    private readonly Dictionary<string, ushort[]> _appliedRamps = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The saturation method that worked on each monitor, with its probe info; Info.Current is the
    /// level written back on restore.
    /// </summary>
    private readonly Dictionary<string, (ISaturationBackend B, DisplayTarget D, SaturationInfo Info)> _sats = new(StringComparer.OrdinalIgnoreCase);

    public FilterEngine(IDisplayColorDevice dev, IReadOnlyList<ISaturationBackend> backends, string? stateDir = null)
    {
        _dev = dev;
        _backends = backends;
        _stateDir = stateDir ?? Path.Combine(SolritraInfo.ProgramDataDir, "filtros");
    }

    /// <summary>Arquivo com o estado original, pra restaurar depois de um crash.</summary>
    public string StatePath => Path.Combine(_stateDir, "estado.json");

    public bool Active { get; private set; }
    public ColorFilter? Current { get; private set; }

    public IReadOnlyList<DisplayTarget> Displays() { lock (_lock) return _dev.Displays(); }

    /// <summary>Por monitor: o que ele tem e o que vai funcionar (pra UI mostrar).</summary>
    public List<DisplayMethod> Describe()
    {
        lock (_lock)
        {
            var list = new List<DisplayMethod>();
            foreach (var d in _dev.Displays())
            {
                // Picks the first method whose probe succeeds, the same order ApplyCore tries; a
                // throwing probe counts as no method.
                var b = _backends.FirstOrDefault(x => SafeProbe(x, d).HasValue);
                list.Add(new DisplayMethod
                {
                    Display = d,
                    HasSaturation = b != null,
                    Saturation = b?.Label ?? "sem método de saturação",
                    SaturationExclusive = b?.CoversExclusiveFullscreen == true,
                });
            }
            return list;
        }
    }

    /// <summary>Sonda o método de saturação sem deixar exceção do driver escapar.</summary>
    private static SaturationInfo? SafeProbe(ISaturationBackend b, DisplayTarget d)
    {
        try { return b.Probe(d); }
        catch { return null; }
    }

    /// <summary>
    /// Driver exceptions become a plain failure, so one bad method never aborts the loop over
    /// monitors.
    /// </summary>
    private static bool SafeSet(ISaturationBackend b, DisplayTarget d, int level)
    {
        try { return b.Set(d, level); }
        catch { return false; }
    }

    // -------------------------------------------------------------- aplicar

    public FilterReport Apply(ColorFilter filter, string? deviceName = null)
    {
        var r = ApplyCore(filter, deviceName);
        // Raised outside the lock so listeners can call back into the engine without waiting on
        // it.
        RaiseChanged();
        return r;
    }

    /// <summary>Qualquer mudança de estado sobe um evento (a tela e as teclas ouvem daqui).</summary>
    public event Action? Changed;
    /// <summary>
    /// A throwing listener must not turn a successful apply into a failure.
    /// </summary>
    private void RaiseChanged() { try { Changed?.Invoke(); } catch { } }

    private FilterReport ApplyCore(ColorFilter filter, string? deviceName)
    {
        lock (_lock)
        {
            // Works on a clamped copy so the caller's filter is never changed and Current never
            // aliases it.
            var f = filter.Clone().Clamp();
            // A neutral filter means no change at all, so it undoes everything instead of writing
            // an identity curve.
            if (f.IsNeutral) return ResetLocked();

            var report = new FilterReport();
            var displays = _dev.Displays().Where(d => deviceName == null ||
                string.Equals(d.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase)).ToList();
            if (displays.Count == 0) { report.Problems.Add("Não achei nenhuma tela ligada."); return report; }

            foreach (var d in displays)
            {
                // --- FLUIDEZ: gama por monitor (funciona em qualquer janela)
                if (f.NeedsRamp)
                {
                    // captura o original só da PRIMEIRA vez (é o dele que restauramos depois)
                    var capturedNow = false;
                    // The original is captured only once; a second apply must not record our own
                    // curve as the original.
                    if (!_origRamps.ContainsKey(d.DeviceName))
                    {
                        if (_dev.TryGetRamp(d, out var orig))
                        {
                            _origRamps[d.DeviceName] = orig;
                            capturedNow = true;
                        }
                        else
                        {
                            // Sem o original lido, não mexe: não teria como devolver
                            // a curva de verdade do monitor depois.
                            report.Problems.Add(d.Label + ": o Windows não deixou ler a curva de cor.");
                            continue; // não grava nada neste monitor
                        }
                        // Persisted before the curve changes, so a crash right after SetRamp still
                        // leaves the true original on disk.
                        Save();
                    }
                    var ramp = FilterMath.BuildRamp(f);
                    if (_dev.SetRamp(d, ramp))
                    {
                        _appliedRamps[d.DeviceName] = ramp; // registra o aplicado
                        report.Applied.Add(d.Label + ": brilho, contraste e gama");
                    }
                    else
                    {
                        report.Problems.Add(d.Label + ": o Windows recusou a curva de cor (HDR ligado ou outro programa controlando a cor?).");
                        // The capture is dropped only if it happened in this call; an original
                        // from an earlier call still protects an earlier curve.
                        if (capturedNow) { _origRamps.Remove(d.DeviceName); Save(); } // nunca gravamos nada nele
                    }
                }
                else RestoreRamp(d.DeviceName);

                // --- SATURAÇÃO: pelo primeiro método que aceitar
                var key = d.DeviceName;
                if (f.NeedsSaturation)
                {
                    if (_sats.TryGetValue(key, out var ex))
                    {
                        // Reuses the method that already worked, so the saved Info.Current stays
                        // the level from before our first change.
                        if (SafeSet(ex.B, d, FilterMath.LevelFor(f.Saturation, ex.Info))) report.Applied.Add(d.Label + ": saturação (" + ex.B.Label + ")");
                        else report.Problems.Add(d.Label + ": não consegui mudar a saturação.");
                    }
                    else
                    {
                        var found = false;
                        foreach (var b in _backends)
                        {
                            var info = SafeProbe(b, d);
                            if (!info.HasValue) continue;
                            // Saved as soon as a method succeeds, so a crash can restore that
                            // monitor's saturation.
                            if (SafeSet(b, d, FilterMath.LevelFor(f.Saturation, info.Value))) { _sats[key] = (b, d, info.Value); Save(); report.Applied.Add(d.Label + ": saturação (" + b.Label + ")"); found = true; break; }
                        }
                        if (!found) report.Problems.Add(d.Label + ": nenhum jeito de mudar a saturação funcionou nessa tela.");
                    }
                }
                else RestoreSaturation(key);
            }

            // Active means something is still held to be undone, not that every monitor accepted
            // the filter.
            Active = _origRamps.Count > 0 || _sats.Count > 0;
            Current = Active ? f : null;
            if (!Active) DeleteState();
            return report;
        }
    }

    public FilterReport Reset() { FilterReport r; lock (_lock) { r = ResetLocked(); } RaiseChanged(); return r; }

    private FilterReport ResetLocked()
    {
        var report = new FilterReport();
        foreach (var name in _origRamps.Keys.ToList())
            if (!RestoreRamp(name)) report.Problems.Add(name + ": não consegui devolver a curva de cor.");
        foreach (var key in _sats.Keys.ToList())
            if (!RestoreSaturation(key)) report.Problems.Add(key + ": não consegui devolver a saturação.");
        Active = false; Current = null;
        // The file is kept when any restore failed, so RestorePending can try again later.
        if (report.Ok) { DeleteState(); report.Applied.Add("Cores de volta ao normal"); }
        return report;
    }

    private bool RestoreRamp(string deviceName)
    {
        if (!_origRamps.TryGetValue(deviceName, out var orig)) return true;
        var d = _dev.Displays().FirstOrDefault(x => string.Equals(x.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase));
        // A monitor that is gone counts as restored, otherwise its entry would block every later
        // Reset.
        var ok = d == null || _dev.SetRamp(d, orig); // monitor sumiu → sai da lista sem erro
        if (ok) { _origRamps.Remove(deviceName); _appliedRamps.Remove(deviceName); Save(); }
        return ok;
    }

    private bool RestoreSaturation(string key)
    {
        if (!_sats.TryGetValue(key, out var s)) return true;
        // Uses the DisplayTarget stored at apply time, not a fresh lookup.
        var ok = SafeSet(s.B, s.D, s.Info.Current);
        if (ok) { _sats.Remove(key); Save(); }
        return ok;
    }

    // ------------------------------------------------------- guardião de fluidez

    /// <summary>
    /// Reaplica a fluidez se algum jogo (ou outro programa) trocou a rampa de cor.
    /// true se precisou reaplicar em algum monitor.
    /// </summary>
    public bool Reassert()
    {
        lock (_lock)
        {
            if (!Active) return false;
            var changed = false;
            foreach (var d in _dev.Displays())
            {
                if (!_appliedRamps.TryGetValue(d.DeviceName, out var applied)) continue;
                // Writes only when the current curve differs, so each tick costs one read unless
                // the curve was replaced.
                if (_dev.TryGetRamp(d, out var cur) && !FilterMath.SameRamp(cur, applied) && _dev.SetRamp(d, applied)) changed = true;
            }
            return changed;
        }
    }

    // ----------------------------------------------------- estado persistido

    private void Save()
    {
        try
        {
            // With nothing to undo, no file is left behind to trigger a false restore on the next
            // start.
            if (_origRamps.Count == 0 && _sats.Count == 0) { DeleteState(); return; }
            var st = new FilterState { FilterName = Current?.Name ?? "" };
            foreach (var kv in _origRamps)
            {
                // Each ushort is two bytes; a 768-entry ramp becomes 1536 bytes before Base64.
                var bytes = new byte[kv.Value.Length * 2];
                Buffer.BlockCopy(kv.Value, 0, bytes, 0, bytes.Length);
                st.Ramps.Add(new RampBackup { Device = kv.Key, Data = Convert.ToBase64String(bytes) });
            }
            foreach (var kv in _sats)
                st.Saturations.Add(new SaturationBackup { Backend = kv.Value.B.Name, Device = kv.Key,
                    Current = kv.Value.Info.Current, Min = kv.Value.Info.Min, Max = kv.Value.Info.Max });
            Directory.CreateDirectory(_stateDir);
            File.WriteAllText(StatePath, JsonSerializer.Serialize(st));
        }
        catch { }
    }

    private void DeleteState() { try { if (File.Exists(StatePath)) File.Delete(StatePath); } catch { } }

    /// <summary>Ficou estado de uma sessão anterior esperando ser restaurado?</summary>
    public bool HasPendingState => File.Exists(StatePath);

    /// <summary>Tenta devolver o original guardado. true se deu certo (ou não tinha nada);
    /// false deixa o arquivo pra próxima tentativa.</summary>
    public bool RestorePending()
    {
        lock (_lock)
        {
            if (!File.Exists(StatePath)) return true;
            FilterState? st;
            try { st = JsonSerializer.Deserialize<FilterState>(File.ReadAllText(StatePath)); } catch { st = null; }
            // An unreadable or empty file is deleted so it cannot block every start.
            if (st == null) { DeleteState(); return true; }

            var allOk = true;
            var displays = _dev.Displays();
            foreach (var r in st.Ramps)
            {
                var d = displays.FirstOrDefault(x => string.Equals(x.DeviceName, r.Device, StringComparison.OrdinalIgnoreCase));
                // Missing monitors are skipped and do not block deleting the file.
                if (d == null) continue;
                try
                {
                    var bytes = Convert.FromBase64String(r.Data);
                    var ramp = new ushort[bytes.Length / 2];
                    Buffer.BlockCopy(bytes, 0, ramp, 0, bytes.Length);
                    // Only a full 768-entry curve (256 each for red, green, blue) is written;
                    // other sizes are skipped without counting as failure.
                    if (ramp.Length == 768 && !_dev.SetRamp(d, ramp)) allOk = false;
                }
                catch { allOk = false; }
            }
            foreach (var s in st.Saturations)
            {
                var b = _backends.FirstOrDefault(x => x.Name == s.Backend);
                var d = displays.FirstOrDefault(x => string.Equals(x.DeviceName, s.Device, StringComparison.OrdinalIgnoreCase))
                        ?? new DisplayTarget(s.Device, "", "", "", false);
                if (b != null && !SafeSet(b, d, s.Current)) allOk = false;
            }
            // The in-memory state is cleared only on full success; a partial restore keeps the
            // file and state for a retry.
            if (allOk) { _origRamps.Clear(); _appliedRamps.Clear(); _sats.Clear(); Active = false; Current = null; DeleteState(); }
            return allOk;
        }
    }
}
