using System.IO.Compression;

namespace ObvoTor.SuperPack.Core.Games;

/// <summary>
/// Nó de um VDF/ACF do Steam, como o `libraryfolders.vdf` e o `appmanifest_*.acf`.
/// </summary>
public sealed class VdfNode
{
    /// <summary>Valor, quando o nó é uma folha; nulo, quando é um bloco.</summary>
    public string? Value { get; set; }

    /// <summary>
    /// Filhos do nó, com as chaves comparadas sem diferenciar caixa.
    /// </summary>
    public Dictionary<string, VdfNode> Children { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    public string? Str(string key) => Children.TryGetValue(key, out var n) ? n.Value : null;

    public VdfNode? Node(string key) => Children.TryGetValue(key, out var n) ? n : null;
}

/// <summary>Parser do VDF do Steam: pares "chave" valor e blocos "{ }" aninhados.</summary>
public static class VdfParser
{
    public static VdfNode Parse(string text)
    {
        var root = new VdfNode();
        int i = 0;
        // The root has no opening brace, so parsing stops at the end of the text or at a stray
        // closing brace.
        ParseInto(text, ref i, root);
        return root;
    }

    /// <summary>Le ate o "}" que fecha o bloco do nó em questao (ou o fim do texto).</summary>
    private static void ParseInto(string t, ref int i, VdfNode parent)
    {
        while (true)
        {
            var key = NextToken(t, ref i, out var closeBrace);
            // A null key means end of text, so an unclosed block simply ends where the file ends.
            if (closeBrace || key is null) return;

            SkipWs(t, ref i);
            if (i < t.Length && t[i] == '{')
            {
                i++;
                var node = new VdfNode();
                ParseInto(t, ref i, node);
                // Repeated keys overwrite earlier ones; only the last block or value with a given
                // name is kept.
                parent.Children[key] = node;
            }
            else
            {
                // O próximo token é o valor da chave; um "}" inesperado encerra o bloco.
                var value = NextToken(t, ref i, out var closeAfter);
                // A key followed directly by "}" is discarded, and the closing brace still ends
                // the block.
                if (closeAfter) return;
                parent.Children[key] = new VdfNode { Value = value };
            }
        }
    }

    /// <summary>Pula espaços e comentários "//" do Steam.</summary>
    private static void SkipWs(string t, ref int i)
    {
        while (i < t.Length)
        {
            if (char.IsWhiteSpace(t[i])) { i++; continue; }
            if (t[i] == '/' && i + 1 < t.Length && t[i + 1] == '/')
            {
                while (i < t.Length && t[i] != '\n') i++;
                continue;
            }
            break;
        }
    }

    /// <summary>
    /// Proximo token: uma string entre aspas (com \n, \t e \\ resolvidos) ou um "}"
    /// marcado por <paramref name="closeBrace"/>. Devolve <c>null</c> no fim.
    /// </summary>
    private static string? NextToken(string t, ref int i, out bool closeBrace)
    {
        closeBrace = false;
        SkipWs(t, ref i);
        if (i >= t.Length) return null;

        if (t[i] == '}') { i++; closeBrace = true; return null; }
        // Characters outside quotes are skipped one by one, so bare unquoted tokens are ignored
        // rather than read as values.
        if (t[i] != '"')  // lixo fora de tokens: segue adiante
        {
            i++;
            // Each skipped character adds a recursion level, so a long run of unquoted text
            // deepens the stack.
            return NextToken(t, ref i, out closeBrace);
        }

        i++; // abre aspa
        var sb = new System.Text.StringBuilder();
        while (i < t.Length && t[i] != '"')
        {
            if (t[i] == '\\' && i + 1 < t.Length)
            {
                i++;
                // Any other escaped character is kept literally, so \" yields a quote and does not
                // end the string.
                sb.Append(t[i] switch { 'n' => '\n', 't' => '\t', _ => t[i] });
            }
            else sb.Append(t[i]);
            i++;
        }
        // At end of text this steps past the length; callers only compare i against t.Length, so
        // the overshoot is harmless.
        i++; // fecha aspa
        return sb.ToString();
    }
}
