using System.Runtime.InteropServices;

namespace ObvoTor.SuperPack.Core.Uninstall;

/// <summary>Apaga de verdade: pasta vai para a Lixeira do Windows (recuperável e
/// sem risco de "esvaziou a Lixeira" por descuido) e, só se o Windows não
/// conseguir mandar para lá, apaga de vez com aviso explícito.</summary>
public sealed class RealFileOps : IFileOps
{
    /// <summary>
    /// These values are passed unchanged to SHFileOperation, so they must match the shell32
    /// FO_/FOF_ constants.
    /// </summary>
    private const uint FoDelete = 0x0003;
    private const ushort FofAllowUndo = 0x0040;        // Lixeira
    private const ushort FofNoConfirmation = 0x0010;
    private const ushort FofNoErrorUi = 0x0400;
    /// <summary>
    /// With this flag, Windows asks before deleting permanently anything that cannot go to the
    /// Recycle Bin. Answering no sets fAnyOperationsAborted.
    /// </summary>
    private const ushort FofWantNukeWarning = 0x4000;  // Aviso se não couber na Lixeira

    /// <summary>
    /// The field order and types must mirror the native SHFILEOPSTRUCTW, or the call reads shifted
    /// memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileOpStruct
    {
        public nint hwnd;
        public uint wFunc;
        public string? pFrom;
        public string? pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public nint hNameMappings;
        public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref ShFileOpStruct op);

    public bool Recycle(string path, bool isDirectory, out string error)
    {
        error = "";
        try
        {
            // pFrom is a list of names ended by a double null. The extra "\0\0" ends the list
            // after this single path.
            var op = new ShFileOpStruct
            {
                wFunc = FoDelete,
                pFrom = path + "\0\0",
                fFlags = FofAllowUndo | FofNoConfirmation | FofNoErrorUi | FofWantNukeWarning
            };
            var rc = SHFileOperation(ref op);
            // Success is confirmed by checking that the path is really gone, not only by the
            // return code, because the shell can return 0 and still leave the item.
            var gone = isDirectory ? !Directory.Exists(path) : !File.Exists(path);
            // All three checks must pass: a zero code, nothing aborted, and the item missing from
            // disk.
            if (rc == 0 && !op.fAnyOperationsAborted && gone) return true;
            error = op.fAnyOperationsAborted
                ? "o Windows não conseguiu mandar para a Lixeira e você não autorizou apagar de vez"
                : "o Windows não conseguiu remover (código " + rc + "); o item pode estar em uso";
            return false;
        }
        catch (Exception e) { error = e.Message; return false; }
    }
}
