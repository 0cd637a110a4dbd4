using ObvoTor.SuperPack.Core.Games;

namespace ObvoTor.SuperPack.Core.Startup;

/// <summary>Um programa que abre com o Windows (chave Run ou pasta Inicializar).</summary>
public sealed class StartupItem
{
    public string Name { get; init; } = "";
    /// <summary>De onde vem, em texto para a tela.</summary>
    public string Source { get; init; } = "";
    public string Command { get; init; } = "";
    public bool Enabled { get; set; }
    /// <summary>Melhor deixar ligado; <see cref="Reason"/> diz por quê.</summary>
    public bool KeepAdvice => Reason.Length > 0;
    public string Reason { get; init; } = "";

    internal RegHive ApprovedHive { get; init; }
    internal string ApprovedKey { get; init; } = "";
    internal string ApprovedName { get; init; } = "";
}

/// <summary>
/// Lista e liga/desliga os programas da inicialização do jeito do Gerenciador de Tarefas: a
/// entrada fica onde está e o Windows lê a marca em Explorer\StartupApproved (02 = abre, 03 = não abre).
/// </summary>
public sealed class StartupService
{
    private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Run32 = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
    private const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

    private static readonly (string Match, string Reason)[] Keep =
    [
        ("SecurityHealth", "Proteção do Windows: sem ele o ícone e os avisos de segurança somem."),
        ("Defender", "Proteção do Windows: sem ele o ícone e os avisos de segurança somem."),
        ("avast", "Antivírus: desligar deixa o PC sem a proteção dele ao ligar."),
        ("kaspersky", "Antivírus: desligar deixa o PC sem a proteção dele ao ligar."),
        ("norton", "Antivírus: desligar deixa o PC sem a proteção dele ao ligar."),
        ("mcafee", "Antivírus: desligar deixa o PC sem a proteção dele ao ligar."),
        ("Realtek", "Parte do driver de áudio: sem ele o som pode falhar."),
        ("RtkAud", "Parte do driver de áudio: sem ele o som pode falhar."),
        ("igfx", "Parte do driver de vídeo."),
        ("Synaptics", "Driver do touchpad: gestos e rolagem podem parar."),
        ("OneDrive", "Sincroniza seus arquivos com a nuvem: desligado, nada é copiado."),
    ];

    private readonly IRegistryAccess _reg;

    public StartupService(IRegistryAccess? reg = null) => _reg = reg ?? new RealRegistry();

    public List<StartupItem> List()
    {
        var all = new List<StartupItem>();
        void FromKey(RegHive hive, string key, string approved, string source)
        {
            foreach (var name in _reg.ValueNames(hive, key))
                if (name.Length > 0 && Convert.ToString(_reg.Get(hive, key, name)) is { Length: > 0 } cmd)
                    all.Add(Item(name, source, cmd, hive, approved, name));
        }
        void FromFolder(Environment.SpecialFolder f, RegHive hive, string source)
        {
            var dir = Environment.GetFolderPath(f);
            if (dir.Length == 0 || !Directory.Exists(dir)) return;
            foreach (var file in Directory.GetFiles(dir).Where(p => !p.EndsWith("desktop.ini", StringComparison.OrdinalIgnoreCase)))
                all.Add(Item(Path.GetFileNameWithoutExtension(file), source, file, hive, "StartupFolder", Path.GetFileName(file)));
        }
        FromKey(RegHive.CurrentUser, Run, "Run", "Registro (este usuário)");
        FromKey(RegHive.LocalMachine, Run, "Run", "Registro (todos os usuários)");
        FromKey(RegHive.LocalMachine, Run32, "Run32", "Registro (todos os usuários, 32 bits)");
        FromFolder(Environment.SpecialFolder.Startup, RegHive.CurrentUser, "Pasta Inicializar (este usuário)");
        FromFolder(Environment.SpecialFolder.CommonStartup, RegHive.LocalMachine, "Pasta Inicializar (todos os usuários)");
        return all.OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    private StartupItem Item(string name, string source, string cmd, RegHive hive, string approved, string approvedName)
    {
        // Sem marca, ou com o primeiro byte par (02, 06), o Windows abre o programa.
        var mark = _reg.Get(hive, Approved + approved, approvedName) as byte[];
        return new StartupItem
        {
            Name = name, Source = source, Command = cmd,
            Enabled = mark is not { Length: > 0 } || (mark[0] & 1) == 0,
            Reason = Keep.FirstOrDefault(k => (name + " " + cmd).IndexOf(k.Match, StringComparison.OrdinalIgnoreCase) >= 0).Reason ?? "",
            ApprovedHive = hive, ApprovedKey = Approved + approved, ApprovedName = approvedName,
        };
    }

    /// <summary>Grava a marca que o Windows lê ao entrar; false quando o Windows não deixa.</summary>
    public bool SetEnabled(StartupItem item, bool enabled)
    {
        try
        {
            var mark = new byte[12];
            mark[0] = enabled ? (byte)2 : (byte)3;
            // Desligado guarda quando foi desligado (FILETIME), como o Gerenciador de Tarefas.
            if (!enabled) BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(mark, 4);
            _reg.Set(item.ApprovedHive, item.ApprovedKey, item.ApprovedName, RegKind.Binary, mark);
            item.Enabled = enabled;
            return true;
        }
        catch { return false; }
    }
}
