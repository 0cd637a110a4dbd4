using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ObvoTor.SuperPack.Core.Technician
{
    /// <summary>
    /// Consumidor único da fonte de sensores: tira UM snapshot a cada tick,
    /// alimenta a TechSensorTable (mín/max/média) e dispara o evento de UI.
    /// A TUI, a web de visita e a visão técnica são só CONSUMIDORES desta tabela
    /// (regra do pedido: TUI não pode ler SensorSource em paralelo).
    /// </summary>
    public sealed class TechSensorHub : IDisposable
    {
        /// <summary>Intervalo desejado do tick (ajustado pelo que a leitura levou).</summary>
        public int IntervalMs { get; set; } = 1000;

        public string? Error { get; private set; }
        /// <summary>
        /// True only while a loop exists that hasn't finished and hasn't been cancelled.
        /// </summary>
        public bool Running => _cts != null && !_cts!.IsCancellationRequested && _loop != null && !_loop.IsCompleted;
        public int Ticks { get; private set; }

        /// <summary>Disparado após cada tick (thread em background) — a UI se inscreve.</summary>
        public event Action? Updated;

        private readonly Func<ITechSensorSource> _factory;
        private readonly TechSensorTable _table = new TechSensorTable();
        private readonly object _sync = new object();
        private ITechSensorSource? _source;
        private CancellationTokenSource? _cts;
        private Task? _loop;
        private bool _disposed;

        public TechSensorHub(Func<ITechSensorSource> factory) { _factory = factory; }

        // Um Tick por vez: sem isso a thread do loop e uma chamada externa poderiam ler a fonte ao mesmo tempo.
        private readonly object _tickLock = new object();

        /// <summary>Um ciclo síncrono: lê e acumula. Usado pelo loop e por quem chama direto.</summary>
        public void Tick()
        {
            if (_disposed) return;
            // Reading the source runs under _tickLock; Snapshot and Summary only wait on _sync,
            // which is held just while the table is updated.
            lock (_tickLock)               // _table/_source/Ticks são compartilhados
            {
                try
                {
                    // The source is created on first use and again after a failure, because the
                    // catch below sets it to null.
                    _source ??= _factory();
                    // With no source, the tick stops here and neither Ticks nor the table changes.
                    if (_source == null) { Error = "Este PC não tem leitor de sensores."; return; }

                    var readings = _source.Read();
                    lock (_sync)
                    {
                        _table.Update(readings);
                        Ticks++;
                    }
                    // A successful read clears any earlier error.
                    Error = null;
                }
                catch (Exception ex)
                {
                    // A fonte pode ter morrido: a próxima tentativa abre uma nova.
                    Error = "Não consegui ler os sensores: " + ex.Message + " (o SuperPack precisa estar como administrador).";
                    // The broken source is disposed and the exception from Dispose is ignored, so
                    // the next tick builds a new one.
                    try { _source?.Dispose(); } catch { }
                    _source = null;
                }
            }
            // Runs on the caller's thread (the background loop when started) and outside both
            // locks; subscriber exceptions are swallowed so the loop keeps going.
            try { Updated?.Invoke(); } catch { }
        }

        /// <summary>Inicia o ciclo em background (idempotente — não faz nada se já roda).</summary>
        public void Start()
        {
            if (_disposed || Running) return;
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            _loop = Task.Run(async () =>
            {
                while (!ct.IsCancellationRequested)
                {
                    var t0 = DateTime.UtcNow;
                    Tick();
                    int spent = (int)(DateTime.UtcNow - t0).TotalMilliseconds;
                    // The read time is subtracted from the interval to keep a steady rate, e.g.
                    // 1000 - 300 = 700 ms; it never waits less than 50 ms, even when the read is
                    // slow.
                    int wait = Math.Max(50, IntervalMs - spent);
                    try { await Task.Delay(wait, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                }
            });
        }

        /// <summary>Para o ciclo (o dono chama no OnClosed). Espera o último tick terminar.</summary>
        public void Stop(bool wait = true)
        {
            try { _cts?.Cancel(); } catch { }
            // Waits at most 3 s; a tick still running past that keeps going in the background.
            if (wait) { try { _loop?.Wait(3000); } catch { } }
        }

        /// <summary>Snapshot da tabela (cópia segura para quem está fora do lock de Update).</summary>
        public List<TechSensor> Snapshot()
        {
            lock (_sync) return _table.Snapshot();
        }

        public TechSummary Summary()
        {
            lock (_sync) return _table.Summary();
        }

        public void ResetStats()
        {
            lock (_sync) _table.ResetStats();
        }

        public int Count { get { lock (_sync) return _table.Count; } }

        public void Dispose()
        {
            if (_disposed) return;
            // The loop is stopped before the source is disposed, so a running tick isn't still
            // reading a disposed source.
            Stop(wait: true);
            // Set only after Stop, so a tick already running can finish.
            _disposed = true;
            try { _source?.Dispose(); } catch { }
            _source = null;
        }
    }
}
