using System.Runtime.InteropServices;

namespace ObvoTor.SuperPack.Core.Tweaks
{
    /// <summary>Ntdll NtSetTimerResolution: pede ou libera a resolução do timer do Windows (em unidades de 100 ns).
    /// Devolve a resolução atual, ou 0 se a chamada falhar.</summary>
    public sealed class RealTimerResolution : ITimerResolution
    {
        [DllImport("ntdll.dll", EntryPoint = "NtSetTimerResolution")]
        private static extern int NtSetTimerResolution(uint desired, bool set, out uint current);

        public uint Set(uint hundredNs, bool request)
        {
            // Loading or binding failures of ntdll land in the catch, so callers get 0 instead of
            // an exception; the returned status code is not checked.
            try { NtSetTimerResolution(hundredNs, request, out uint cur); return cur; }
            catch { return 0; }
        }
    }
}
