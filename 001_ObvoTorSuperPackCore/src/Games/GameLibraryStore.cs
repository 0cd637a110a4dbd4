using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObvoTor.SuperPack.Core.Games;

/// Guarda a biblioteca num arquivo JSON. Falha de leitura ou de gravacao nao pode derrubar o app:
/// sem o arquivo, a tela simplesmente comeca vazia.
/// O caminho padrao fica numa pasta games um nivel acima do diretorio de trabalho.
public sealed class GameLibraryStore(string? path = null)
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// The relative path is resolved against the working directory at each use, so changing the
    /// current directory moves the file.
    /// </summary>
    public string Path { get; } = path ?? System.IO.Path.Combine(SolritraInfo.WorkDir, "..", "games", "library.json");

    public List<GameEntry> Load()
    {
        try
        {
            // A JSON "null" body deserializes to null and is returned as an empty list.
            return File.Exists(Path)
                ? JsonSerializer.Deserialize<List<GameEntry>>(File.ReadAllText(Path), Json) ?? []
                : [];
        }
        catch { return []; }
    }

    public void Save(IEnumerable<GameEntry> games)
    {
        try
        {
            // GetFullPath is needed because the default path has ".." in it and GetDirectoryName
            // needs a real parent.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path))!);
            File.WriteAllText(Path, JsonSerializer.Serialize(games.ToList(), Json));
        }
        catch { }                                      // sem acesso e esperado, nao fatal
    }

    /// Mescla achados no que ja esta guardado, pelo id: nunca apaga o que o usuario adicionou a mao.
    public static int Merge(List<GameEntry> library, IEnumerable<GameEntry> found)
    {
        var known = new HashSet<string>(library.Select(g => g.Id));
        var added = 0;
        // known.Add returns false for Ids already present, so entries already stored win and
        // duplicates inside found are added once.
        foreach (var g in found.Where(g => known.Add(g.Id)))
        {
            library.Add(g);
            added++;
        }
        return added;
    }
}
