namespace ObvoTor.SuperPack.Core.Drivers;

/// <summary>
/// Como o dispositivo ficou depois de classificado. A tela usa os nomes em português, que são
/// os mesmos estados.
/// </summary>
public enum DriverStatus
{
    Ok, Disabled, Problem, Generic, Old, UpdateAvailable,
    OK = Ok, ProblemGeral = Problem, DriverUltrapassado = Old, NaoRespondeu = Disabled, ConflitoDriver = Generic,
}

/// <summary>Um dispositivo do PC e o driver dele.</summary>
public sealed class DriverDevice
{
    public string Name { get; set; } = "";
    public string DeviceClass { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public int ErrorCode { get; set; }
    public string Provider { get; set; } = "";
    public string Version { get; set; } = "";
    public DateTime? Date { get; set; }
    public List<string> HardwareIds { get; } = new();
    public DriverStatus Status { get; set; }
    public string Reason { get; set; } = "";
    /// <summary>O driver que o Windows Update oferece para ele, se houver.</summary>
    public DriverUpdate? Update { get; set; }

    public bool IsDisplay => DeviceClass.Equals("Display", StringComparison.OrdinalIgnoreCase);

    /// <summary>Fabricante da placa pelo VEN_ do ID (ou pelo nome): NVIDIA, AMD, Intel ou "".</summary>
    public string Vendor
    {
        get
        {
            var id = DeviceId.ToUpperInvariant();
            if (id.Contains("VEN_10DE") || Name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)) return "NVIDIA";
            if (id.Contains("VEN_1002") || id.Contains("VEN_1022") || Name.Contains("Radeon", StringComparison.OrdinalIgnoreCase)
                || Name.Contains("AMD", StringComparison.OrdinalIgnoreCase)) return "AMD";
            if (id.Contains("VEN_8086") || Name.Contains("Intel", StringComparison.OrdinalIgnoreCase)) return "Intel";
            return "";
        }
    }

    /// <summary>O ID de hardware mais específico, para procurar no Catálogo da Microsoft.</summary>
    public string SearchId => HardwareIds.FirstOrDefault() ?? "";
}

/// <summary>Um driver que o Windows Update oferece.</summary>
public sealed class DriverUpdate
{
    public string Id { get; set; } = "";
    public int Revision { get; set; }
    public string Title { get; set; } = "";
    public string DeviceClass { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string Model { get; set; } = "";
    public string HardwareId { get; set; } = "";
    public DateTime? Date { get; set; }
    public long SizeBytes { get; set; }
}

public sealed class DriverInstallResult
{
    public bool Ok { get; set; }
    public bool RebootRequired { get; set; }
    public string Message { get; set; } = "";
}

/// <summary>O resultado de uma verificação: dispositivos, ofertas do Windows Update e erros.</summary>
public sealed class DriverScan
{
    public List<DriverDevice> Devices { get; } = new();
    /// <summary>Ofertas do Windows Update que não casaram com nenhum dispositivo.</summary>
    public List<DriverUpdate> OtherUpdates { get; } = new();
    public List<string> ServicesTurnedOn { get; } = new();
    public int TotalDevices { get; set; }
    public string InventoryError { get; set; } = "";
    public string SearchError { get; set; } = "";
    public bool SearchDone { get; set; }

    /// <summary>Dispositivos que pedem atenção: com erro, desativados, genéricos, antigos ou com driver novo.</summary>
    public List<DriverDevice> Attention => Devices.Where(d => d.Status != DriverStatus.Ok).ToList();
    public int Problems => Devices.Count(d => d.Status == DriverStatus.Problem);
    public int Updates => Devices.Count(d => d.Update != null) + OtherUpdates.Count;

    public string Summary
    {
        get
        {
            if (InventoryError.Length > 0) return "Não consegui listar os dispositivos.";
            var attention = Attention.Count;
            if (attention == 0 && OtherUpdates.Count == 0) return "Tudo em dia: nenhum driver pede atenção.";
            return attention + (attention == 1 ? " dispositivo pede atenção" : " dispositivos pedem atenção")
                   + (Problems > 0 ? " (" + Problems + " com problema)" : "")
                   + (SearchDone ? ", " + Updates + (Updates == 1 ? " driver novo" : " drivers novos") + " no Windows Update." : ".");
        }
    }
}
