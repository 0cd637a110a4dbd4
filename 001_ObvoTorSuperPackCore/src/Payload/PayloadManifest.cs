using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ObvoTor.SuperPack.Core.Payload
{
    /// <summary>Entrada do manifesto: caminho relativo, hash SHA-256 (minúsculo) e tamanho em bytes.</summary>
    public sealed class PayloadEntry
    {
        public required string RelativePath { get; init; }   // separador do SO; no arquivo vira '/'
        public required string Sha256 { get; init; }         // minúsculo
        public long Size { get; init; }
    }

    /// <summary>
    /// Manifesto do pacote: mapa completo do que o zip deve ter. Formato em texto puro, um arquivo por linha:
    /// "SHA256<TAB>SIZE<TAB>CAMINHO", com cabeçalho; linhas que não combinam são ignoradas,
    /// para o formato poder crescer sem quebrar o apply.
    /// </summary>
    public sealed class PayloadManifest
    {
        public const string FileName = "payload.manifest";
        private const string Header = "# SuperPack payload manifest v1";

        public IReadOnlyList<PayloadEntry> Entries { get; }

        public PayloadManifest(IReadOnlyList<PayloadEntry> entries) => Entries = entries;

        public long TotalSize
        {
            get { long t = 0; foreach (var e in Entries) t += e.Size; return t; }
        }

        public string Serialize()
        {
            var sb = new StringBuilder();
            sb.Append(Header).Append('\n');
            foreach (var e in Entries)
                sb.Append(e.Sha256).Append('\t').Append(e.Size.ToString(CultureInfo.InvariantCulture))
                  .Append('\t').Append(e.RelativePath.Replace('\\', '/')).Append('\n');
            return sb.ToString();
        }

        public static PayloadManifest Parse(string text)
        {
            var list = new List<PayloadEntry>();
            // Splitting on '\n' and trimming '\r' accepts both LF and CRLF files.
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim('\r', ' ');
                if (line.Length == 0 || line[0] == '#') continue;
                var parts = line.Split('\t');
                // Lines without exactly three tab-separated fields are dropped, so a path
                // containing a tab is lost without notice.
                if (parts.Length != 3) continue;
                list.Add(new PayloadEntry
                {
                    Sha256 = parts[0].ToLowerInvariant(),
                    Size = long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var s) ? s : 0,
                    RelativePath = parts[2].Replace('/', Path.DirectorySeparatorChar),
                });
            }
            return new PayloadManifest(list);
        }

        public static PayloadManifest Load(string path) => Parse(File.ReadAllText(path, Encoding.UTF8));

        /// <summary>
        /// Writing without a BOM keeps the header as the first bytes of the file.
        /// </summary>
        public void Save(string path) => File.WriteAllText(path, Serialize(), new UTF8Encoding(false));

        public static string HashFile(string path)
        {
            using var fs = File.OpenRead(path);
            return Convert.ToHexStringLower(SHA256.HashData(fs));
        }

        /// <summary>Manifesto de uma pasta já montada. Ignora o próprio manifesto.</summary>
        public static PayloadManifest FromDirectory(string rootDir)
        {
            var list = new List<PayloadEntry>();
            foreach (var file in Directory.EnumerateFiles(rootDir, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(rootDir, file);
                // Only the top-level manifest is skipped; a file with the same name in a subfolder
                // is still listed.
                if (string.Equals(rel, FileName, StringComparison.OrdinalIgnoreCase)) continue;
                var info = new FileInfo(file);
                list.Add(new PayloadEntry { RelativePath = rel, Sha256 = HashFile(file), Size = info.Length });
            }
            // An ordinal sort keeps the output order fixed no matter how the file system lists
            // files.
            list.Sort((a, b) => string.CompareOrdinal(a.RelativePath, b.RelativePath));
            return new PayloadManifest(list);
        }
    }
}
