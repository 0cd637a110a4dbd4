/*
 * Builds the alerts settings tab, with three on/off toggles and four temperature steppers on one
 * rounded card, all read from and written back to a MonitorSettingsStore. Load fills the controls
 * while _loading is set, so that filling them does not write anything back. After that, every
 * toggle or stepper change reaches Persist, which re-reads the store, keeps its sustain and repeat
 * values, and saves each limit only if it differs from this machine's defaults. OnLimitChanged
 * keeps warning below danger before persisting, UseDefaults saves settings without limits and
 * reloads, and the view reloads each time it becomes visible.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ObvoTor.SuperPack.App.UiTokens;
using ObvoTor.SuperPack.Core.Monitor;

namespace ObvoTor.SuperPack.App.Ui.Pages;

/// <summary>
/// A aba "Avisos" do monitor em meio escudo: liga/desliga, como avisar e os
/// limites de cada componente.
/// </summary>
public sealed class MonitorAlertsView : UserControl
{
    private readonly MonitorSettingsStore _store;
    /// <summary>
    /// Invoked every time defaults or effective limits are resolved, so each Load, Persist and
    /// label refresh uses the processor name current at that moment.
    /// </summary>
    private readonly Func<string> _cpuName;

    private readonly SettingToggle _enabled;
    private readonly SettingToggle _windows;
    private readonly SettingToggle _sound;
    private readonly NumberStepper _cpuWarn, _cpuDanger, _gpuWarn, _gpuDanger;
    private readonly Label _hint;
    private readonly Label _defaults;
    /// <summary>
    /// True only while Load pushes stored values into the controls; Persist and OnLimitChanged
    /// return at once while it is set, so loading neither saves nor reshuffles limits.
    /// </summary>
    private bool _loading;

    /// <summary>Disparado pelo botão 'Testar alerta'.</summary>
    public Action? TestAlert { get; set; }

    /// <summary>
    /// Read-only access to the inner controls and the defaults text, so code outside the view can
    /// read or drive them.
    /// </summary>
    public SettingToggle EnabledToggle => _enabled;
    public SettingToggle WindowsToggle => _windows;
    public SettingToggle SoundToggle => _sound;
    public NumberStepper CpuWarn => _cpuWarn;
    public NumberStepper CpuDanger => _cpuDanger;
    public NumberStepper GpuWarn => _gpuWarn;
    public NumberStepper GpuDanger => _gpuDanger;
    public string DefaultsText => _defaults.Text;

    public MonitorAlertsView(MonitorSettingsStore store, Func<string> cpuName)
    {
        _store = store;
        _cpuName = cpuName;
        BackColor = Theme.Background;
        Dock = DockStyle.Fill;
        Padding = new Padding(32, 12, 32, 16);

        var card = new RoundedPanel
        {
            Radius = 16,
            BackColor = Theme.Surface,
            BorderColor = Theme.Border,
            Location = new Point(32, 12),
            Size = new Size(760, 470),
        };
        Controls.Add(card);

        // Row stacks toggles 70 px apart from y = 14: index 0 at 14, 1 at 84, 2 at 154, leaving
        // space above the limits header at 232.
        _enabled = Row(card, 0, "Avisar quando a temperatura ficar alta",
            "O SuperPack vigia em segundo plano, mesmo com a janela fechada.");
        _windows = Row(card, 1, "Aviso do Windows",
            "Um balão perto do relógio com o que está acontecendo.");
        _sound = Row(card, 2, "Som de alerta",
            "Toca um som para chamar a sua atenção.");

        card.Controls.Add(new Label
        {
            Text = "LIMITES DE TEMPERATURA",
            Location = new Point(22, 232), AutoSize = true,
            ForeColor = Theme.TextMuted,
            Font = new Font(Theme.Family, 8.5f, FontStyle.Bold),
            BackColor = Theme.Surface,
        });
        card.Controls.Add(new Label
        {
            Text = "Atenção", Location = new Point(250, 258), AutoSize = true,
            ForeColor = Theme.TextMuted, Font = new Font(Theme.Family, 9f),
            BackColor = Theme.Surface,
        });
        card.Controls.Add(new Label
        {
            Text = "Perigo", Location = new Point(430, 258), AutoSize = true,
            ForeColor = Theme.TextMuted, Font = new Font(Theme.Family, 9f),
            BackColor = Theme.Surface,
        });

        card.Controls.Add(new Label
        {
            Text = "Processador", Location = new Point(22, 286), Size = new Size(200, 28),
            ForeColor = Theme.Text,
            Font = new Font(Theme.Family, 10.5f, FontStyle.Bold),
            BackColor = Theme.Surface, TextAlign = ContentAlignment.MiddleLeft,
        });
        card.Controls.Add(new Label
        {
            Text = "Placa de vídeo", Location = new Point(22, 336), Size = new Size(200, 28),
            ForeColor = Theme.Text,
            Font = new Font(Theme.Family, 10.5f, FontStyle.Bold),
            BackColor = Theme.Surface, TextAlign = ContentAlignment.MiddleLeft,
        });

        // Warning steppers sit at x = 250 and danger steppers at x = 430, under the column labels
        // at y = 258; the processor row is at y = 282 and the graphics row at y = 332.
        _cpuWarn = Stepper(card, 250, 282);
        _cpuDanger = Stepper(card, 430, 282);
        _gpuWarn = Stepper(card, 250, 332);
        _gpuDanger = Stepper(card, 430, 332);

        _defaults = new Label
        {
            Location = new Point(22, 384), Size = new Size(520, 22),
            ForeColor = Theme.TextMuted,
            Font = new Font(Theme.Family, 8.5f),
            BackColor = Theme.Surface,
        };

        var back = new Label
        {
            Text = "Usar os limites padrão",
            Location = new Point(22, 408), AutoSize = true,
            ForeColor = Theme.Accent, Cursor = Cursors.Hand,
            Font = new Font(Theme.Family, 9f, FontStyle.Bold),
            BackColor = Theme.Surface,
            AccessibleRole = AccessibleRole.PushButton,
        };
        back.Click += (_, _) => UseDefaults();

        // Right-aligned in the card: 760 − 22 margin − 160 width puts it at x = 578.
        var test = new ModernButton
        {
            Text = "Testar alerta", Radius = 10,
            Size = new Size(160, 38),
            Location = new Point(card.Width - 22 - 160, 400),
            Cursor = Cursors.Hand,
            Font = new Font(Theme.Family, 9f, FontStyle.Bold),
            FillColor = Theme.Surface, HoverColor = Theme.SurfaceHover,
            BorderColor = Theme.Accent, ForeColor = Theme.Accent,
        };
        test.Click += (_, _) => TestAlert?.Invoke();

        _hint = new Label
        {
            Location = new Point(22, 442), Size = new Size(716, 20),
            ForeColor = Theme.TextMuted,
            Font = new Font(Theme.Family, 8.5f),
            BackColor = Theme.Surface,
            Text = "O aviso só aparece depois de 10 segundos seguidos acima do limite "
                 + "(picos curtos são normais) e se repete a cada 3 minutos.",
        };

        card.Controls.Add(_defaults);
        card.Controls.Add(back);
        card.Controls.Add(test);
        card.Controls.Add(_hint);

        // Runs before the change handlers below are attached, so the first fill cannot reach
        // Persist even apart from the _loading guard.
        Load();

        _enabled.CheckedChanged += (_, _) => Persist();
        _windows.CheckedChanged += (_, _) => Persist();
        _sound.CheckedChanged += (_, _) => Persist();
        // Each handler passes its own stepper, so OnLimitChanged knows which value the user moved.
        foreach (var s in new[] { _cpuWarn, _cpuDanger, _gpuWarn, _gpuDanger })
            s.ValueChanged += (_, _) => OnLimitChanged(s);

        // Ao reaparecer, relê o que está salvo.
        VisibleChanged += (_, _) => { if (Visible) Load(); };
    }

    private SettingToggle Row(RoundedPanel card, int i, string title, string desc)
    {
        var t = new SettingToggle
        {
            Title = title, Description = desc,
            Location = new Point(6, 14 + i * 70),
            Width = card.Width - 12,
            BackColor = Theme.Surface,
        };
        card.Controls.Add(t);
        return t;
    }

    private static NumberStepper Stepper(RoundedPanel card, int x, int y)
    {
        var s = new NumberStepper
        {
            Location = new Point(x, y),
            BackColor = Theme.Surface,
        };
        card.Controls.Add(s);
        return s;
    }

    /// <summary>
    /// Recomputed on every access from the current processor name through TempLimits.For; nothing
    /// is cached.
    /// </summary>
    private TempLimits Defaults => TempLimits.For(_cpuName());

    /// <summary>Preenche tudo com o que está salvo agora.</summary>
    public void Load()
    {
        _loading = true;
        var s = _store.Load();
        // The stored settings resolve the effective limits for this processor name, and those are
        // what the steppers show.
        var l = s.LimitsFor(_cpuName());
        _enabled.Checked = s.AlertsEnabled;
        _windows.Checked = s.NotifyWindows;
        _sound.Checked = s.NotifySound;
        _cpuWarn.SetSilently(l.CpuWarn);
        _cpuDanger.SetSilently(l.CpuDanger);
        _gpuWarn.SetSilently(l.GpuWarn);
        _gpuDanger.SetSilently(l.GpuDanger);
        _loading = false;
        // Called after _loading is cleared; it only rewrites the label text and never touches the
        // store.
        RefreshDefaultsText();
    }

    private void RefreshDefaultsText()
    {
        var d = Defaults;
        // Shows the defaults as warning / danger pairs, e.g. "processador 80 / 90 °C · placa de
        // vídeo 75 / 85 °C" for limits of 80, 90, 75 and 85.
        _defaults.Text = $"Padrão para este PC: processador {d.CpuWarn} / {d.CpuDanger} °C · "
                       + $"placa de vídeo {d.GpuWarn} / {d.GpuDanger} °C";
    }

    private void OnLimitChanged(NumberStepper s)
    {
        // Both pairs are checked on every change, not only the pair of the stepper that moved. If
        // a processor stepper moves while the graphics pair has warning ≥ danger, s is not
        // _gpuWarn, so the graphics warning is pulled down to danger − 1.
        if (_loading) return;
        // Atenção sempre abaixo de Perigo: o vizinho anda junto.
        if (_cpuWarn.Value >= _cpuDanger.Value)
        {
            // The moved stepper wins and its neighbour follows. Raising warning to 80 while danger
            // is 80 sets danger to 81, and lowering danger to 80 while warning is 80 sets warning
            // to 79.
            if (s == _cpuWarn) _cpuDanger.SetSilently(_cpuWarn.Value + 1);
            else _cpuWarn.SetSilently(_cpuDanger.Value - 1);
        }
        if (_gpuWarn.Value >= _gpuDanger.Value)
        {
            if (s == _gpuWarn) _gpuDanger.SetSilently(_gpuWarn.Value + 1);
            else _gpuWarn.SetSilently(_gpuDanger.Value - 1);
        }
        Persist();
    }

    /// <summary>Limpa os limites salvos: volta a usar os do tipo do PC.</summary>
    public void UseDefaults()
    {
        var s = _store.Load();
        // Copies the flags and timings from what is stored but leaves all four limit properties
        // unset; Load then re-reads the store so the controls show what it now holds.
        _store.Save(new MonitorSettings
        {
            AlertsEnabled = s.AlertsEnabled,
            NotifyWindows = s.NotifyWindows,
            NotifySound = s.NotifySound,
            SustainSeconds = s.SustainSeconds,
            RepeatMinutes = s.RepeatMinutes,
        });
        Load();
    }

    private void Persist()
    {
        if (_loading) return;
        // Re-read so that SustainSeconds and RepeatMinutes, which this view does not edit, are
        // carried into the new save instead of being dropped.
        var s = _store.Load();
        var d = Defaults;
        // Stores null when a value equals the machine default. With a default warning of 85, a
        // stepper at 85 saves null and a stepper at 90 saves 90.
        int? Pick(int value, int def) => value == def ? null : value;
        _store.Save(new MonitorSettings
        {
            AlertsEnabled = _enabled.Checked,
            NotifyWindows = _windows.Checked,
            NotifySound = _sound.Checked,
            SustainSeconds = s.SustainSeconds,
            RepeatMinutes = s.RepeatMinutes,
            CpuWarn = Pick(_cpuWarn.Value, d.CpuWarn),
            CpuDanger = Pick(_cpuDanger.Value, d.CpuDanger),
            GpuWarn = Pick(_gpuWarn.Value, d.GpuWarn),
            GpuDanger = Pick(_gpuDanger.Value, d.GpuDanger),
        });
    }
}
