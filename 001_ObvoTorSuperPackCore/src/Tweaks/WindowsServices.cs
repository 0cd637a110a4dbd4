/*
 * Reads and changes how Windows services start by editing the Start value under each service's key
 * in HKLM. It works both for a curated Catalog and for every service the registry lists. Disabling
 * goes through SetEnabled, which saves the prior Start in the CommandStateStore under svc. plus
 * the name, writes 4 and stops the service with sc.exe; enabling writes back the saved value or a
 * default and drops the saved entry. PlanDisable previews a batch, and DisableMany, UndoDisable
 * and RestoreAll loop over SetEnabled. The saved entries are what CanRestore and DisabledByUs
 * read. Registry, state store, command runner, text expansion and the running-service lookup can
 * all be injected.
 */
using System.Runtime.InteropServices;
using ObvoTor.SuperPack.Core.Games;

namespace ObvoTor.SuperPack.Core.Tweaks;

/// <summary>Serviço gerenciado: os opcionais que o tweak trata de um por um.</summary>
public sealed class WindowsServices
{
    /// <summary>
    /// Ends in a backslash so that Path plus a service name forms that service's subkey; ListAll
    /// trims the backslash to enumerate the Services key itself.
    /// </summary>
    public const string Path = @"SYSTEM\CurrentControlSet\Services\";

    private readonly IRegistryAccess _reg;
    private readonly CommandStateStore _state;
    private readonly ICommandRunner _runner;

    // Injetáveis: o teste prova a MECÂNICA da lista sem depender do que a máquina
    // que roda os testes tem instalada.
    private readonly Func<string, string?> _resolve;
    private readonly Func<ISet<string>> _running;

    /// <summary>
    /// Each argument left null falls back to its default: RealRegistry, a new CommandStateStore,
    /// RealCommandRunner, ResolveIndirect and RunningNow.
    /// </summary>
    public WindowsServices(IRegistryAccess? reg = null, CommandStateStore? state = null,
                           ICommandRunner? runner = null, Func<string, string?>? resolve = null,
                           Func<ISet<string>>? running = null)
    {
        _reg = reg ?? new RealRegistry();
        _state = state ?? new CommandStateStore();
        _runner = runner ?? new RealCommandRunner();
        _resolve = resolve ?? ResolveIndirect;
        _running = running ?? RunningNow;
    }

    /// <summary>
    /// The prefix is four characters long, which matches the [4..] slice in DisabledByUs; changing
    /// one means changing the other.
    /// </summary>
    private static string Key(string name) => "svc." + name;

    /// <summary>
    /// O estado DE VERDADE de cada catalogado — de um por um.
    /// </summary>
    public List<ServiceState> List()
    {
        // Only catalog services are read, in Catalog order; a service that is not installed or has
        // a non-numeric Start is left out instead of failing the whole list.
        var all = new List<ServiceState>();
        foreach (var svc in Catalog)
        {
            var raw = _reg.Get(RegHive.LocalMachine, Path + svc.Name, "Start");
            if (raw == null) continue;             // serviço ausente nesta instalação
            try
            {
                all.Add(new ServiceState { Service = svc, Start = Convert.ToInt32(raw) });
            }
            catch { /* valor inesperado no Start */ }
        }
        return all;
    }

    /// <summary>
    /// Todos os serviços REAIS que o Windows tem, com o nome que ele MESMO
    /// dá, o estado DE VERDADE e o tipo. É o que a tela "todos os serviços"
    /// mostra, além do recorte curado do Catalog.
    /// </summary>
    public List<ServiceEntry> ListAll()
    {
        // If the injected lookup throws, an empty set is used and every entry reports Running as
        // false.
        ISet<string> running;
        try
        {
            running = _running();
        }
        catch
        {
            running = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        var all = new List<ServiceEntry>();
        foreach (var name in _reg.SubKeys(RegHive.LocalMachine, Path.TrimEnd('\\')))
        {
            try
            {
                var key = Path + name;
                // Keys lacking Type or Start are skipped before any conversion is tried.
                if (_reg.Get(RegHive.LocalMachine, key, "Type") == null) continue;
                if (_reg.Get(RegHive.LocalMachine, key, "Start") == null) continue;
                var type = Convert.ToInt32(_reg.Get(RegHive.LocalMachine, key, "Type"));
                var startRaw = Convert.ToInt32(_reg.Get(RegHive.LocalMachine, key, "Start"));
                // Bit 0x10 marks own-process and 0x20 shared-process Win32 services. Kernel and
                // file-system drivers, types 1 and 2, have neither bit, so type 1 is skipped and
                // type 0x20 is kept.
                if ((type & 0x30) == 0) continue;                  // não é serviço
                if (ServiceSafety.IsUserService(name, type)) continue;  // gerado por perfil
                // Values 2 automatic, 3 manual and 4 disabled pass; anything above 4 is dropped as
                // well.
                if (startRaw is < 2 or > 4) continue;              // 0/1 = kernel/boot, não é desligável

                // A missing ImagePath becomes an empty string before it reaches Classify and
                // IsWindowsImage.
                var imagePath = Convert.ToString(_reg.Get(RegHive.LocalMachine, key, "ImagePath")) ?? "";
                ByName.TryGetValue(name, out var curated);
                // Classify yields level, warning and category in one tuple; the category also
                // drives the sort at the end of this method.
                var (level, warning, _cat) = ServiceSafety.Classify(name, imagePath, curated);
                // Só quando o catalog curado não cobre, usa o nome e a descrição que o
                // próprio Windows declara; se não houver, fica "Sem descrição do Windows."
                var title = curated?.Title
                            ?? Text(_reg.Get(RegHive.LocalMachine, key, "DisplayName")) ?? name;
                // Texts over 240 characters are cut just below to 237 characters plus three dots,
                // so a 300-character description ends up exactly 240 long.
                var raw = curated?.Description
                          ?? Text(_reg.Get(RegHive.LocalMachine, key, "Description"))
                          ?? "Sem descrição do Windows.";
                // Corta o texto para o card não virar parede.
                var description = raw.Length > 240 ? raw[..237] + "..." : raw;

                // DefaultStart uses the curated default when there is one. Otherwise it takes the
                // current Start with disabled mapped to manual: start 4 gives 3 and start 2 stays
                // 2, so re-enabling from this default never writes 4 again.
                all.Add(new ServiceEntry
                {
                    Name = name,
                    Title = title,
                    Description = description,
                    Warning = warning,
                    Category = _cat,
                    Level = level,
                    Curated = curated != null,
                    ThirdParty = !ServiceSafety.IsWindowsImage(imagePath),
                    Running = running.Contains(name),
                    Start = startRaw,
                    DefaultStart = curated?.DefaultStart ?? (startRaw == 4 ? 3 : startRaw),
                });
            }
            catch { /* serviço ilegível: pula, sem abortar a tela */ }
        }
        // Entries sort by category rank, with unranked categories last, then by title, ignoring
        // case under the current culture.
        return all
            .OrderBy(e => ServiceCategories.Rank(e.Category))
            .ThenBy(e => e.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Expande o texto indireto que o Windows guarda: <c>@shlwapi.dll,-123</c>
    /// ou <c>@%SystemRoot%\system32\drivers\normaliz.dll,-255</c>. O que não
    /// expande → nulo.
    /// </summary>
    private string? Text(object? raw)
    {
        // A null raw value becomes empty and returns null, so callers can chain the next fallback
        // with ??.
        var s = Convert.ToString(raw)?.Trim();
        if (string.IsNullOrEmpty(s)) return null;
        // Values starting with @ are indirect references and go through _resolve; a throw or an
        // empty expansion also yields null, while plain text is returned trimmed.
        if (s.StartsWith("@"))
        {
            try
            {
                s = _resolve(s);
            }
            catch
            {
                s = null;
            }
        }
        return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int SHLoadIndirectString(string source, System.Text.StringBuilder buffer,
                                                   int size, nint reserved);

    /// <summary>Expande texto indireto (@DLL,-N) do próprio Windows.</summary>
    private static string? ResolveIndirect(string source)
    {
        // The buffer holds 512 characters and its capacity is passed as the size; any non-zero
        // HRESULT gives null instead of partial text.
        var buf = new System.Text.StringBuilder(512);
        return SHLoadIndirectString(source, buf, buf.Capacity, nint.Zero) == 0 ? buf.ToString() : null;
    }

    /// <summary>Nomes de serviço em execução AGORA.</summary>
    private static ISet<string> RunningNow()
    {
        // Names go into a case-insensitive set, matching the registry key names ListAll looks up.
        // Each WMI result is disposed as it is read, and if the query fails partway through, the
        // names gathered so far are returned.
        var running = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var s = new System.Management.ManagementObjectSearcher(
                "SELECT Name FROM Win32_Service WHERE State='Running'");
            foreach (System.Management.ManagementBaseObject r in s.Get())
            {
                if (r["Name"] is string n) running.Add(n);
                r.Dispose();
            }
        }
        catch { /* sem leitura: a tela mostra o estado do cadastro */ }
        return running;
    }

    /// <summary>Só serviços com rollback automático: já desligados por nós.</summary>
    public bool CanRestore(string name) => _state.Has(Key(name));

    /// <summary>
    /// The catalog's DefaultStart only matters when enabling a service that has no saved Start.
    /// </summary>
    public bool SetEnabled(ManagedService s, bool enabled)
        => SetEnabled(s.Name, enabled, s.DefaultStart);

    /// <summary>Mesma coisa de <see cref="SetEnabled(ManagedService, bool)"/>,
    /// mas trabalha com nome+padrão de inicialização em vez do registro do catálogo
    /// fixo.</summary>
    public bool SetEnabled(string name, bool enabled, int defaultStart)
    {
        try
        {
            // Names in ServiceSafety.Essential are refused in both directions, and a missing Start
            // means the service is not installed; both cases return false without touching
            // anything.
            if (ServiceSafety.Essential.Contains(name)) return false;
            var now = _reg.Get(RegHive.LocalMachine, Path + name, "Start");
            if (now == null) return false;
            var current = Convert.ToInt32(now);
            if (!enabled)
            {
                // The name is wrapped in quotes in the sc.exe arguments, so a name containing a
                // quote is refused before anything is written.
                if (name.Contains('"')) return false;
                // Only a value other than 4 is remembered, so disabling twice keeps the first
                // saved value: Start 2 is saved as 2, and a second call that finds Start 4 leaves
                // it alone. A service that was already off gets no entry, so CanRestore stays
                // false for it.
                if (current != 4) _state.Remember(Key(name), current.ToString());
                _reg.Set(RegHive.LocalMachine, Path + name, "Start", RegKind.DWord, 4u);
                // The registry value governs future starts, and the stop ends the running instance
                // now. The result of Run is not checked, so a stop that fails still returns true.
                _runner.Run("sc.exe", $"stop \"{name}\"", 15000);
            }
            else
            {
                // The saved value wins; without one, defaultStart is used with 4 turned into 3.
                // For example, saved 2 restores 2, and nothing saved with default 4 restores 3, so
                // enabling never writes disabled.
                var prev = int.TryParse(_state.Get(Key(name)), out var p) ? p : defaultStart == 4 ? 3 : defaultStart;
                _reg.Set(RegHive.LocalMachine, Path + name, "Start", RegKind.DWord, (uint)prev);
                // Dropping the entry removes the service from DisabledByUs and makes CanRestore
                // false.
                _state.Remove(Key(name));
            }
            return true;
        }
        catch
        {
            // Any exception, such as a non-numeric Start or a failed registry write, ends as
            // false.
            return false;
        }
    }

    /// <summary>Start atual do cadastro, ou null se o serviço não existe nesta instalação.</summary>
    public int? StartOf(string name)
    {
        try
        {
            var v = _reg.Get(RegHive.LocalMachine, Path + name, "Start");
            // A missing value gives null; a value that cannot be converted throws into the catch
            // and also gives null.
            return v == null ? (int?)null : Convert.ToInt32(v);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Monta o plano de desligar serviços a partir do estado REAL do Windows:
    /// separa o que é essencial (bloqueado), o que não existe nesta instalação,
    /// o que JÁ ESTÁ desligado e o que SERÁ desligado, com o nível e o aviso de cada um.
    /// </summary>
    public ServicePlan PlanDisable(IEnumerable<string> names)
    {
        var plan = new ServicePlan();
        // Names are deduplicated ignoring case, and each lands in exactly one of Blocked, Missing,
        // AlreadyOff or TurnOff, checked in that order: Fax and fax with Start 3 yield a single
        // TurnOff item.
        foreach (var name in names.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (ServiceSafety.Essential.Contains(name)) { plan.Blocked.Add(name); continue; }
            var start = StartOf(name);
            if (start == null) { plan.Missing.Add(name); continue; }
            if (start == 4) { plan.AlreadyOff.Add(name); continue; }
            ByName.TryGetValue(name, out var curated);
            // The image path and catalog entry feed the same Classify call that ListAll uses, so
            // the plan and the list show the same level and warning.
            var imagePath = Convert.ToString(_reg.Get(RegHive.LocalMachine, Path + name, "ImagePath")) ?? "";
            var (level, warning, _cat) = ServiceSafety.Classify(name, imagePath, curated);
            plan.TurnOff.Add(new ServicePlanItem
            {
                Name = name,
                Title = curated?.Title ?? Text(_reg.Get(RegHive.LocalMachine, Path + name, "DisplayName")) ?? name,
                Level = level,
                Warning = warning,
            });
        }
        return plan;
    }

    /// <summary>Desliga de uma vez. O que não existe ou já está desligado é pulado.
    /// Devolve os que de fato foram desligados.</summary>
    public List<string> DisableMany(IEnumerable<string> names, Action<int, int, string>? progress = null)
    {
        var done = new List<string>();
        // Materialized once so that Count and the index stay stable for the progress callback,
        // which receives the zero-based index, the total and the title before each item.
        var list = names.ToList();
        for (int i = 0; i < list.Count; i++)
        {
            var name = list[i];
            try
            {
                progress?.Invoke(i, list.Count, TitleOf(name));
            }
            catch { /* o relato de progresso é só um aviso, nunca trava */ }
            var start = StartOf(name);
            // Missing and already-disabled services are skipped; a repeated name is skipped the
            // second time because the first pass already set Start to 4.
            if (start == null || start == 4) continue;
            // SetEnabled reads the default passed here only in its enabling branch, so the
            // current-Start fallback has no effect when disabling. Only names whose call succeeded
            // are returned, in input order.
            if (SetEnabled(name, false, ByName.TryGetValue(name, out var s) ? s.DefaultStart : start.Value))
                done.Add(name);
        }
        return done;
    }

    /// <summary>Religa os serviços do tweak para o padrão do Windows.</summary>
    public List<string> UndoDisable(IEnumerable<string> names)
    {
        var undone = new List<string>();
        foreach (var name in names)
        {
            // Only services whose Start is 4 right now are re-enabled. Uncurated ones fall back to
            // 3, though a value saved by our own disabling still takes precedence.
            if (StartOf(name) != 4) continue;
            if (SetEnabled(name, true, ByName.TryGetValue(name, out var s) ? s.DefaultStart : 3))
                undone.Add(name);
        }
        return undone;
    }

    /// <summary>Nome legível de um serviço para o plano, o aviso e o relato.</summary>
    public string TitleOf(string name)
        => ByName.TryGetValue(name, out var s)
            ? s.Title
            : Text(_reg.Get(RegHive.LocalMachine, Path + name, "DisplayName")) ?? name;

    /// <summary>Nomes que o tweak já desligou (guardados para rollback).</summary>
    public List<string> DisabledByUs()
        => _state.WithPrefix("svc.").Select(kv => kv.Key[4..]).ToList();

    /// <summary>Religa todo serviço desligado pelo tweak (rollback global).</summary>
    public int RestoreAll()
    {
        // Each saved name is enabled with 3 as the fallback, so its saved Start is what gets
        // restored. The return value counts successes, and a service that no longer exists fails
        // and keeps its saved entry.
        var n = 0;
        foreach (var name in DisabledByUs())
            if (SetEnabled(name, true, 3)) n++;
        return n;
    }

    /// <summary>
    /// Each entry gives the registry key name, display title, description, default Start (2 or 3),
    /// warning, screen category and Careful flag. Names must stay unique ignoring case, because
    /// ByName's ToDictionary throws on a duplicate.
    /// </summary>
    public static readonly IReadOnlyList<ManagedService> Catalog = new ManagedService[]
    {
        new ManagedService("Fax", "Fax", "Envio e recebimento de fax pelo PC com modem. Hoje quase ninguém usa.", 3, "", "Impressão, scanner e fax", false),
        new ManagedService("RemoteRegistry", "Registro Remoto", "Deixa outro computador da rede ler e mudar o Registro deste PC. Desligado é mais seguro.", 3, "", "Rede e compartilhamento", false),
        new ManagedService("MapsBroker", "Mapas baixados", "Baixa e atualiza mapas offline em segundo plano para o aplicativo Mapas.", 2, "", "Desempenho em segundo plano", false),
        new ManagedService("RetailDemo", "Modo de demonstração de loja", "Serviço usado só em PCs de vitrine de loja.", 3, "", "Outros", false),
        new ManagedService("WMPNetworkSvc", "Compartilhamento do Windows Media Player", "Compartilha a sua biblioteca de músicas e vídeos na rede.", 3, "", "Rede e compartilhamento", false),
        new ManagedService("XblAuthManager", "Xbox: autenticação", "Entra na conta Xbox para jogos e serviços da Microsoft.", 3, "Sem ele não funcionam o login do Xbox, o Game Pass e alguns jogos da Microsoft Store.", "Jogos e Xbox", false),
        new ManagedService("XblGameSave", "Xbox: jogos salvos na nuvem", "Sincroniza os jogos salvos dos jogos do Xbox e da Microsoft Store.", 3, "Jogos da Microsoft Store deixam de sincronizar os saves.", "Jogos e Xbox", false),
        new ManagedService("XboxNetApiSvc", "Xbox: rede", "Conexão de rede dos recursos Xbox Live.", 3, "Recursos online do Xbox deixam de funcionar.", "Jogos e Xbox", false),
        new ManagedService("XboxGipSvc", "Xbox: acessórios", "Gerencia controles e acessórios do Xbox.", 3, "Controles Xbox sem fio e alguns acessórios podem parar de funcionar.", "Jogos e Xbox", false),
        new ManagedService("TabletInputService", "Teclado de toque e painel de caneta", "Dá suporte à caneta digital, à tela de toque e ao teclado de toque.", 3, "Caneta, tela de toque e teclado de toque deixam de funcionar.", "Dispositivos e acessórios", false),
        new ManagedService("lfsvc", "Geolocalização", "Informa a localização do PC aos aplicativos de mapa e de clima.", 3, "Aplicativos que usam a sua localização (clima, mapas) deixam de achá-la.", "Dispositivos e acessórios", false),
        new ManagedService("bthserv", "Bluetooth", "Suporte a dispositivos Bluetooth (fones, mouses, controles).", 3, "Nenhum dispositivo Bluetooth funciona sem ele.", "Dispositivos e acessórios", true),
        new ManagedService("Spooler", "Spooler de impressão", "Gerencia a fila de impressão e as impressoras.", 2, "Impressoras e o \"Imprimir para PDF\" deixam de funcionar.", "Impressão, scanner e fax", false),
        new ManagedService("NvTelemetryContainer", "NVIDIA: telemetria", "Coleta e envia dados de uso e de falhas do driver da NVIDIA (só existe em drivers mais antigos).", 2, "", "Telemetria e relatórios", false),
        new ManagedService("RasMan", "Conexão de acesso remoto (VPN)", "Mantém as conexões de VPN do Windows e de acesso discado.", 3, "As VPNs que dependem do Windows deixam de conectar, e o compartilhamento de conexão com a internet pode falhar.", "VPN", false),
        new ManagedService("IKEEXT", "Chaves de segurança de VPN (IPsec)", "Negocia as chaves de VPNs IKEv2 e IPsec.", 3, "VPNs IKEv2 e IPsec deixam de conectar.", "VPN", false),
        new ManagedService("SstpSvc", "VPN por túnel seguro (SSTP)", "Dá suporte às VPNs do tipo SSTP.", 3, "VPNs SSTP deixam de conectar.", "VPN", false),
        new ManagedService("DiagTrack", "Telemetria do Windows", "Coleta dados de uso e de falhas do Windows e envia para a Microsoft (Experiências do usuário conectado).", 2, "O Windows deixa de enviar diagnósticos; algumas ferramentas de feedback da Microsoft podem não funcionar.", "Telemetria e relatórios", false),
        new ManagedService("dmwappushservice", "Mensagens push da telemetria", "Roteia mensagens usadas pela telemetria e por alguns recursos de operadora.", 3, "Alguns recursos de SMS e de eSIM podem parar de funcionar.", "Telemetria e relatórios", false),
        new ManagedService("WerSvc", "Relatório de erros do Windows", "Envia à Microsoft o relatório dos programas que travam.", 3, "O Windows deixa de gerar e enviar relatórios de erro, e fica mais difícil diagnosticar travamentos.", "Telemetria e relatórios", false),
        new ManagedService("diagnosticshub.standardcollector.service", "Coletor de diagnóstico", "Coleta dados para ferramentas de desenvolvedor e de desempenho.", 3, "Ferramentas de diagnóstico do Visual Studio e do Windows podem não funcionar.", "Telemetria e relatórios", false),
        new ManagedService("PcaSvc", "Assistente de compatibilidade de programas", "Detecta programas antigos com problemas de compatibilidade e avisa.", 2, "O Windows deixa de avisar sobre programas incompatíveis e de aplicar ajustes automáticos para eles.", "Telemetria e relatórios", false),
        new ManagedService("TroubleshootingSvc", "Solução de problemas recomendada", "Roda os solucionadores de problemas automáticos do Windows.", 3, "Os solucionadores de problemas deixam de rodar sozinhos.", "Telemetria e relatórios", false),
        new ManagedService("wisvc", "Windows Insider", "Dá suporte ao programa Windows Insider (versões de teste do Windows).", 3, "Quem está no programa Insider deixa de receber as versões de teste.", "Telemetria e relatórios", false),
        new ManagedService("SysMain", "SysMain (Superfetch)", "Pré-carrega na memória os programas que você mais usa.", 2, "Em HDD os programas podem abrir mais devagar. Em SSD ou NVMe quase não faz diferença.", "Desempenho em segundo plano", false),
        new ManagedService("TrkWks", "Rastreamento de links distribuídos", "Mantém atalhos de arquivos de rede funcionando quando o arquivo muda de lugar.", 2, "Atalhos para arquivos movidos em volumes de rede podem deixar de achar o arquivo.", "Desempenho em segundo plano", false),
        new ManagedService("CDPSvc", "Plataforma de dispositivos conectados", "Liga o PC a celular e a outros dispositivos e faz o compartilhamento por proximidade.", 2, "O compartilhamento por proximidade e a ligação com o celular deixam de funcionar.", "Desempenho em segundo plano", false),
        new ManagedService("ShellHWDetection", "Detecção de hardware do Shell", "Avisa quando você conecta um pen drive ou disco (Reprodução Automática).", 2, "A Reprodução Automática de pen drives e discos deixa de abrir.", "Desempenho em segundo plano", true),
        new ManagedService("DoSvc", "Otimização de Entrega", "Baixa atualizações também de outros PCs e envia partes para eles, usando sua internet.", 2, "As atualizações e os aplicativos da Microsoft Store baixam só da Microsoft, o que pode ficar mais lento.", "Desempenho em segundo plano", false),
        new ManagedService("LanmanServer", "Compartilhamento de arquivos e pastas", "Deixa outros PCs acessarem as pastas e as impressoras que você compartilhou neste PC.", 2, "As pastas e impressoras compartilhadas ficam inacessíveis na rede, e o compartilhamento de arquivos entre PCs de casa para.", "Rede e compartilhamento", true),
        new ManagedService("FDResPub", "Publicação de recursos de descoberta", "Faz este PC aparecer na lista de Rede para outros computadores.", 3, "Este PC deixa de aparecer na lista de Rede dos outros computadores.", "Rede e compartilhamento", false),
        new ManagedService("lltdsvc", "Mapeador de topologia de rede", "Monta o mapa de rede do Windows.", 3, "O \"Mapa de rede\" do Windows deixa de funcionar.", "Rede e compartilhamento", false),
        new ManagedService("WebClient", "Cliente WebDAV", "Deixa abrir pastas WebDAV (arquivos na web) como se fossem locais.", 3, "Pastas WebDAV deixam de abrir.", "Rede e compartilhamento", false),
        new ManagedService("TermService", "Área de Trabalho Remota", "Deixa outro computador controlar este PC pela Área de Trabalho Remota (RDP).", 3, "Ninguém consegue mais acessar este PC remotamente por RDP.", "Rede e compartilhamento", false),
        new ManagedService("WinRM", "Gerenciamento remoto do Windows", "Permite comandos de administração remota, como o PowerShell remoto.", 3, "O PowerShell remoto e as ferramentas de administração remota deixam de funcionar.", "Rede e compartilhamento", false),
        new ManagedService("icssvc", "Hotspot móvel do Windows", "Compartilha a internet deste PC como ponto de acesso Wi-Fi.", 3, "Não dá mais para usar o PC como hotspot.", "Rede e compartilhamento", false),
        new ManagedService("WFDSConMgrSvc", "Wi-Fi Direct", "Gerencia conexões Wi-Fi Direct, usadas para projetar a tela e parear aparelhos.", 3, "Projetar a tela sem fio (Miracast) e o Wi-Fi Direct deixam de funcionar.", "Rede e compartilhamento", false),
        new ManagedService("WbioSrvc", "Biometria do Windows", "Dá suporte ao Windows Hello com digital e reconhecimento facial.", 3, "Entrar com digital ou rosto deixa de funcionar.", "Dispositivos e acessórios", false),
        new ManagedService("SCardSvr", "Cartão inteligente", "Lê cartões inteligentes e tokens de certificado digital.", 3, "Cartões, tokens e leitores de certificado digital (como e-CPF e e-CNPJ) deixam de ser reconhecidos.", "Dispositivos e acessórios", true),
        new ManagedService("SensrSvc", "Monitoramento de sensores", "Gerencia sensores como luz ambiente e orientação da tela.", 3, "O brilho automático e a rotação da tela por sensor deixam de funcionar.", "Dispositivos e acessórios", false),
        new ManagedService("SensorService", "Serviço de sensores", "Dá suporte aos sensores do aparelho, como luz e acelerômetro.", 3, "O brilho automático e a rotação da tela por sensor deixam de funcionar.", "Dispositivos e acessórios", false),
        new ManagedService("FrameServer", "Servidor de quadros da câmera", "Deixa vários programas usarem a webcam ao mesmo tempo.", 3, "A webcam pode parar de funcionar em chamadas, no Discord e em transmissões.", "Dispositivos e acessórios", true),
        new ManagedService("PhoneSvc", "Serviço telefônico", "Gerencia o estado do telefone (chamadas) no PC.", 3, "Os recursos de chamada pelo PC deixam de funcionar.", "Dispositivos e acessórios", false),
        new ManagedService("SEMgrSvc", "Pagamentos e NFC", "Dá suporte a pagamentos por aproximação e a NFC.", 3, "Os pagamentos por NFC no PC deixam de funcionar.", "Dispositivos e acessórios", false),
        new ManagedService("WalletService", "Carteira", "Serviço usado pelo aplicativo Carteira do Windows.", 3, "O aplicativo Carteira deixa de funcionar.", "Dispositivos e acessórios", false),
        new ManagedService("WpcMonSvc", "Controles dos pais", "Aplica as regras de segurança familiar da Microsoft.", 3, "Os filtros e limites de tempo do Microsoft Family Safety deixam de valer.", "Dispositivos e acessórios", false),
        new ManagedService("MixedRealityOpenXRSvc", "Realidade Mista (OpenXR)", "Dá suporte a headsets Windows Mixed Reality.", 3, "Os headsets de realidade mista deixam de funcionar.", "Dispositivos e acessórios", false),
        new ManagedService("SharedRealitySvc", "Dados espaciais", "Dá suporte à percepção espacial da realidade mista.", 3, "Os headsets de realidade mista deixam de funcionar.", "Dispositivos e acessórios", false),
        new ManagedService("AJRouter", "Roteador AllJoyn", "Conecta dispositivos de casa inteligente que usam o AllJoyn.", 3, "Os dispositivos AllJoyn deixam de ser achados.", "Dispositivos e acessórios", false),
        new ManagedService("PrintNotify", "Notificações de impressora", "Mostra os avisos e as extensões das impressoras.", 3, "Os avisos de impressora e alguns aplicativos de impressoras deixam de aparecer.", "Impressão, scanner e fax", false),
        new ManagedService("stisvc", "Aquisição de imagens (scanner e câmera)", "Dá suporte a scanners e câmeras digitais pelo WIA.", 3, "Scanners e câmeras ligados por WIA deixam de ser reconhecidos.", "Impressão, scanner e fax", false),
        new ManagedService("fhsvc", "Histórico de arquivos", "Faz cópias automáticas dos seus arquivos pessoais.", 3, "O Histórico de Arquivos deixa de fazer backup.", "Backup e arquivos", false),
        new ManagedService("SDRSVC", "Backup do Windows", "Faz backup e restauração no estilo do Windows 7.", 3, "O Backup e Restauração (Windows 7) deixa de funcionar.", "Backup e arquivos", false),
        new ManagedService("workfolderssvc", "Pastas de trabalho", "Sincroniza as pastas de trabalho da empresa.", 3, "As pastas de trabalho corporativas deixam de sincronizar.", "Backup e arquivos", false),
        new ManagedService("CscService", "Arquivos offline", "Guarda cópias offline de arquivos que ficam na rede.", 3, "Os arquivos de rede deixam de ficar disponíveis offline.", "Backup e arquivos", false),
    };

    /// <summary>
    /// Declared after Catalog because static fields initialize in text order; placed above it,
    /// Catalog would still be null here. Lookups ignore case, as registry key names do.
    /// </summary>
    private static readonly Dictionary<string, ManagedService> ByName =
        Catalog.ToDictionary(s => s.Name, StringComparer.OrdinalIgnoreCase);
}
