using System;
using System.IO;
using System.Text.Json;

namespace ObvoTor.SuperPack.Core.Technician
{
    /// <summary>
    /// Marca durável de início de teste pesado, para reconciliar o resultado quando o
    /// SuperPack fecha no meio do teste. Fica em history\estabilidade-em-andamento.json
    /// na pasta de dados do programa, a menos que outro caminho seja informado.
    /// </summary>
    public sealed class TechRunMarker
    {
        /// <summary>Caminho padrão opcional, usado quando o construtor não recebe caminho.</summary>
        public static Func<string>? DefaultPathProvider;

        readonly string _path;

        public TechRunMarker(string? path = null)
        {
            // An explicit path wins, then DefaultPathProvider, then the program data folder. A
            // provider returning null also falls back to that folder.
            _path = path ?? DefaultPathProvider?.Invoke()
                ?? Path.Combine(SolritraInfo.ProgramDataDir, "history", "estabilidade-em-andamento.json");
        }

        public void Write(Data d)
        {
            try
            {
                // The folder is created on each write in case the history folder does not exist
                // yet.
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                // Each write replaces the whole file, so only the latest marker is kept.
                File.WriteAllText(_path, JsonSerializer.Serialize(d));
            }
            catch
            {
                /* marcador é best-effort; não derruba o relatório */
            }
        }

        public Data? Read()
        {
            try
            {
                // A missing file or unreadable JSON both give null, so the caller cannot tell them
                // apart.
                return File.Exists(_path)
                    ? JsonSerializer.Deserialize<Data>(File.ReadAllText(_path))
                    : null;
            }
            catch
            {
                return null;
            }
        }

        public void Clear()
        {
            try
            {
                if (File.Exists(_path))
                    File.Delete(_path);
            }
            catch
            {
                /* marcador é best-effort */
            }
        }

        public sealed class Data
        {
            /// <summary>
            /// The property names are the JSON field names. Renaming one makes markers from older
            /// runs read that field as its default.
            /// </summary>
            public DateTime StartLocal { get; set; }
            /// <summary>
            /// This is the planned duration in seconds, stored alongside the start time.
            /// </summary>
            public int PlannedSeconds { get; set; }
            public string Title { get; set; } = "";
            public string Setup { get; set; } = "";
        }
    }
}
