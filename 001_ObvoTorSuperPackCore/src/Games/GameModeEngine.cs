using ObvoTor.SuperPack.Core.Input;
using ObvoTor.SuperPack.Core.Tweaks;

namespace ObvoTor.SuperPack.Core.Games;

/// <summary>Prioridade permanente da CPU de um .exe (PermanentGamePriorityManager).</summary>
public interface ICpuPriority
{
    bool IsOn(string exePath);
    bool Enable(string exePath, out string message);
    bool Disable(string exePath, out string message);
}

/// <summary>Para e sobe serviços do Windows (sc.exe).</summary>
public interface IServicePauser
{
    bool IsRunning(string name);
    bool Stop(string name);
    bool Start(string name);
}

/// <summary>Lê a memória e esvazia a lista de espera (standby).</summary>
public interface IMemoryCleaner
{
    MemoryState Read();
    bool PurgeStandby();
}

/// <summary>Programa aberto com janela que pode ser um jogo.</summary>
public sealed class OpenGameCandidate
{
    public string ExecutablePath { get; init; } = "";
    public string ProcessName { get; init; } = "";
    public string Name { get; init; } = "";
    public bool LikelyGame { get; init; }
}

/// <summary>
/// Aplica o Modo de Jogo enquanto um jogo da Biblioteca está aberto e desfaz quando ele fecha
/// (ou quando o modo é desligado). Cada partida vira um relatório no <see cref="GameModeLog"/>.
/// </summary>
public sealed class GameModeEngine(GameModeStore store, GameModeLog log, IProcessControl procs,
    IServicePauser services, IMemoryCleaner memory, WindowsGameMode? windows = null, Func<TweakEngine>? tweaks = null,
    Func<GameTweakEngine>? gameTweaks = null)
{
    /// <summary>Os ajustes de jogo que a página do modo lista: sem gravação, prioridade para o jogo e placa de vídeo.</summary>
    private static readonly string[] GameTweakIds = ["dvr", "foreground", "responsiveness", "mmcss-games", "gpu"];
    private readonly WindowsGameMode _win = windows ?? new WindowsGameMode();
    private readonly Func<TweakEngine> _tweaks = tweaks ?? (() => new TweakEngine());
    private readonly Func<GameTweakEngine> _gameTweaks = gameTweaks ?? (() => new GameTweakEngine());
    private readonly Dictionary<string, (SessionEntry S, List<Action> Undo)> _open = new();

    /// <summary>Jogo com o modo aplicado agora (null = nenhum).</summary>
    public string? Playing { get { lock (_open) return _open.Values.Select(x => x.S.Game).FirstOrDefault(); } }

    public void Started(GameEntry game)
    {
        lock (_open)
        {
            var cfg = store.Load();
            if (cfg.Active == ModeProfile.Normal || _open.ContainsKey(game.Id)) return;
            var s = new SessionEntry { Game = game.Name, Profile = "Jogo", Start = DateTime.Now };
            var undo = new List<Action>();
            // true = mudou, false = já estava certo; exceção = problema.
            void Step(string what, Func<bool> act)
            {
                try { (act() ? s.Applied : s.AlreadyOk).Add(what); }
                catch (Exception e) { s.Errors.Add(what + ": " + e.Message); }
            }
            void Tweak(string what, SystemTweak t) => Step(what, () =>
            {
                var te = _tweaks();
                if (te.GetStatus(t) == TweakStatus.On) return false;
                var r = te.Apply(t);
                if (!r.Ok) throw new InvalidOperationException(string.Join(" ", r.Errors));
                undo.Add(() => te.Revert(t));
                return true;
            });
            Step("Modo Jogo do Windows", () =>
            {
                if (_win.IsOn()) return false;
                _win.Set(true);
                undo.Add(() => _win.Set(false));
                return true;
            });
            // Ajustes de jogo (gravação, prioridade de GPU/CPU, placa de vídeo): só o que ainda não estava certo.
            var gt = _gameTweaks();
            foreach (var t in GameTweakIds.Select(GameTweakCatalog.ById))
                Step(t.Title, () =>
                {
                    if (gt.StateOf(t.Id, game) == TweakState.Active) return false;
                    gt.ApplyOne(t.Id, game);
                    undo.Add(() => gt.RevertOne(t.Id, game));
                    return true;
                });
            var running = procs.RunningExeNames();
            foreach (var app in cfg.AppsToClose.Where(a => !ModeProfiles.Protected.Contains(a) && running.Contains(a + ".exe")))
                Step("Programa fechado: " + app, () => procs.Close(app + ".exe") > 0 ? true : throw new InvalidOperationException("não fechou"));
            var exe = Path.GetFileName(game.ExePath);
            Step("Prioridade alta no jogo", () =>
            {
                if (procs.Prioritize(exe, true) == 0) throw new InvalidOperationException("o sistema não deixou mudar");
                undo.Add(() => procs.Prioritize(exe, false));
                return true;
            });
            Step("Memória livre para o jogo", () =>
            {
                // Só esvazia com cache em espera grande (1/4 da RAM) e pouca RAM livre (menos de 1/5).
                var m = memory.Read();
                if (m.TotalBytes == 0 || m.StandbyBytes < m.TotalBytes / 4 || m.FreeBytes > m.TotalBytes / 5) return false;
                return memory.PurgeStandby() ? true : throw new InvalidOperationException("o Windows não deixou esvaziar a memória em espera");
            });
            foreach (var svc in GameServiceList.Pausable)
                Step("Serviço em pausa: " + svc.Title, () =>
                {
                    if (!services.IsRunning(svc.Name)) return false;
                    if (!services.Stop(svc.Name)) throw new InvalidOperationException("não parou");
                    undo.Add(() => services.Start(svc.Name));
                    return true;
                });
            Tweak("Plano de energia SOLRITRA", TweakCatalog.ById("power-plan"));
            // O perfil de resposta do jogo (aba Resposta) entra junto e sai quando ele fecha.
            foreach (var t in InputProfiles.TweakIds(InputProfiles.Of(game)).Select(TweakCatalog.ById))
                Tweak("Resposta: " + t.Title, t);
            _open[game.Id] = (s, undo);
            log.Save(s);
        }
    }

    public void Ended(GameEntry game)
    {
        lock (_open)
            if (_open.TryGetValue(game.Id, out var x)) { _open.Remove(game.Id); Finish(x); }
    }

    /// <summary>Modo desligado no meio da partida: desfaz tudo agora.</summary>
    public void EndAll()
    {
        lock (_open)
        {
            foreach (var x in _open.Values) Finish(x);
            _open.Clear();
        }
    }

    private void Finish((SessionEntry S, List<Action> Undo) x)
    {
        // Desfaz na ordem inversa do que foi feito.
        for (var i = x.Undo.Count - 1; i >= 0; i--)
            try { x.Undo[i](); } catch (Exception e) { x.S.Errors.Add("Ao desfazer: " + e.Message); }
        x.S.End = DateTime.Now;
        log.Save(x.S);
    }
}
