using System.Globalization;
using System.Text.RegularExpressions;
using ObvoTor.SuperPack.Core.Formatacao;

namespace ObvoTor.SuperPack.Core.Drivers;

/// <summary>
/// Decide o que é achado de verdade. Dispositivo com erro ou desativado sempre aparece; fora
/// isso, só é julgado o que é de classe de hardware importante, com ID de hardware físico
/// (PCI/USB/HDAUDIO/ACPI) e que não é ruído (virtual, adaptador de VPN, RFCOMM do Bluetooth,
/// root hub, composite e afins).
/// </summary>
public static class DriverClassifier
{
    /// <summary>Idade máxima, em dias, de um driver de vídeo antes de ser cobrado como antigo.
    /// Driver assinado pela Microsoft nunca é cobrado por idade.</summary>
    public const int DisplayMaxAgeDays = 365;
    /// <summary>
    /// Limit for non-display classes: 1460 days, about four years.
    /// </summary>
    public const int OtherMaxAgeDays = 1460;

    /// <summary>
    /// A substring match on the device name, so "tap-" also hits any name containing that text.
    /// </summary>
    private static readonly Regex Noise = new(
        "virtual|miniport|loopback|teredo|isatap|6to4|wintun|tap-|vpn|vmware|virtualbox|" +
        "hyper-v|remote desktop|enumerator|rfcomm|composite|root hub|passthrough|kernel debug|" +
        "wi-fi direct",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Classes que um computador de uso normal precisa ter funcionando.</summary>
    private static readonly string[] KeyClasses =
        ["Display", "Net", "Media", "Bluetooth", "Camera", "Image", "Biometric", "SCSIAdapter", "HDC"];

    /// <summary>
    /// The trailing backslash keeps IDs that merely start with these letters from counting as
    /// physical.
    /// </summary>
    public static bool IsPhysical(string deviceId) =>
        deviceId.StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase) ||
        deviceId.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase) ||
        deviceId.StartsWith(@"HDAUDIO\", StringComparison.OrdinalIgnoreCase) ||
        deviceId.StartsWith(@"ACPI\", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Class names are compared ignoring case.
    /// </summary>
    public static bool IsKeyClass(string cls) => KeyClasses.Contains(cls, StringComparer.OrdinalIgnoreCase);

    /// <summary>Descrição da CM_PROB_* em português, pra pessoa saber o que está acontecendo.
    /// O código bruto continua na tela também.</summary>
    public static string ErrorText(int code) => code switch
    {
        1 => "Configurado de forma incorreta",
        3 => "Driver corrompido ou memória insuficiente",
        10 => "O dispositivo não consegue iniciar",
        12 => "Conflito de recursos com outro dispositivo",
        14 => "Precisa reiniciar o PC",
        18 => "Precisa reinstalar o driver",
        19 => "Configuração do driver corrompida",
        28 => "Sem driver instalado",
        31 => "O Windows não conseguiu carregar o driver",
        32 => "O serviço do driver está desativado",
        37 => "O driver falhou ao iniciar",
        39 => "Driver ausente ou corrompido",
        41 => "O Windows carregou o driver, mas não achou o dispositivo",
        43 => "O Windows parou o dispositivo porque ele avisou de um problema",
        52 => "O Windows não conseguiu confirmar a assinatura do driver",
        _ => "Problema no dispositivo",
    };

    public static void Classify(DriverDevice d, DateTime today)
    {
        // Reset first so classifying the same device again leaves no stale status or reason.
        d.Status = DriverStatus.Ok;
        d.Reason = "";

        // Code 22 is handled before the generic nonzero check so a disabled device is not reported
        // as a problem.
        if (d.ErrorCode == 22)
        {
            d.Status = DriverStatus.Disabled;
            d.Reason = "Dispositivo desativado";
            return;
        }
        if (d.ErrorCode != 0)
        {
            d.Status = DriverStatus.Problem;
            d.Reason = ErrorText(d.ErrorCode) + " (código " + d.ErrorCode + ")";
            return;
        }

        // Daqui pra baixo, só dispositivo físico, de classe importante e que não é ruído é julgado.
        if (!IsPhysical(d.DeviceId) || !IsKeyClass(d.DeviceClass) || Noise.IsMatch(d.Name)) return;

        // Genérico: driver da Microsoft numa classe que o fabricante costuma cobrir. Som de alta
        // definição, som USB e som fora do barramento PCI ficam de fora.
        var msSigned = d.Provider.Contains("Microsoft", StringComparison.OrdinalIgnoreCase);
        var hasBrand = d.Name.Contains("High Definition", StringComparison.OrdinalIgnoreCase)
                       || d.Name.Contains("alta definição", StringComparison.OrdinalIgnoreCase)
                       || d.Name.Contains("alta definicao", StringComparison.OrdinalIgnoreCase)
                       || d.Name.Contains("USB", StringComparison.OrdinalIgnoreCase);
        // A Media device whose name mentions high definition or USB, or whose ID is not PCI, is
        // never flagged as generic. Example: "USB Audio" under USB\ is excluded.
        var isBarePci = d.DeviceClass.Equals("Media", StringComparison.OrdinalIgnoreCase)
                        && (hasBrand || !d.DeviceId.StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase));
        if (msSigned && GenericClasses.Contains(d.DeviceClass, StringComparer.OrdinalIgnoreCase) && !isBarePci)
        {
            d.Status = DriverStatus.Generic;
            d.Reason = d.IsDisplay
                ? "Driver básico da Microsoft: funciona, mas sem a aceleração da placa. O do fabricante é bem melhor."
                : "Driver padrão do Windows. O fabricante pode ter um mais completo.";
            return;
        }

        // Antigo: quanto mais antigo o driver do hardware, maior a chance de ter outro mais
        // novo no site do fabricante. Driver assinado pela Microsoft não é cobrado por idade.
        if (d.Date is { } drivenDate && !msSigned)
        {
            var limit = d.IsDisplay ? DisplayMaxAgeDays : OtherMaxAgeDays;
            // Whole days, truncated. A driver dated after today gives a negative count and is
            // never old.
            var days = (int)(today.Date - drivenDate.Date).TotalDays;
            if (days > limit)
            {
                d.Status = DriverStatus.Old;
                // The month and year use the invariant culture so the text reads the same, e.g.
                // "03/2019", on any system locale.
                d.Reason = "Driver de " + drivenDate.ToString("MM/yyyy", CultureInfo.InvariantCulture)
                    + (d.Version.Length > 0 ? " (versão " + d.Version + ")" : "")
                    + ". Pode haver um mais novo no site do fabricante.";
            }
        }
    }

    /// <summary>
    /// Only these four classes can be flagged as generic; every one of them is also in KeyClasses.
    /// </summary>
    private static readonly string[] GenericClasses = ["Display", "Net", "Media", "Bluetooth"];

    /// <summary>Cruza as atualizações achadas no Windows Update com os dispositivos não
    /// desativados, pelo ID do hardware. Atualização que não casa com nenhum dispositivo, ou que
    /// perde pra outra mais recente do mesmo dispositivo, vai pra lista others.</summary>
    public static void Match(IList<DriverDevice> devices, IEnumerable<DriverUpdate> updates, IList<DriverUpdate> others)
    {
        foreach (var u in updates)
        {
            DriverDevice? match = null;
            // An update with an empty hardware ID never matches and always goes to others.
            if (u.HardwareId.Length > 0)
                match = devices
                    .Where(d => d.Status != DriverStatus.Disabled
                        && d.HardwareIds.Any(h => string.Equals(h, u.HardwareId, StringComparison.OrdinalIgnoreCase)))
                    .OrderBy(d => d.Update != null ? 1 : 0)
                    .FirstOrDefault();

            if (match is null) { others.Add(u); continue; }

            // Mais de um driver sob um mesmo ID de hardware: guarda o mais recente.
            if (match.Update != null && (match.Update.Date ?? DateTime.MinValue) >= (u.Date ?? DateTime.MinValue))
            { others.Add(u); continue; }
            // The displaced update goes to others, so every update ends up in exactly one place:
            // on a device or in others.
            if (match.Update != null) others.Add(match.Update);
            match.Update = u;

            // Only a Problem reason is kept as a prefix; Ok, Generic and Old reasons are replaced,
            // since an available update supersedes them.
            var prefixo = match.Status == DriverStatus.Problem ? match.Reason + ". " : "";
            match.Status = DriverStatus.UpdateAvailable;
            match.Reason = prefixo + "O Windows Update tem um driver"
                + (u.Date is { } ud ? " de " + ud.ToString("MM/yyyy", CultureInfo.InvariantCulture) : "")
                + " para ele"
                + (u.SizeBytes > 0 ? " (" + SizeText(u.SizeBytes) + ")" : "")
                + ".";
        }
    }

    /// <summary>"480 MB" abaixo de 1 GB, daí pra cima usa o helper de GB.</summary>
    public static string SizeText(long bytes) => bytes < 1024L * 1024 * 1024
        ? (bytes / (1024.0 * 1024)).ToString("0.#", CultureInfo.GetCultureInfo("pt-BR")) + " MB"
        : FormatDiagnostics.Gb(bytes);
}
