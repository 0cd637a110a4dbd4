using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ObvoTor.SuperPack.Core.Boost;

namespace ObvoTor.SuperPack.Core.Tweaks;

/// <summary>
/// Importa o perfil global "SOLRITRA" no driver NVIDIA com o Nvidia Profile Inspector. Antes, copia
/// o banco de perfis do driver; ao desligar, devolve essa cópia. A versão que mantém o G-SYNC
/// tira esses campos do perfil antes de importar.
/// </summary>
public sealed class NvidiaProfileTweak : CommandTweak
{
    private const string Exe = @"Nvidia Profile Inspector/nvidiaProfileInspector.exe";
    private const string Nip = @"Nvidia Profile Inspector/solritra.nip";

    // Os arquivos que um import grava. Tudo que eles mesmos guardam volta no revert.
    private static readonly string[] Db = ["nvdrsdb0.bin", "nvdrsdb1.bin"];

    // Os campos que a versão que mantém o G-SYNC tira do perfil antes de importar.
    public static readonly uint[] GsyncSettingIds = [279476686U, 279476687U, 11041231U, 5912412U];

    private readonly string _prefix;        // chave de estado separada para cada um dos dois
    private readonly string _otherPrefix;
    private readonly bool _keepGsync;

    private string AppliedKey => _prefix + ".applied";
    private string BackupKey => _prefix + ".backup";

    public NvidiaProfileTweak(bool keepGsync = false)
    {
        _keepGsync = keepGsync;
        _prefix = keepGsync ? "nvidia2" : "nvidia";
        _otherPrefix = keepGsync ? "nvidia" : "nvidia2";
    }

    public override string? Unavailable(CommandContext c)
    {
        if (!c.GpuName().Contains("NVIDIA", System.StringComparison.OrdinalIgnoreCase))
            return "Este ajuste é só para placas de vídeo NVIDIA.";
        if (c.PayloadFile(Exe) == null || c.PayloadFile(Nip) == null)
            return "Faltam os arquivos do perfil NVIDIA: os arquivos do SuperPack ainda não foram preparados neste PC.";
        if (c.State.Has(_otherPrefix + ".applied"))
            return "A outra versão do perfil NVIDIA está ligada: desligue-a antes de ligar esta.";
        return null;
    }

    public override TweakStatus Status(CommandContext c)
        => c.State.Has(AppliedKey) ? TweakStatus.On : TweakStatus.Off;

    public override System.Collections.Generic.IReadOnlyList<string> Describe(CommandContext c)
        => new[]
        {
            "Importa o perfil global \"SOLRITRA\" no driver da NVIDIA (Nvidia Profile Inspector). Entre outras coisas:",
            "      Gerenciamento de energia  ›  Ideal (o padrão do driver; o máximo vale só dentro de cada jogo, na página do jogo)",
            "      Quadros pré-renderizados  ›  1 (menos atraso do mouse)",
            "      Cache de shaders  ›  ligado",
            "      Filtro de textura  ›  alto desempenho (menos qualidade, mais FPS)",
            _keepGsync ? "      V-Sync  ›  quem decide é o jogo (não é mexido)" : "      V-Sync  ›  DESLIGADO à força em todos os jogos",
            _keepGsync ? "      G-SYNC / taxa variável  ›  continua como está (não é mexido)" : "      G-SYNC / taxa variável  ›  DESLIGADO",
            "      Ansel  ›  desligado",
            "Antes de importar, o SuperPack copia o banco de perfis do driver. Ao desligar, ele devolve essa cópia.",
        };

    public override bool CanRevert(CommandContext c)
        => c.State.Has(BackupKey) || c.State.Has(AppliedKey);

    // O driver mantém o banco de perfis na memória e grava de volta de tempos em tempos:
    // a cópia em disco só é confiável com o serviço parado.
    private static void StopDriver(CommandContext c)
    {
        c.Runner.Run("taskkill.exe", "/F /IM nvcplui.exe");
        c.Runner.Run("net.exe", "stop NVDisplay.ContainerLocalSystem /y");
    }

    private static void StartDriver(CommandContext c) => c.Runner.Run("net.exe", "start NVDisplay.ContainerLocalSystem");

    // Grava numa pasta temporária uma cópia do perfil sem os campos de GsyncSettingIds,
    // na mesma codificação do arquivo original, e devolve o caminho dela.
    internal static string WithoutGsync(string nipPath)
    {
        string text;
        System.Text.Encoding encoding;
        using (var reader = new StreamReader(nipPath, detectEncodingFromByteOrderMarks: true))
        {
            text = reader.ReadToEnd();
            encoding = reader.CurrentEncoding;
        }
        var nip = XDocument.Parse(text);
        foreach (var el in nip.Descendants("ProfileSetting").ToList())
        {
            if (uint.TryParse((string?)el.Element("SettingID"), out var id)
                && GsyncSettingIds.Contains(id))
                el.Remove();
        }
        var path = Path.Combine(Path.GetTempPath(), "solritra-sem-gsync-" + Guid.NewGuid().ToString("N") + ".nip");
        File.WriteAllText(path,
            (nip.Declaration != null ? nip.Declaration + "\r\n" : "") + nip.ToString(),
            encoding);
        return path;
    }

    public override void Apply(CommandContext c, TweakRunResult r)
    {
        var why = Unavailable(c);
        if (why != null) { r.Errors.Add(why); return; }

        var exe = c.PayloadFile(Exe)!;
        var nip = c.PayloadFile(Nip)!;

        string? tempNip = null;
        if (_keepGsync)
        {
            try { nip = tempNip = WithoutGsync(nip); }
            catch (Exception ex) { r.Errors.Add("Não consegui preparar o perfil sem o G-SYNC: " + ex.Message); return; }
        }

        // cópia do banco antes de cada import; a chave de estado guarda só a primeira,
        // a de antes de qualquer import
        var backup = Path.Combine(c.BackupDir, _prefix + "-drs-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        var have = Db.Where(n => File.Exists(Path.Combine(c.DrsDir, n))).ToArray();
        if (have.Length > 0)
        {
            Directory.CreateDirectory(backup);
            foreach (var n in have) File.Copy(Path.Combine(c.DrsDir, n), Path.Combine(backup, n), overwrite: true);
            if (!c.State.Has(BackupKey)) c.State.Set(BackupKey, backup);
        }

        StopDriver(c);
        CommandResult run;
        try
        {
            run = c.Runner.Run(exe, "-silentImport \"" + nip + "\"");
        }
        finally // Toda saída do import leva o driver de volta, com sucesso, falha ou exceção.
        {
            StartDriver(c);
            if (tempNip != null) try { File.Delete(tempNip); } catch { }
        }
        if (run.ExitCode != 0 || have.Any(n => !File.Exists(Path.Combine(c.DrsDir, n)) ||
                                               new FileInfo(Path.Combine(c.DrsDir, n)).Length < 1024))
        {
            // Import que falhou ou estragou o banco: volta pro que estava.
            if (have.Length > 0)
            {
                StopDriver(c);
                foreach (var n in have) try { File.Copy(Path.Combine(backup, n), Path.Combine(c.DrsDir, n), true); } catch { }
                StartDriver(c);
                if (c.State.Get(BackupKey) == backup) c.State.Remove(BackupKey);
                r.Errors.Add("O perfil deixou o banco do driver inconsistente e foi desfeito " +
                             "(o Painel de Controle NVIDIA continua como estava).");
            }
            else r.Errors.Add($"O Nvidia Profile Inspector terminou com o código {run.ExitCode}.");
            return;
        }
        c.State.Set(AppliedKey, System.DateTime.Now.ToString("o"));
    }

    public override void Revert(CommandContext c, TweakRunResult r)
    {
        var backup = c.State.Get(BackupKey);
        var haveBackup = backup != null && Directory.Exists(backup);
        if (!haveBackup && c.State.Has(BackupKey))
        { r.Errors.Add("Não achei a cópia do banco de perfis do driver para devolver."); return; }

        StopDriver(c);
        try
        {
            foreach (var n in Db)
            {
                var live = Path.Combine(c.DrsDir, n);
                var saved = haveBackup ? Path.Combine(backup!, n) : "";
                if (haveBackup && File.Exists(saved)) File.Copy(saved, live, overwrite: true);
                else if (!haveBackup && File.Exists(live)) File.Delete(live);
            }
        }
        catch (Exception ex) { r.Errors.Add("Não foi possível devolver o banco do driver: " + ex.Message); }
        finally { StartDriver(c); }

        if (r.Errors.Count > 0) return;
        c.State.Remove(BackupKey);
        c.State.Remove(AppliedKey);
    }
}
