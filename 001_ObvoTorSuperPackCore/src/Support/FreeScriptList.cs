using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ObvoTor.SuperPack.Core.Support;

// Tudo gratis, mas ainda nossa vitrine: cada script tem uma pagina e um zip
// ja conferido no nosso site. A lista viaja no `scripts.json` do site.
//
// Aqui so conferimos o que vamos MOSTRAR e BAIXAR: se uma entrada veio torta
// ela sai da lista, e se o JSON ta explodido a lista vem vazia e a aba diz que
// nao conseguiu carregar, sem derrubar o app.
public static class FreeScriptList
{
    public const string SiteHost  = "freescripts.example";
    public const string ListUrl   = "https://freescripts.example/scripts.json";

    /// <summary>
    /// Ids start with a lowercase letter or digit and run 2 to 41 characters, so a one-character or
    /// uppercase id drops the entry.
    /// </summary>
    private static readonly Regex IdRx  = new("^[a-z0-9][a-z0-9-]{1,40}$", RegexOptions.Compiled);
    /// <summary>
    /// The zip name becomes a file name in Downloads, so it allows no path separators and must
    /// start with a letter or digit and end in .zip.
    /// </summary>
    private static readonly Regex ZipRx = new(@"^[A-Za-z0-9][A-Za-z0-9._-]{1,80}\.zip$", RegexOptions.Compiled);
    private static readonly Regex ShaRx = new("^[0-9a-fA-F]{64}$", RegexOptions.Compiled);

    // A unica coisa vinda do servidor que vira um link que o SOLRITRA abre: tem que
    // cair no nosso site.
    // `pagina` e `zipUrl` so servem a pacotes em /packs/ e paginas em /scripts/
    // do nosso proprio dominio: a entrada desviada sai da lista na hora.
    public static string SiteUrl(string? s, string pathPrefix)
    {
        // Any host other than the site or its www form gives "", and so does a path outside the
        // given prefix; callers treat "" as a rejected link.
        var v = SupportLinks.CleanUrl(s);
        if (v.Length == 0 || !Uri.TryCreate(v, UriKind.Absolute, out var u)) return "";
        if (!u.Host.Equals(SiteHost, StringComparison.OrdinalIgnoreCase) &&
            !u.Host.Equals("www." + SiteHost, StringComparison.OrdinalIgnoreCase)) return "";
        // The prefix check is ordinal, so "/Packs/" does not pass for "/packs/".
        return u.AbsolutePath.StartsWith(pathPrefix, StringComparison.Ordinal) ? u.AbsoluteUri : "";
    }

    // O video do card abre no navegador, entao tem que ser do YouTube
    public static string VideoUrl(string? s)
    {
        var v = SupportLinks.CleanUrl(s);
        if (v.Length == 0 || !Uri.TryCreate(v, UriKind.Absolute, out var u)) return "";
        var h = u.Host.ToLowerInvariant();
        // The host match is exact, so subdomains such as m.youtube.com give "" and the card shows
        // no video.
        return h is "youtube.com" or "www.youtube.com" or "youtu.be" ? u.AbsoluteUri : "";
    }

    public static IReadOnlyList<FreeScript> Parse(string? json)
    {
        var list = new List<FreeScript>();
        try
        {
            if (string.IsNullOrWhiteSpace(json)) return list;
            using var doc = JsonDocument.Parse(json);
            // Unless the root has "ok": true the result is an empty list, the same as for missing
            // or broken JSON.
            if (!doc.RootElement.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
                return list;
            if (!doc.RootElement.TryGetProperty("scripts", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return list;

            // A missing or non-string field reads as "", so each regex or length check below also
            // covers an absent field.
            string Str(JsonElement e, string n) =>
                e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
                    ? (v.GetString() ?? "").Trim() : "";

            var vistos = new HashSet<string>();
            foreach (var e in arr.EnumerateArray())
            {
                if (e.ValueKind != JsonValueKind.Object) continue;
                var id   = Str(e, "id");
                var nome = Str(e, "nome");
                var zip  = Str(e, "zip");
                var sha  = Str(e, "sha256");
                var url  = SiteUrl(Str(e, "zipUrl"), "/packs/");
                var page = SiteUrl(Str(e, "pagina"), "/scripts/");
                // The id, name, zip name, hash, zip URL and page must all be present and valid, or
                // the entry is skipped rather than shown half-filled.
                if (!IdRx.IsMatch(id) || nome.Length is 0 or > 80) continue;
                if (!ZipRx.IsMatch(zip) || !ShaRx.IsMatch(sha)) continue;
                if (url.Length == 0 || page.Length == 0) continue;
                // o caminho do zip (lado a lado com https://host/packs/) tem
                // que ser o do nome do zip: eles descrevem a mesma coisa
                if (!url.EndsWith("/" + zip, StringComparison.Ordinal)) continue;
                // Only the first valid entry keeps a repeated id; the Add happens after
                // validation, so an invalid copy does not block a later valid one.
                if (!vistos.Add(id)) continue;
                // A size that is missing, not an integer or outside 1..49,999,999 is stored as 0.
                var tamanho = e.TryGetProperty("tamanho", out var tv) && tv.ValueKind == JsonValueKind.Number
                              && tv.TryGetInt64(out var t) ? t : 0;
                var cat     = Str(e, "categoria");
                var catNome = Str(e, "categoriaNome");
                var resumo  = Str(e, "resumo");
                list.Add(new FreeScript(
                    id, nome,
                    cat.Length == 0 ? "outros" : cat,
                    catNome.Length == 0 ? "Outros" : catNome,
                    resumo.Length <= 600 ? resumo : resumo[..600],
                    zip,
                    url,
                    tamanho > 0 && tamanho < 50_000_000 ? tamanho : 0,
                    sha.ToUpperInvariant(),
                    page,
                    VideoUrl(Str(e, "video")),
                    Str(e, "atualizado")));
            }
        }
        catch { list.Clear(); }
        return list;
    }
}
