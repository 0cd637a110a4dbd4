using System;
using System.Collections.Generic;
using System.Linq;
using ObvoTor.SuperPack.Core.Games;

namespace ObvoTor.SuperPack.Core.Technician
{
    /// <summary>
    /// Jogo que a Central conhece: chave, título e uma frase do que o preset faz.
    /// </summary>
    public sealed class TechGame
    {
        /// <summary>Chave do jogo ("cod" = Call of Duty).</summary>
        public string Id { get; init; } = "";

        /// <summary>Nome do jogo como aparece na tela ("Call of Duty").</summary>
        public string Title { get; init; } = "";

        /// <summary>Uma frase do que o jogo faz, para o catálogo técnico da tela.</summary>
        public string Description { get; init; } = "";
    }

    public static class TechGames
    {
        /// <summary>Jogos que a Central sabe ver e ajustar, na ordem em que aparecem na tela.</summary>
        public static readonly IReadOnlyList<TechGame> All =
        [
            new TechGame
            {
                // This id must equal the one ServiceFactory checks, or the game is listed without
                // a preset service.
                Id = "cod",
                Title = "Call of Duty",
                Description = "Preset SOLRITRA FPS: baixa o que pesa na placa de vídeo sem mexer em mira, teclas, resolução, FOV nem limite de FPS. Grava direto no arquivo de configuração do jogo, então vale mesmo com o SuperPack fechado."
            }
        ];

        /// <summary>
        /// The comparison is exact and case-sensitive. An unknown id gives null.
        /// </summary>
        public static TechGame? Game(string id) => All.FirstOrDefault(g => g.Id == id);

        /// <summary>
        /// Monta o serviço de preset de um jogo pelo id; null quando a Central não sabe
        /// ajustar esse jogo.
        /// </summary>
        public static Func<string, IGamePresetService?> ServiceFactory =
            id => id == "cod" ? new GameConfigService() : null;
    }

#if false // repetido em TechGamePresets.cs, que é o copiado no build
    /// <summary>
    /// O que a Central faria (ou fez) num jogo, sempre em texto pronto para o usuário
    /// e em contagem de ajustes.
    /// </summary>
    public sealed class TechGamePlan
    {
        /// <summary>
        /// Found tells whether the game configuration was located. MissingHint is the text meant
        /// for when it was not.
        /// </summary>
        public bool Found { get; init; }
        public int Sets { get; init; }
        public bool CanUndo { get; init; }

        /// <summary>Ajustes que a Central precisa fazer, agrupados por categoria.</summary>
        public IReadOnlyDictionary<string, int> ToDo { get; init; } = new Dictionary<string, int>();
        /// <summary>Ajustes que já estavam como o preset pede.</summary>
        public IReadOnlyDictionary<string, int> AlreadyOk { get; init; } = new Dictionary<string, int>();
        /// <summary>Ajustes que o jogo bloqueou na última tentativa.</summary>
        public IReadOnlyDictionary<string, int> Skipped { get; init; } = new Dictionary<string, int>();

        /// <summary>Dica de onde achar a configuração quando ela não é encontrada.</summary>
        public string MissingHint { get; init; } = "";
    }

    /// <summary>
    /// Resultado bruto da escrita de um preset: a contagem por ajuste e o que falhou.
    /// </summary>
    public sealed class TechGameReport
    {
        /// <summary>
        /// These are plain counters filled by the writer. Nothing here checks that they add up.
        /// </summary>
        public int Sets { get; set; }
        public int Changed { get; set; }
        public int AlreadyOk { get; set; }
        public int Skipped { get; set; }
        public int FilesWritten { get; set; }
        public List<string> Errors { get; } = new();
        /// <summary>
        /// Ok depends only on Errors. Skipped settings do not make a write fail.
        /// </summary>
        public bool Ok => Errors.Count == 0;
    }
#endif
}
