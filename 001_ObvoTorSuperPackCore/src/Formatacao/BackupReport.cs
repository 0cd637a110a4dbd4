/*
 * Holds the outcome of one backup run (folder, counts of saved drivers and Wi-Fi profiles, the
 * Windows key text, a byte total and warnings) and turns it into a one-line Portuguese summary.
 */
namespace ObvoTor.SuperPack.Core.Formatacao;

public sealed class BackupReport
{
    public string Dir { get; set; } = "";
    public int Drivers { get; set; }
    public int WifiProfiles { get; set; }
    public string OemKey { get; set; } = "";
    public long Bytes { get; set; }
    public List<string> Problems { get; } = new();
    public bool HasAnything => Drivers > 0 || WifiProfiles > 0 || OemKey.Length > 0;
    /// <summary>
    /// Each noun gets an "s" unless its count is exactly 1, so zero reads "0 drivers". Example:
    /// Drivers=2, WifiProfiles=1, a non-empty key and one problem give "2 drivers, 1 rede Wi-Fi e a
    /// chave do Windows salvos (1 aviso)."
    /// </summary>
    public string Summary =>
        $"{Drivers} driver{(Drivers == 1 ? "" : "s")}, {WifiProfiles} rede{(WifiProfiles == 1 ? "" : "s")} Wi-Fi" +
        (OemKey.Length > 0 ? " e a chave do Windows" : "") + " salvos" +
        (Problems.Count > 0 ? $" ({Problems.Count} aviso{(Problems.Count == 1 ? "" : "s")})" : "") + ".";
}
