using System.Text.Json;

namespace Valvotra.Core.Atualizacao;

/// <summary>O que a atualização lembra entre uma partida e outra.</summary>
/// <param name="ETag">A ETag do último envelope aceito (a consulta seguinte pergunta se mudou).</param>
/// <param name="UltimaConsulta">A última consulta bem-sucedida.</param>
/// <param name="AdiadoAte">Até quando o aviso de uma versão opcional fica calado.</param>
/// <param name="AssinaturaExigida">Um manifesto aceito já exigiu instalador com assinatura de código: daqui em diante
/// um manifesto sem editor esperado não passa (<see cref="PoliticaDeAutenticidade"/>).</param>
internal sealed record RegistroDaAtualizacao(
    string? ETag,
    DateTimeOffset? UltimaConsulta,
    DateTimeOffset? AdiadoAte,
    bool AssinaturaExigida);

/// <summary>
/// A pasta da atualização: o registro, o envelope do manifesto aceito (guardado como chegou, e conferido de novo
/// a cada leitura), os instaladores baixados e o registro da instalação.
/// </summary>
internal sealed class ArmazemDaAtualizacao
{
    private const string NomeDoRegistro = "atualizacao.json";
    private const string NomeDoEnvelope = "versoes.envelope.json";
    private const string PrefixoDoInstalador = "Valvotra-setup-";

    internal ArmazemDaAtualizacao(string pasta)
    {
        Pasta = pasta;
    }

    internal string Pasta { get; }

    internal static string PastaPadrao() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valvotra", "atualizacao");

    /// <summary>O registro gravado; sem arquivo (ou ilegível), o registro vazio.</summary>
    internal RegistroDaAtualizacao Ler()
    {
        try
        {
            var caminho = Path.Combine(Pasta, NomeDoRegistro);
            // Deserialize can give null for a JSON literal null, and that also falls through to
            // the empty record.
            if (File.Exists(caminho)
                && JsonSerializer.Deserialize(File.ReadAllBytes(caminho), AtualizacaoJson.Default.RegistroDaAtualizacao) is { } lido)
                return lido;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        // A missing, unreadable or malformed file gives the empty record: no ETag, no consulta, no
        // adiamento, and no signature required.
        return new RegistroDaAtualizacao(null, null, null, false);
    }

    internal void Gravar(RegistroDaAtualizacao registro) =>
        GravarInteiro(NomeDoRegistro, JsonSerializer.SerializeToUtf8Bytes(registro, AtualizacaoJson.Default.RegistroDaAtualizacao));

    /// <summary>O envelope do último manifesto aceito, como chegou; <c>null</c> sem nenhum.</summary>
    internal byte[]? EnvelopeAceito()
    {
        try
        {
            var caminho = Path.Combine(Pasta, NomeDoEnvelope);
            // Read errors also return null, the same as having no envelope.
            return File.Exists(caminho) ? File.ReadAllBytes(caminho) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    internal void GuardarEnvelope(byte[] envelope) => GravarInteiro(NomeDoEnvelope, envelope);

    /// <summary>Onde fica o instalador do <paramref name="build"/> (o nome vem do build, nunca da URL).</summary>
    internal string CaminhoDoInstalador(int build) => Path.Combine(Pasta, $"{PrefixoDoInstalador}{build}.exe");

    /// <summary>Apaga os instaladores (e downloads pela metade) de builds até <paramref name="ateOBuild"/>: já
    /// instalados, não servem mais. Devolve quantos apagou.</summary>
    internal int ApagarInstaladoresAte(int ateOBuild)
    {
        var apagados = 0;
        // A failure mid-loop stops the sweep, and the count covers only files already deleted.
        try
        {
            if (!Directory.Exists(Pasta)) return 0;
            foreach (var arquivo in Directory.EnumerateFiles(Pasta, PrefixoDoInstalador + "*"))
            {
                // The build is the text between the prefix and the first dot.
                // Valvotra-setup-412.exe.tmp gives 412, so names with extra suffixes are matched
                // as well.
                var nome = Path.GetFileName(arquivo)[PrefixoDoInstalador.Length..];
                var fim = nome.IndexOf('.');
                // Names without a numeric build, and builds newer than ateOBuild, are kept.
                if (fim <= 0 || !int.TryParse(nome[..fim], out var build) || build > ateOBuild) continue;
                File.Delete(arquivo);
                apagados++;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
        return apagados;
    }

    // Grava inteiro ou nada: um arquivo temporário trocado no fim.
    private void GravarInteiro(string nome, byte[] conteudo)
    {
        // The folder is created on the first write, since Ler and EnvelopeAceito both tolerate its
        // absence.
        Directory.CreateDirectory(Pasta);
        var destino = Path.Combine(Pasta, nome);
        var temporario = destino + ".tmp";
        // A .tmp left by an interrupted write is just overwritten by the next one. Unlike the
        // reads, IO errors here reach the caller.
        File.WriteAllBytes(temporario, conteudo);
        File.Move(temporario, destino, overwrite: true);
    }
}
