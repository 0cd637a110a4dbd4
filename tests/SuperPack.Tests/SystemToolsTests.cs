using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;
using ObvoTor.SuperPack.App.Ui;
using ObvoTor.SuperPack.App.Ui.Dialogs;
using ObvoTor.SuperPack.App.Ui.Pages;
using ObvoTor.SuperPack.Core;
using ObvoTor.SuperPack.Core.Diagnostics;
using ObvoTor.SuperPack.Core.Drivers;
using ObvoTor.SuperPack.Core.Formatacao;
using ObvoTor.SuperPack.Core.Games;
using ObvoTor.SuperPack.Core.Payload;
using ObvoTor.SuperPack.Core.Tweaks;
using ObvoTor.SuperPack.Core.Uninstall;

namespace ObvoTor.SuperPack.Tests;

/// <summary>Desinstalar, drivers, formatação, MSI mode e diagnóstico, pelo que esta máquina tem (stubs/bin no PATH).</summary>
public sealed class SystemToolsTests : IDisposable
{
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sp-sys-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly string _tag = "Zeta" + Guid.NewGuid().ToString("N")[..6];
    private static readonly string State = (Environment.GetEnvironmentVariable("SUPERPACK_STANDIN_LOG") ?? "/tmp/superpack-standins.log") + ".state";
    private readonly List<(RegistryHive Hive, string Path)> _keys = new();

    public void Dispose()
    {
        foreach (var (hive, path) in _keys)
            try { using var b = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64); b.DeleteSubKeyTree(path, false); } catch { }
        try { using var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true); run?.DeleteValue(_tag, false); } catch { }
        foreach (var f in new[] { "wu-drivers.txt", "wu-installed.txt" }.Select(n => Path.Combine(State, n)).Where(File.Exists))
            File.WriteAllLines(f, File.ReadAllLines(f).Where(l => !l.Contains(_tag)));
        try { File.Delete(Path.Combine(State, "tasks", _tag + " Atualizar")); } catch { }
        try { Directory.Delete(_dir, true); } catch { }
    }

    private RegistryKey Key(RegistryHive hive, string path)
    {
        _keys.Add((hive, path));
        using var b = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        return b.CreateSubKey(path)!;
    }

    /// <summary>Mono's registry keeps key names in lower case.</summary>
    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static string Run(string exe, string args)
    {
        var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true })!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    [Fact]
    public void Uninstall_lists_the_program_runs_its_uninstaller_and_removes_the_chosen_leftovers()
    {
        var install = Directory.CreateDirectory(Path.Combine(_dir, _tag)).FullName;
        File.WriteAllText(Path.Combine(install, "zeta.exe"), "");
        var entry = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + _tag + "_is1";
        using (var k = Key(RegistryHive.CurrentUser, entry))
        {
            k.SetValue("DisplayName", _tag);
            k.SetValue("Publisher", "Zeta Labs");
            k.SetValue("DisplayVersion", "1.0");
            k.SetValue("EstimatedSize", 2048, RegistryValueKind.DWord);
            k.SetValue("InstallLocation", install);
            k.SetValue("UninstallString", "unins000.exe /SILENT /DIR=" + install + " /KEY=HKCU/" + entry.Replace('\\', '/'));
        }
        using (var k = Key(RegistryHive.CurrentUser, @"Software\" + _tag)) k.SetValue("Tema", "escuro");
        using (var k = Key(RegistryHive.CurrentUser, @"Software\Zeta Labs\" + _tag)) k.SetValue("Janela", 1);
        _keys.Add((RegistryHive.CurrentUser, @"Software\Zeta Labs"));
        using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!) k.SetValue(_tag, "\"" + install + "/zeta.exe\" --bandeja");
        Run("schtasks.exe", "/Create /TN \"\\" + _tag + " Atualizar\" /SC DAILY /TR \"" + install + "/update.exe\" /F");

        var svc = new UninstallService(backupRoot: Path.Combine(_dir, "backup"));
        var program = svc.Programs().Single(p => p.Name == _tag);
        Assert.Equal(("Zeta Labs", 2048L * 1024), (program.Publisher, program.SizeBytes));

        var (code, why) = svc.RunUninstaller(program, false, 60_000);
        Assert.True(code == 0, why);
        Assert.False(Directory.Exists(install));
        Assert.False(svc.StillListed(program));

        var found = svc.FindLeftovers(ScanTarget.From(program), svc.Programs());
        var key = found.Single(f => f.Kind == LeftoverKind.RegistryKey && Same(f.Target, @"Software\" + _tag));
        var vendorKey = found.Single(f => f.Kind == LeftoverKind.RegistryKey && Same(f.Target, @"Software\Zeta Labs\" + _tag));
        var run = found.Single(f => f.Kind == LeftoverKind.RegistryValue && f.ValueName == _tag);
        var task = found.Single(f => f.Kind == LeftoverKind.Task && f.Target == "\\" + _tag + " Atualizar");
        Assert.All(new[] { key, vendorKey, run, task }, f => Assert.Equal(LeftoverSafety.Safe, f.Safety));

        var report = svc.Remove(_tag, new[] { key, run, task });
        Assert.Equal(3, report.Removed);
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\" + _tag));
        Assert.NotNull(Registry.CurrentUser.OpenSubKey(@"Software\Zeta Labs\" + _tag));
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!.GetValue(_tag));
        Assert.DoesNotContain(svc.FindLeftovers(ScanTarget.From(program), svc.Programs()), f => f.Kind == LeftoverKind.Task);
        Assert.Equal(new[] { "registro-01.reg", "registro-02.reg", "relatorio.txt", "tarefa-03.xml" },
            Directory.GetFiles(report.BackupFolder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
    }

    [Fact]
    public void Drivers_scan_lists_this_pcs_devices_matches_an_offered_update_and_installs_it()
    {
        var service = new DriverService(new RealCommandRunner(), Path.Combine(_dir, "drivers"));
        var devices = service.Inventory(out var error);
        Assert.Equal("", error);
        Assert.Equal(Directory.GetDirectories("/sys/bus/pci/devices").Length, devices.Count);
        var target = devices.First(d => d.HardwareIds.Count > 0);

        Directory.CreateDirectory(State);
        var id = Guid.NewGuid().ToString();
        File.AppendAllText(Path.Combine(State, "wu-drivers.txt"),
            string.Join("|", id, "3", "Driver " + _tag, target.DeviceClass, "Fabricante", "Modelo", target.HardwareIds[0], "2031-01-15", "1048576") + "\n");

        var scan = service.Scan();
        Assert.Equal("", scan.SearchError);
        var device = scan.Devices.Single(d => d.DeviceId == target.DeviceId);
        Assert.Equal((DriverStatus.UpdateAvailable, id), (device.Status, device.Update!.Id));
        Assert.DoesNotContain(scan.OtherUpdates, u => u.Id == id);

        var result = service.Install(device.Update);
        Assert.Equal((true, "Instalado."), (result.Ok, result.Message));
        Assert.False(service.Install(device.Update).Ok);
    }

    [Fact]
    public void Format_diagnosis_checks_this_machines_disk()
    {
        var diagnosis = new FormatDiagnostics(new RealCommandRunner(), new FormatStateStore(Path.Combine(_dir, "estado.json"))).Run(null, 0);

        Assert.Equal(new[] { "iso", "space", "disk", "firmware", "bitlocker", "power" }, diagnosis.Checks.Select(c => c.Id));
        Assert.Contains(FormatDiagnostics.Gb(FormatDiagnostics.RequiredBytes(null, 0)), diagnosis.Checks.Single(c => c.Id == "space").Detail);
        Assert.Equal(Directory.Exists("/sys/firmware/efi") ? "UEFI" : "CSM", diagnosis.Firmware);
        Assert.Equal(diagnosis.Checks.All(c => c.Level != CheckLevel.Block), diagnosis.CanContinue);
    }

    [Fact]
    public void Format_diagnosis_blocks_while_a_preparation_is_saved()
    {
        var store = new FormatStateStore(Path.Combine(_dir, "estado.json"));
        store.Save(new FormatState { Stage = "ready" });

        var diagnosis = new FormatDiagnostics(new RealCommandRunner(), store).Run(null, 0);

        Assert.Equal(CheckLevel.Block, diagnosis.Checks.Single(c => c.Id == "state").Level);
        Assert.False(diagnosis.CanContinue);
    }

    /// <summary>Runs the job with the stand-ins recording into a log of this test's own and returns the calls.</summary>
    private string[] Calls(Action job)
    {
        var log = Path.Combine(_dir, "chamadas.log");
        Environment.SetEnvironmentVariable("SUPERPACK_STANDIN_LOG", log);
        try { job(); }
        finally { Environment.SetEnvironmentVariable("SUPERPACK_STANDIN_LOG", null); }
        return File.Exists(log) ? File.ReadAllLines(log) : [];
    }

    [Fact]
    public void Format_setup_shrinks_c_and_gives_the_space_back_when_the_partition_is_not_made()
    {
        var runner = new RealCommandRunner();
        var store = new FormatStateStore(Path.Combine(_dir, "estado.json"));
        var kit = new FormatKit { Runner = runner, Mounter = new RealIsoMounter(runner), Store = store };
        var iso = new IsoInfo { Path = Path.Combine(_dir, "win11.iso"), IsWindowsSetup = true, FileBytes = 5L << 30 };
        var shrinkTo = kit.Diagnostics.Run(iso, 0).SystemBytes - FormatDiagnostics.RequiredBytes(iso, 0);
        SetupResult result = null!;

        var calls = Calls(() => result = kit.Setup.Prepare(iso, null, 0, null, CancellationToken.None));

        // O substituto do PowerShell não cria partições: a preparação para no passo 3 e desfaz o passo 2.
        Assert.Equal("Não consegui criar a partição: o Windows não respondeu.", result.Error);
        Assert.Equal(new[] { "O C: voltou ao tamanho original." }, result.RollbackNotes);
        Assert.Null(store.Load());
        var ps = calls.Where(c => c.StartsWith("powershell.exe")).ToList();
        int shrink = ps.FindIndex(c => c.Contains("Resize-Partition -DriveLetter C -Size " + shrinkTo + " "));
        int create = ps.FindIndex(c => c.Contains("New-Partition -DiskNumber 0 -UseMaximumSize"));
        int back = ps.FindIndex(c => c.Contains("Resize-Partition -DriveLetter C -Size (Get-PartitionSupportedSize -DriveLetter C).SizeMax"));
        Assert.True(shrink >= 0 && create > shrink && back > create, string.Join("\n", ps));
        Assert.DoesNotContain(calls, c => c.StartsWith("bcdedit.exe"));
    }

    [Fact]
    public void Format_backup_exports_the_drivers_into_its_folder_and_reports_what_it_could_not_save()
    {
        var dir = Path.Combine(_dir, "SOLRITRA-Backup");
        BackupReport report = null!;

        var calls = Calls(() => report = new FormatBackupService(new RealCommandRunner(), dir, null).Run());

        Assert.Contains("dism.exe /online /export-driver /destination:" + Path.Combine(dir, "Drivers"), calls);
        Assert.True(Directory.Exists(Path.Combine(dir, "Drivers")) && Directory.Exists(Path.Combine(dir, "WiFi")));
        Assert.Contains(calls, c => c.StartsWith("powershell.exe") && c.Contains("OA3xOriginalProductKey"));
        Assert.Equal((dir, 0, ""), (report.Dir, report.Drivers, report.OemKey));
        Assert.Equal(new[] { "Wi-Fi: nenhuma rede salva (o PC pode não ter placa Wi-Fi)." }, report.Problems);
        Assert.False(File.Exists(Path.Combine(dir, "chave-windows.txt")));
    }

    [Fact]
    public void Msi_mode_lists_devices_and_a_backup_restores_their_state()
    {
        var root = MsiDeviceScanner.EnumRoot + @"\VEN_" + _tag;
        _keys.Add((RegistryHive.LocalMachine, root));
        using (var k = Key(RegistryHive.LocalMachine, root + @"\rede")) { k.SetValue("DeviceDesc", "@net.inf,%rede%;Placa de rede " + _tag); k.SetValue("Class", "Net"); }
        using (var k = Key(RegistryHive.LocalMachine, root + @"\rede" + MsiDeviceScanner.MsiKey)) k.SetValue("MSISupported", 1, RegistryValueKind.DWord);
        using (var k = Key(RegistryHive.LocalMachine, root + @"\rede" + MsiDeviceScanner.PriorityKey)) k.SetValue("DevicePriority", 3, RegistryValueKind.DWord);
        using (var k = Key(RegistryHive.LocalMachine, root + @"\som")) { k.SetValue("DeviceDesc", "Som " + _tag); k.SetValue("Class", "MEDIA"); }

        var mine = MsiDeviceScanner.Scan().Where(d => d.Path.StartsWith(root + @"\", StringComparison.OrdinalIgnoreCase)).ToList();
        Assert.Equal(new[] { ("Placa de rede " + _tag, "Ativado", "Alta"), ("Som " + _tag, "Padrão", "Padrão") },
            mine.Select(d => (d.Name, d.MsiDisplay, d.PriorityDisplay)));

        var file = MsiBackupStore.Create(mine);
        try
        {
            var reg = new RealRegistry();
            reg.Set(RegHive.LocalMachine, root + @"\rede" + MsiDeviceScanner.MsiKey, "MSISupported", RegKind.DWord, 0u);
            reg.Delete(RegHive.LocalMachine, root + @"\rede" + MsiDeviceScanner.PriorityKey, "DevicePriority");
            reg.Set(RegHive.LocalMachine, root + @"\som" + MsiDeviceScanner.MsiKey, "MSISupported", RegKind.DWord, 1u);

            Assert.Equal((2, 0), MsiBackupStore.Restore(MsiBackupStore.Read(file)));
            Assert.Equal(new[] { ("Ativado", "Alta"), ("Padrão", "Padrão") },
                MsiDeviceScanner.Scan().Where(d => d.Path.StartsWith(root + @"\", StringComparison.OrdinalIgnoreCase)).Select(d => (d.MsiDisplay, d.PriorityDisplay)));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void Diagnostics_show_this_machines_hardware_and_disks()
    {
        var snapshot = HardwareSnapshot.Collect();
        var cpu = File.ReadLines("/proc/cpuinfo").First(l => l.StartsWith("model name")).Split(':')[1].Trim();
        var ramKb = long.Parse(File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]);
        Assert.Equal((cpu, FormatDiagnostics.Gb(ramKb * 1024)), (snapshot.Processor, snapshot.Memory));

        var listed = Run("/usr/sbin/smartctl", "--scan").Split('\n').Count(l => l.StartsWith("/dev/"));
        Assert.Equal(listed, SmartDiskScanner.Scan("/usr/sbin/smartctl").Count);
    }

    [Fact]
    public void Smart_health_marks_worn_or_failing_disks()
    {
        var smartctl = Path.Combine(_dir, "smartctl");
        File.WriteAllText(smartctl, "#!/bin/sh\ncase \"$*\" in\n" +
            "  *--scan*) echo '{\"devices\":[{\"name\":\"/dev/nvme0\",\"type\":\"nvme\"},{\"name\":\"/dev/sda\",\"type\":\"sat\"},{\"name\":\"/dev/sdb\",\"type\":\"sat\"}]}' ;;\n" +
            "  *nvme0*) echo '{\"model_name\":\"NVMe A\",\"smart_status\":{\"passed\":true},\"temperature\":{\"current\":41},\"power_on_time\":{\"hours\":1200},\"nvme_smart_health_information_log\":{\"percentage_used\":3,\"critical_warning\":0}}' ;;\n" +
            "  *sda*) echo '{\"model_name\":\"HD B\",\"smart_status\":{\"passed\":true},\"ata_smart_attributes\":{\"table\":[{\"id\":5,\"value\":100,\"raw\":{\"value\":8}}]}}' ;;\n" +
            "  *sdb*) echo '{\"model_name\":\"HD C\",\"smart_status\":{\"passed\":false}}'; exit 8 ;;\nesac\n");
        Run("chmod", "+x \"" + smartctl + "\"");

        var disks = SmartDiskScanner.Scan(smartctl);

        Assert.Equal(new[] { ("NVMe A", "SAUDÁVEL", "97%", "41 °C"), ("HD B", "ATENÇÃO", "—", "—"), ("HD C", "CRÍTICO", "—", "—") },
            disks.Select(d => (d.Model, d.Health, d.Life, d.Temperature)));
        Assert.Contains("8 setores realocados", disks[1].AlertSummary);
    }

    private static string CpuName => File.ReadLines("/proc/cpuinfo").First(l => l.StartsWith("model name")).Split(':')[1].Trim();

    private static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    private static void PumpUntil(Func<bool> done)
    {
        var sw = Stopwatch.StartNew();
        while (!done() && sw.Elapsed < TimeSpan.FromSeconds(60)) { Application.DoEvents(); Thread.Sleep(20); }
    }

    /// <summary>Builds the stand-in pack (stubs/payload/make_pack.py) and unpacks it as Preparar does, into a folder of
    /// the work folder, where the pages look for their tools (or, asked, into the work folder itself, with the one that was
    /// there put aside); the returned action removes it again.</summary>
    private Action Prepare(bool intoWorkDir = false)
    {
        var repo = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(repo.FullName, "SuperPack.sln"))) repo = repo.Parent!;
        var pack = Path.Combine(_dir, PayloadInstaller.PackFileName);
        Run("python3", "\"" + Path.Combine(repo.FullName, "stubs", "payload", "make_pack.py") + "\" \"" + pack + "\"");
        var target = intoWorkDir ? SolritraInfo.WorkDir : Path.Combine(SolritraInfo.WorkDir, "teste-" + _tag);
        var aside = SolritraInfo.WorkDir + "-" + _tag;
        if (intoWorkDir && Directory.Exists(target)) Directory.Move(target, aside);
        new PayloadInstaller(target).InstallAsync(pack).GetAwaiter().GetResult();
        return () =>
        {
            Directory.Delete(target, true);
            if (Directory.Exists(aside)) Directory.Move(aside, target);
            else if (Directory.Exists(SolritraInfo.WorkDir) && !Directory.EnumerateFileSystemEntries(SolritraInfo.WorkDir).Any()) Directory.Delete(SolritraInfo.WorkDir);
        };
    }

    [Fact]
    public void CpuZ_page_runs_the_prepared_cpuz_and_saves_its_report_of_this_machine()
    {
        var unprepare = Prepare();
        var asked = new List<string>();
        AppDialog.TestAnswer = (text, _) => { asked.Add(text); return DialogResult.No; };
        try
        {
            using var page = new CpuZPage(null!);
            Assert.Contains(All(page).OfType<Label>(), l => l.Text.EndsWith("— pronto para uso"));
            var heading = All(page).OfType<Label>().Single(l => l.Text == "ITENS PARA CONFERÊNCIA");
            Assert.True(All(page).OfType<Label>().Single(l => l.Text.StartsWith("•  Processador")).Top >= heading.Bottom);
            var button = All(page).OfType<ModernButton>().Single(b => b.Text == "Gerar relatório");
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(button, [EventArgs.Empty]);
            PumpUntil(() => asked.Count > 0);

            Assert.StartsWith("Relatório criado com sucesso.", Assert.Single(asked));
            var report = asked[0].Split('\n')[2];
            try { Assert.Contains("\tName\t\t\t" + CpuName, File.ReadAllText(report)); }
            finally { File.Delete(report); }
        }
        finally { AppDialog.TestAnswer = null; unprepare(); }
    }

    [Fact]
    public void Advanced_diagnostics_shows_live_sensors_from_the_prepared_library()
    {
        var unprepare = Prepare();
        try
        {
            using var form = new Form();
            form.Controls.Add(new AdvancedDiagnosticsPage(null!));
            form.Show();
            var sensors = All(form).OfType<DarkListView>().Single(l => l.Columns[0].Text == "Sensor");
            PumpUntil(() => sensors.Items.Count > 0);

            Assert.Contains(sensors.Items.Cast<ListViewItem>(), i => i.Text.StartsWith(CpuName + " · ") && i.SubItems[1].Text.EndsWith(" MHz"));
        }
        finally { unprepare(); }
    }

    [Fact]
    public void Stability_test_finds_the_prepared_occt_and_hwinfo_and_reports_them_with_the_checklist()
    {
        var unprepare = Prepare(intoWorkDir: true);
        try
        {
            using var page = new StressTestPage(null!);
            var (occt, hwinfo) = (Path.Combine(SolritraInfo.WorkDir, "OCCT.exe"), Path.Combine(SolritraInfo.WorkDir, "HWiNFO64.exe"));
            var labels = All(page).OfType<Label>().Select(l => l.Text).ToList();
            Assert.True(labels.Contains(occt) && labels.Contains(hwinfo), string.Join(" | ", labels));
            Assert.Equal(2, All(page).OfType<ModernButton>().Count(b => b.Text == "Abrir" && b.Enabled));

            SynchronizationContext.SetSynchronizationContext(null);   // the report's await resumes here, not on a WinForms loop
            foreach (var check in All(page).OfType<CheckBox>().Where(c => c.Text is "OCCT sem erros" or "Sem artefatos visuais")) check.Checked = true;
            var report = ((Task<string>)typeof(StressTestPage).GetMethod("BuildReportAsync", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(page, [])!).GetAwaiter().GetResult().Split('\n').Select(l => l.TrimEnd('\r')).ToList();
            Assert.Contains(report, l => l.StartsWith("OCCT: ") && l.EndsWith(occt));
            Assert.Contains(report, l => l.StartsWith("HWiNFO: ") && l.EndsWith(hwinfo));
            Assert.Equal(new[] { "[OK] OCCT sem erros", "[  ] Temperaturas dentro do esperado", "[  ] Sem travamentos ou reinicializações", "[OK] Sem artefatos visuais" },
                report.SkipWhile(l => l != "CHECKLIST").Skip(1).Take(4));
        }
        finally { unprepare(); }
    }
}
