using System.Media;
using ObvoTor.SuperPack.Core.Benchmark;
using ObvoTor.SuperPack.Core.Clips;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>
/// O gravador de clipes do app: ajustes salvos, o <see cref="ClipEngine"/>, a galeria, os atalhos
/// globais, os avisos sonoros e o download do FFmpeg. Changed chega na thread da janela dona.
/// </summary>
public sealed class ClipService : IDisposable
{
    /// <summary>Cria o serviço de uma página aberta sem o do AppShell. Troca nos testes.</summary>
    public static Func<Control, ClipService> Factory = owner => new ClipService(owner);

    private readonly Control? _owner;
    private readonly ClipSettingsStore _store;
    private readonly FilterHotKey _clipKey, _recordKey;
    private SoundPlayer? _player;

    public ClipService(Control? owner = null, ClipSettingsStore? store = null, IClipHost? host = null, string? root = null)
    {
        _owner = owner;
        _store = store ?? new ClipSettingsStore();
        Settings = _store.Load();
        host ??= new RealClipHost();
        // Sem captura de som neste app: o motor grava só o vídeo.
        Engine = new ClipEngine(host, null, () => Settings, root: root);
        Engine.Changed += Raise;
        Library = new ClipLibrary(() => Settings.ResolvedOutputDir, host, FfmpegTools.Find);
        _clipKey = new FilterHotKey(new HotKey(), () => _ = SaveClipAsync());
        _recordKey = new FilterHotKey(new HotKey(), () => _ = ToggleRecordingAsync());
        RegisterKeys();
    }

    public event Action? Changed;

    public ClipEngine Engine { get; }
    public ClipLibrary Library { get; }
    public ClipSettings Settings { get; private set; }
    public bool FfmpegInstalled => FfmpegTools.Find() is not null;

    /// <summary>O jogo aberto pelo Modo de Jogo (nome e exe); null sem jogo.</summary>
    public string? GameName { get; set; }
    public string? GameExe { get; set; }

    public string? HotKeyProblem { get; private set; }
    /// <summary>O último aviso (clipe salvo, erro); null sem aviso.</summary>
    public string? Message { get; private set; }
    public bool MessageIsError { get; private set; }

    public bool Installing { get; private set; }
    public string InstallStage { get; private set; } = "";
    public double InstallFraction { get; private set; }

    /// <summary>"45s", "1min", "2min 30s".</summary>
    public static string FormatSeconds(double seconds)
    {
        var s = (int)Math.Round(seconds);
        return s < 60 ? s + "s" : s / 60 + "min" + (s % 60 > 0 ? " " + s % 60 + "s" : "");
    }

    /// <summary>Grava os ajustes e aplica os atalhos novos.</summary>
    public void Apply(ClipSettings settings)
    {
        _store.Save(settings);
        Settings = settings;
        RegisterKeys();
    }

    private void RegisterKeys()
    {
        var taken = new List<string>();
        if (!_clipKey.Register(Settings.ClipKey)) taken.Add(HotKeyText.Format(Settings.ClipKey));
        if (!_recordKey.Register(Settings.RecordKey)) taken.Add(HotKeyText.Format(Settings.RecordKey));
        HotKeyProblem = taken.Count == 0 ? null : "O atalho " + string.Join(" e ", taken) + " já está em uso por outro programa. Escolha outro.";
    }

    /// <summary>Enquanto um campo de atalho escuta a tecla, os atalhos não disparam.</summary>
    public void PauseKeys(bool paused)
    {
        _clipKey.Pause(paused);
        _recordKey.Pause(paused);
    }

    /// <summary>Liga a captura no jogo aberto pelo Modo de Jogo, ou na tela.</summary>
    public Task<bool> StartCaptureAsync()
    {
        Message = null;
        var game = GameExe is null ? null : ClipTargets.ForExe(GameExe, GameName ?? "Jogo");
        var target = ClipTargets.WithChosenMonitor(game ?? ClipTargets.PrimaryScreen(), Settings);
        return Task.Run(() => Engine.Start(target));
    }

    public Task StopCaptureAsync() => Task.Run(Engine.Stop);

    public async Task SaveClipAsync() => Report(await Task.Run(Engine.SaveClip), "Clipe salvo: ", ClipSound.Saved);

    /// <summary>Para a gravação em andamento, ou começa uma (ligando a captura antes, se preciso).</summary>
    public async Task ToggleRecordingAsync()
    {
        if (Engine.Recording)
        {
            Report(await Task.Run(Engine.StopRecording), "Gravação salva: ", ClipSound.RecordStop);
            return;
        }
        if (!Engine.Running && !await StartCaptureAsync()) return;
        var ok = Engine.StartRecording();
        Message = ok ? null : Engine.LastError;
        MessageIsError = !ok;
        Play(ok ? ClipSound.RecordStart : ClipSound.Error);
        Raise();
    }

    private void Report(ClipResult r, string okText, ClipSound sound)
    {
        Message = r.Ok ? okText + Path.GetFileName(r.Path) : r.Error;
        MessageIsError = !r.Ok;
        Play(r.Ok ? sound : ClipSound.Error);
        Raise();
    }

    /// <summary>Baixa o FFmpeg (installer null = o download padrão).</summary>
    public async Task InstallFfmpegAsync(FfmpegInstaller? installer)
    {
        Installing = true;
        Raise();
        var progress = new Progress<(string Status, double Fraction)>(p => { InstallStage = p.Status; InstallFraction = p.Fraction; Raise(); });
        var r = await (installer ?? new FfmpegInstaller()).InstallAsync(progress, CancellationToken.None);
        Installing = false;
        Message = r.Ok ? "Gravador instalado." : r.Error;
        MessageIsError = !r.Ok;
        Raise();
    }

    /// <summary>Toca o aviso de clipe salvo (amostra do ajuste "Tocar um som").</summary>
    public void PreviewSound() => Play(ClipSound.Saved, always: true);

    private void Play(ClipSound sound, bool always = false)
    {
        if (!always && !Settings.Sound) return;
        try
        {
            _player = new SoundPlayer(new MemoryStream(ClipSounds.Wav(sound)));
            _player.Play();
        }
        catch { /* sem saída de som: só o aviso na tela */ }
    }

    private void Raise()
    {
        if (_owner is { IsDisposed: false, IsHandleCreated: true, InvokeRequired: true })
        {
            try { _owner.BeginInvoke(new Action(() => Changed?.Invoke())); } catch { }
        }
        else Changed?.Invoke();
    }

    public void Dispose()
    {
        _clipKey.Dispose();
        _recordKey.Dispose();
        Engine.Dispose();
    }
}
