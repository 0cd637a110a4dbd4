using System;
using Microsoft.Win32;
using ObvoTor.SuperPack.Core.Games;

namespace ObvoTor.SuperPack.Core.Tweaks
{
    /// <summary>Timer segurado: enquanto a flag "Segurar" está ligada, mantém o Windows na
    /// resolução de timer de 0,5 ms (NtSetTimerResolution 5000).
    /// Sync() lê a flag e liga/desliga o timer; Dispose() libera a resolução se ainda estiver segurada.</summary>
    public sealed class TimerHolder : IDisposable
    {
        public const string FlagPath = @"Software\ObvoTor\SOLRITRASetup\Timer";
        public const string FlagName = "Segurar";
        /// <summary>
        /// In 100 ns units: 5000 × 100 ns = 0.5 ms.
        /// </summary>
        public const uint HalfMillisecond = 5000u; // 0,5 ms
        private readonly IRegistryAccess _reg;
        private readonly ITimerResolution _timer;
        public bool Holding { get; private set; }

        public TimerHolder(IRegistryAccess reg = null, ITimerResolution timer = null)
        {
            _reg = reg ?? new RealRegistry();
            _timer = timer ?? new RealTimerResolution();
        }

        /// <summary>Lê a flag e liga/desliga a resolução de timer de acordo.</summary>
        public void Sync()
        {
            bool on = false;
            // Only a value equal to 1 turns the hold on. A missing value becomes 0, and an
            // unconvertible one throws into the catch; both leave it off.
            try { on = Convert.ToInt64(_reg.Get(RegHive.CurrentUser, FlagPath, FlagName) ?? 0) == 1; } catch { /* falha de leitura = off */ }
            // Holding pairs each request with exactly one release, so repeated syncs never stack
            // requests or release one that was never made.
            if (on && !Holding) { _timer.Set(HalfMillisecond, true); Holding = true; }
            else if (!on && Holding) { _timer.Set(HalfMillisecond, false); Holding = false; }
        }

        public void Dispose()
        {
            if (Holding) { _timer.Set(HalfMillisecond, false); Holding = false; }
        }
    }
}
