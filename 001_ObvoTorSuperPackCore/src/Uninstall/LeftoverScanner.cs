using System.Text.RegularExpressions;
using ObvoTor.SuperPack.Core.Games;

namespace ObvoTor.SuperPack.Core.Uninstall;

/// <summary>
/// Acha o que um programa deixou para trás depois de ter sido desinstalado:
/// a pasta do "Arquivos de Programas", da "Pasta de Dados do Programa" e do perfil do usuário,
/// os atalhos do menu Iniciar e da área de trabalho, as chaves do registro, a entrada da lista de
/// programas instalados, as tarefas agendadas e os serviços. Só lê (um ou outro atalho resolvido para
/// ver se a entrada no menu Iniciar aponta para um programa que já não existe); quem apaga é o
/// <see cref="LeftoversCleaner"/>.
/// </summary>
/// <remarks>
/// Cada sobra aparece uma única vez. Sempre que uma pasta já relacionada (como Kind=Folder Safety=Safe)
/// cobre o caminho, pastas e arquivos dentro dela são descartados em <see cref="Scan"/>: o último filtro,
/// em vez de cada fonte lembrar de checar as já escolhidas.
/// </remarks>
public sealed class LeftoverScanner
{
    private readonly IScanSystem _sys;
    private readonly IRegistryAccess _reg;
    private readonly LeftoverGuard _guard;

    public LeftoverScanner(IScanSystem sys, IRegistryAccess reg)
    {
        _sys = sys;
        _reg = reg;
        _guard = new LeftoverGuard(sys.Folders);
    }

    /// <summary>
    /// Nome "limpo": sem sufixo de versão ("(64-bit)", "v1.2.3"): <c>Notepad++ v8.5 (64-bit)</c> vira
    /// <c>Notepad++</c>.
    /// </summary>
    public static string CoreName(string name)
    {
        var n = (name ?? "").Trim();
        // Three passes let a tail exposed by one removal be stripped next: "App (x64) v2" loses
        // "(x64)" first, then "v2".
        for (var i = 0; i < 3; i++)
        {
            n = Parens.Replace(n, "");
            n = ArchTail.Replace(n, "");
            n = VersionTail.Replace(n, "");
        }
        // Trimming '-', '–' and '_' drops separators left behind, so "Tool - v3" ends as "Tool"
        // and not "Tool -".
        return n.Trim(' ', '-', '–', '_');
    }

    /// <summary>"Foxit Software Inc." vira "Foxit"; "AnyDesk Software GmbH" vira "AnyDesk".</summary>
    public static string CorePublisher(string pub)
    {
        var p = (pub ?? "").Trim();
        // Two passes take off stacked suffixes such as "Software GmbH" or "Technologies Inc."; a
        // third suffix would stay.
        for (var i = 0; i < 2; i++)
            p = PubTail.Replace(p, "");
        return p.Trim(' ', ',', '.');
    }

    public List<Leftover> Scan(ScanTarget t, IReadOnlyList<InstalledProgram> others)
    {
        var found = new List<Leftover>();
        var name = LeftoverGuard.Norm(t.Name);
        var coreN = LeftoverGuard.Norm(CoreName(t.Name));
        var pubN = LeftoverGuard.Norm(CorePublisher(t.Publisher));
        // Names under three normalized characters would match too many folders and keys, so
        // nothing is reported for them.
        if (name.Length < 3)
            return found;

        // Nomes com que um rastro pode casar de graça: o nome inteiro (Notepad++ v8.5 (64-bit)) e o seu
        // nome sem versão (Notepad++).
        HashSet<string> names = new() { name };
        if (coreN.Length >= 3) names.Add(coreN);

        // Um programa cujo nome é "<Editor> <Produto>" (ObvoTor.SuperPack, Microsoft Edge) deixa o
        // rastro numa pasta do editor com o nome do produto: %ProgramData%\ObvoTor\SuperPack.
        HashSet<string> pubNames = new(names);                     // nomes com que a pasta então casa
        // The product part is only added when at least three characters remain after the publisher
        // prefix, so a name equal to the publisher adds nothing.
        if (pubN.Length >= 3 && name.StartsWith(pubN) && name.Length - pubN.Length >= 3)
            pubNames.Add(name[pubN.Length..]);
        var pubFolder = pubN;                                      // nome da pasta do editor

        // Editor de nome curto ou bloqueado não serve para casar pastas e chaves do editor.
        var pubUsable = pubN.Length >= 4 && !LeftoverGuard.IsBlockedName(pubN);

        var parent = (t.InstallLocation ?? "").Trim().TrimEnd('\\');

        // Outra instalação com o mesmo nome sem versão: o que sairia Safe pode ser dela e vai para Revisão.
        var otherVersionInstalled = coreN.Length >= 3
            && others.Any(o => !(o.Hive == t.Hive && string.Equals(o.KeyPath, t.KeyPath, StringComparison.OrdinalIgnoreCase))
                && LeftoverGuard.Norm(CoreName(o.Name)) == coreN);

        // A pasta é de outro programa instalado: irmão de mesmo nome, ou pasta dentro, acima ou igual à instalação dele.
        bool OtherOwns(string dir) =>
            others.Any(o => !(o.Hive == t.Hive && string.Equals(o.KeyPath, t.KeyPath, StringComparison.OrdinalIgnoreCase))
                           && (names.Contains(LeftoverGuard.Norm(o.Name)) && o.Name != t.Name   // irmão de mesmo nome
                           || (o.InstallLocation.Length > 3 && (dir.StartsWith(o.InstallLocation.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)
                               || o.InstallLocation.TrimEnd('\\').StartsWith(dir.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)
                               || string.Equals(o.InstallLocation.TrimEnd('\\'), dir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)))));

        // Outro programa instalado do mesmo editor.
        bool SamePublisherInstalled() =>
            others.Any(o => pubUsable && LeftoverGuard.Norm(CorePublisher(o.Publisher)) == pubN);

        // Pasta só entra uma vez, e nunca a de outro programa. Safe vira Revisão quando há outra versão
        // instalada ou quando a pasta parece ter dados do usuário.
        void AddFolder(string dir, LeftoverSafety s, string reason)
        {
            // The ownership check runs before the downgrades, so a folder of another installed
            // program is never offered, not even for review.
            if (!_guard.FolderAllowed(dir) || !_sys.DirExists(dir) || OtherOwns(dir))
                return;                                      // não é dele (nem oferece apagar o vizinho)

            if (s == LeftoverSafety.Safe && otherVersionInstalled)
            {
                s = LeftoverSafety.Review;
                reason = "Há outra versão deste programa instalada: esta pasta pode ser dela.";
            }
            else if (s == LeftoverSafety.Safe && _sys.LooksLikeUserData(dir))
            {
                s = LeftoverSafety.Review;
                reason = "Tem arquivos que parecem seus (bancos de dados, documentos, fotos, salvamentos): o programa deixou de propósito. Confira antes.";
            }

            // The duplicate check comes after the downgrade, so the first call for a folder
            // decides its safety; later calls with another safety are dropped.
            if (found.Any(f => f.Kind == LeftoverKind.Folder && string.Equals(f.Target, dir, StringComparison.OrdinalIgnoreCase)))
                return;
            found.Add(new Leftover { Kind = LeftoverKind.Folder, Target = dir,
                Safety = s, Reason = reason, Bytes = _sys.DirSize(dir) });
        }

        // Chave de registro só entra uma vez. Safe vira Revisão quando há outra versão instalada,
        // menos a entrada de desinstalação e o App Paths.
        void AddRegKey(RegHive hive, string path, LeftoverSafety s, string reason)
        {
            if (!_guard.RegistryKeyAllowed(hive, path))
                return;
            // Keys are compared per hive, so the same path under HKCU and HKLM gives two separate
            // entries.
            if (found.Any(x => x.Kind == LeftoverKind.RegistryKey && x.Hive == hive && string.Equals(x.Target, path, StringComparison.OrdinalIgnoreCase)))
                return;

            // The uninstall entry and App Paths keys are matched to this program by exact key or
            // by executable path, so another version does not make them ambiguous.
            if (s == LeftoverSafety.Safe && otherVersionInstalled
                && !path.Contains("Uninstall", StringComparison.OrdinalIgnoreCase)
                && !path.Contains("App Paths", StringComparison.OrdinalIgnoreCase))
            {
                s = LeftoverSafety.Review;
                reason = "Há outra versão deste programa instalada: esta chave pode ser dela.";
            }
            found.Add(new Leftover { Kind = LeftoverKind.RegistryKey, Hive = hive, Target = path, Safety = s, Reason = reason });
        }

        // Pasta que o programa mesmo registrou como local de instalação.
        if (parent.Length > 3)
        {
            // An install folder named after the program is Safe; any other name, such as a shared
            // "Tools" folder, only goes to review.
            if (pubNames.Contains(LeftoverGuard.Norm(Path.GetFileName(parent))))
                AddFolder(parent, LeftoverSafety.Safe, "A pasta onde o programa estava instalado.");
            else
                AddFolder(parent, LeftoverSafety.Review, "A pasta que o programa registrou como instalação, mas o nome dela não é o do programa: pode ter outras coisas dentro.");
        }
        // Distinct removes roots that resolve to the same folder, so their subfolders are not
        // walked twice.
        foreach (var root in new[] { _sys.Folders.ProgramFiles, _sys.Folders.ProgramFilesX86, _sys.Folders.ProgramData,
                     _sys.Folders.AppData, _sys.Folders.LocalAppData,
                     Path.Combine(_sys.Folders.LocalAppData, "Programs"),
                     _sys.Folders.StartMenuUser, _sys.Folders.StartMenuCommon }.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!_sys.DirExists(root)) continue;

            // AppData e LocalAppData são dados do usuário (perfis, cache, histórico): o que ali sairia
            // Safe sai como Revisão.
            var userData = string.Equals(root.TrimEnd('\\'), _sys.Folders.AppData.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                        || string.Equals(root.TrimEnd('\\'), _sys.Folders.LocalAppData.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            // Only Safe is raised to Review here; Review stays Review, so user-data roots never
            // yield Safe through these helpers.
            LeftoverSafety OfKind(LeftoverSafety s) => userData && s == LeftoverSafety.Safe ? LeftoverSafety.Review : s;
            string WhyOf(string reason) => userData
                ? "Dados e configurações do programa no seu usuário: podem ter perfil, favoritos ou salvamentos. Marque só se não precisar deles."
                : reason;

            foreach (var dir in _sys.SubDirs(root))
            {
                var folderN = LeftoverGuard.Norm(Path.GetFileName(dir));
                if (folderN.Length == 0) continue;

                // Pasta do editor (%ProgramData%\ObvoTor, %LocalAppData%\Microsoft): entra a pasta do
                // programa dentro dela; a do editor só se estiver vazia, ou para revisão quando nenhum
                // outro programa do editor está instalado e nada dentro é de outro programa.
                if (pubFolder.Length >= 3 && folderN == pubFolder && !names.Contains(folderN))
                {
                    var inside = _sys.SubDirs(dir);
                    foreach (var child in inside)
                        if (pubNames.Contains(LeftoverGuard.Norm(Path.GetFileName(child))))
                            AddFolder(child, OfKind(LeftoverSafety.Safe), WhyOf("Pasta do programa, dentro da pasta do editor."));

                    if (pubUsable)
                    {
                        // An empty publisher folder holds nothing of anyone, so it is Safe even
                        // while other programs of the publisher are installed.
                        if (_sys.IsDirEmpty(dir))
                            AddFolder(dir, LeftoverSafety.Safe, "Pasta do editor, vazia.");
                        else if (!SamePublisherInstalled())
                        {
                            // Any subfolder owned by another installed program keeps the whole
                            // publisher folder out.
                            if (!inside.Any(OtherOwns))
                                AddFolder(dir, LeftoverSafety.Review, "Pasta do editor: pode ter dados do programa, mas também de outros programas dele.");
                        }
                    }
                }
                else if (!LeftoverGuard.IsBlockedName(folderN))
                {
                    if (names.Contains(folderN))
                        AddFolder(dir, OfKind(LeftoverSafety.Safe), WhyOf("Pasta com o nome do programa."));
                    else if (coreN.Length >= 6 && folderN.Length >= 6 && (folderN.Contains(coreN) || coreN.Contains(folderN)))
                        AddFolder(dir, LeftoverSafety.Review, "Nome parecido com o do programa.");
                }
            }
        }

        // Atalhos do menu Iniciar e da área de trabalho (.lnk) cujo destino não existe mais e que
        // apontam para a pasta do programa ou levam o nome dele. Atalho sem destino nunca entra.
        foreach (var (shortcutDir, recurse) in new[] { (_sys.Folders.StartMenuUser, true),
                                                        (_sys.Folders.StartMenuCommon, true),
                                                        (_sys.Folders.DesktopUser, false),
                                                        (_sys.Folders.DesktopCommon, false) })
        {
            if (!_sys.DirExists(shortcutDir)) continue;
            foreach (var lnk in _sys.Files(shortcutDir, "*.lnk", recurse))
            {
                var target = _sys.ShortcutTarget(lnk);
                // Only shortcuts whose target is gone are reported; an empty target, as for
                // shortcuts to shell locations, is skipped.
                if (string.IsNullOrEmpty(target) || _sys.FileExists(target) || _sys.DirExists(target))
                    continue;        // destino existe (ou é um local do computador)

                var byTarget = parent.Length > 3 && target.StartsWith(parent + "\\", StringComparison.OrdinalIgnoreCase);
                var byName = names.Contains(LeftoverGuard.Norm(Path.GetFileNameWithoutExtension(lnk)));
                if (byTarget || byName)
                    found.Add(new Leftover { Kind = LeftoverKind.File, Target = lnk,
                        Safety = byTarget ? LeftoverSafety.Safe : LeftoverSafety.Review,
                        Reason = "Atalho que aponta para um programa que não existe mais." });
            }
        }

        // Entrada na lista de programas instalados do Windows
        if (t.KeyPath.Length > 0 && _guard.RegistryKeyAllowed(t.Hive, t.KeyPath))
        {
            var parentPath = ParentOf(t.KeyPath);
            // The entry is listed only if the key still exists; ParentOf and LastOf split
            // "SOFTWARE\...\Uninstall\{id}" into its parent path and "{id}".
            if (_reg.SubKeys(t.Hive, parentPath).Contains(LastOf(t.KeyPath), StringComparer.OrdinalIgnoreCase))
                found.Add(new Leftover { Kind = LeftoverKind.RegistryKey, Hive = t.Hive, Target = t.KeyPath,
                    Safety = LeftoverSafety.Safe,
                    Reason = "A entrada do programa na lista de programas instalados." });
        }

        // Configurações do programa no registro: chave com o nome dele, ou dentro da chave do editor.
        foreach (var (hive, bases) in new[]
        {
            (RegHive.CurrentUser,  new[] { @"Software" }),
            (RegHive.LocalMachine, new[] { @"SOFTWARE", @"SOFTWARE\WOW6432Node" })
        })
        foreach (var baseKey in bases)
        {
            foreach (var sub in _reg.SubKeys(hive, baseKey))
            {
                var subN = LeftoverGuard.Norm(sub);
                // Blocked names are skipped, so generic keys such as a vendor-wide key are never
                // matched by name.
                if (subN.Length == 0 || LeftoverGuard.IsBlockedName(subN)) continue;
                var subPath = baseKey + @"\" + sub;

                if (names.Contains(subN))
                {
                    AddRegKey(hive, subPath, LeftoverSafety.Safe, "Configurações do programa no registro.");
                    continue;
                }

                // Chave do editor: dentro dela, a chave com o nome do programa.
                if (pubUsable && subN == pubN)
                {
                    var innerKeys = _reg.SubKeys(hive, subPath);
                    foreach (var inner in innerKeys)
                        if (pubNames.Contains(LeftoverGuard.Norm(inner)))
                            AddRegKey(hive, subPath + @"\" + inner, LeftoverSafety.Safe,
                                "Configurações do programa no registro (dentro da chave do editor).");

                    // Chave do editor sem subchaves nem valores: rastro seguro.
                    if (innerKeys.Count == 0 && _reg.ValueNames(hive, subPath).Count == 0)
                        AddRegKey(hive, subPath, LeftoverSafety.Safe, "Chave do editor, vazia.");
                }
            }
        }

        // Iniciar com o Windows (Run): valor apontando para o programa, ou com o nome dele mesmo
        foreach (var (hive, path) in new[]
        {
            (RegHive.CurrentUser,  @"Software\Microsoft\Windows\CurrentVersion\Run"),
            (RegHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"),
            (RegHive.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run")
        })
        {
            foreach (var valueName in _reg.ValueNames(hive, path))
            {
                var cmd = _reg.Get(hive, path, valueName) as string ?? "";
                // Matching by folder needs more than five characters, so a bare drive such as
                // "C:\" cannot make every command match.
                var pointsHere = parent.Length > 5 && cmd.Contains(parent, StringComparison.OrdinalIgnoreCase);
                var byName = names.Contains(LeftoverGuard.Norm(valueName));
                if (!pointsHere && !byName) continue;

                var exe = ExeOf(cmd);
                // Safe only when the executable can be read from the command and is missing; an
                // unparsable command stays in review.
                var dangling = exe.Length > 0 && !_sys.FileExists(exe);
                if (_guard.RegistryValueAllowed(hive, path, valueName))
                    found.Add(new Leftover { Kind = LeftoverKind.RegistryValue, Hive = hive, Target = path, ValueName = valueName,
                        Safety = dangling ? LeftoverSafety.Safe : LeftoverSafety.Review,
                        Reason = dangling ? "Abria com o Windows, mas o programa não existe mais." : "Abre com o Windows e o programa ainda existe." });
            }
        }

        // App Paths do Windows: chave cujo executável ficava na pasta do programa e não existe mais.
        const string appPaths = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths";
        foreach (var sub in _reg.SubKeys(RegHive.LocalMachine, appPaths))
        {
            // The empty value name reads the key's default value, which holds the executable path.
            var exe = ExeOf(_reg.Get(RegHive.LocalMachine, appPaths + @"\" + sub, "") as string ?? "");
            if (parent.Length > 5 && exe.StartsWith(parent + "\\", StringComparison.OrdinalIgnoreCase) && !_sys.FileExists(exe))
                AddRegKey(RegHive.LocalMachine, appPaths + @"\" + sub, LeftoverSafety.Safe, "Atalho de execução de um programa que não existe mais.");
        }

        // Tarefas agendadas que abrem o programa ou levam o nome dele.
        // As do próprio Windows não casam pelo nome.
        foreach ((string path, string action) task in _sys.Tasks())
        {
            var pointsHere = parent.Length > 5 && task.action.Contains(parent, StringComparison.OrdinalIgnoreCase);
            // Nome sem versão: a tarefa pode levar a versão que estava instalada quando foi criada.
            var byName = coreN.Length >= 6 && LeftoverGuard.Norm(task.path).Contains(coreN)
                         && !task.path.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase);

            if (pointsHere || byName)
            {
                var exe = ExeOf(task.action);
                // A task found only by name is never Safe, even if its executable is missing.
                var dangling = pointsHere && exe.Length > 0 && !_sys.FileExists(exe);
                found.Add(new Leftover { Kind = LeftoverKind.Task, Target = task.path,
                    Safety = dangling ? LeftoverSafety.Safe : LeftoverSafety.Review,
                    Reason = dangling ? "Tarefa que abria um programa que não existe mais." : "Tarefa agendada com o nome (ou a pasta) do programa." });
            }
        }

        // Serviços que rodavam o programa ou levam o nome dele. Os do próprio Windows ficam de fora.
        foreach ((string name, string display, string image) svc in _sys.Services())
        {
            // System service images are skipped before any match, so a Windows service never
            // appears even if its path contains the folder.
            if (_guard.IsSystemImage(svc.image)) continue;

            var pointsHere = parent.Length > 5 && svc.image.Contains(parent, StringComparison.OrdinalIgnoreCase);
            var byName = coreN.Length >= 6 && (LeftoverGuard.Norm(svc.name).Contains(coreN) || LeftoverGuard.Norm(svc.display).Contains(coreN));
            if (pointsHere || byName)
            {
                var exe = ExeOf(svc.image);
                var dangling = pointsHere && exe.Length > 0 && !_sys.FileExists(exe);
                found.Add(new Leftover { Kind = LeftoverKind.Service, Target = svc.name, ImagePath = svc.image,
                    Safety = dangling ? LeftoverSafety.Safe : LeftoverSafety.Review,
                    Reason = dangling ? "Serviço que rodava um programa que não existe mais." : "Serviço com o nome (ou a pasta) do programa." });
            }
        }

        // Pastas e arquivos dentro de uma pasta já relacionada como Safe saem junto com ela.
        var folders = found.Where(x => x.Kind == LeftoverKind.Folder && x.Safety == LeftoverSafety.Safe)
                           .Select(x => x.Target.TrimEnd('\\')).ToList();
        // Only folders and files are covered; keys, values, tasks and services are kept even when
        // their paths lie under a Safe folder.
        bool Covered(Leftover x) => x.Kind is LeftoverKind.Folder or LeftoverKind.File
                                 && folders.Any(d => x.Target.TrimEnd('\\').StartsWith(d + "\\", StringComparison.OrdinalIgnoreCase));
        // Sorting by Safety puts Safe before Review, since that is the enum order.
        return found.Where(x => !Covered(x)).OrderBy(x => x.Safety).ThenBy(x => x.Kind).ThenBy(x => x.Target, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static string ParentOf(string path) => path.Contains('\\') ? path[..path.LastIndexOf('\\')] : "";
    private static string LastOf(string path) => path.Contains('\\') ? path[(path.LastIndexOf('\\') + 1)..] : path;

    /// <summary>Executável de uma linha de comando: o trecho entre aspas, até ".exe", ou a primeira palavra.</summary>
    public static string ExeOf(string command)
    {
        var c = (command ?? "").Trim();
        if (c.Length == 0) return "";
        if (c[0] == '"')
        {
            var close = c.IndexOf('"', 1);
            // An unclosed or empty quote, as in "\"C:\\a b", returns the text without quotes.
            return close <= 1 ? c.Trim('"') : c.Substring(1, close - 1);
        }
        var exeEnd = c.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        // Without quotes, the cut is at the first ".exe": "C:\\Prog Files\\x.exe /s" gives
        // "C:\\Prog Files\\x.exe"; with no ".exe", the first word.
        return exeEnd <= 0 ? c.Split(' ')[0] : c[..(exeEnd + 4)];
    }

    /// <summary>
    /// Matches a trailing version such as " v8.5" or " 2024_1"; a plain trailing number like " 7"
    /// is also removed.
    /// </summary>
    private static readonly Regex VersionTail = new(@"\s+v?\d+([._]\d+)*\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Removes every bracketed group, not just trailing ones, so "Foo (beta) Pro" becomes "Foo
    /// Pro".
    /// </summary>
    private static readonly Regex Parens = new(@"\s*[\(\[][^\)\]]*[\)\]]", RegexOptions.Compiled);
    private static readonly Regex ArchTail = new(@"\s*[-–]?\s*(x64|x86|64-?bit|32-?bit|win64|win32)\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex PubTail = new(@"[\s,.]+(inc|incorporated|corp|corporation|ltd|limited|llc|gmbh|co|company|sa|s\.a|ab|bv|oy|srl|pty|software|technologies|technology)\.?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
