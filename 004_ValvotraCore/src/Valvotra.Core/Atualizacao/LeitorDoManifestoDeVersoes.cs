using System.Text.Json;

namespace Valvotra.Core.Atualizacao;

/// <summary>
/// Lê o manifesto de versões separando o que é dado do que é veredito.
///
/// Ler não é julgar: aqui nada compara versão com versão, nada decide se há
/// atualização, nada escolhe o caminho. Um build abaixo do mínimo para esta
/// máquina é um manifesto válido, e esse dado é a resposta certa — quem decide
/// o que fazer com ele é outra camada.
///
/// O que esta leitora julga é somente se o documento obedece ao contrato: formato,
/// produto, canal, geração, aprovação, sha256 bem formado, limites de tamanho e host
/// permitido. Validade por tempo não entra aqui: prazo é camada de cima, e o chamador
/// passa o canal esperado para nada vir de um canal errado.
/// </summary>
public static class LeitorDoManifestoDeVersoes
{
    /// <summary>1 GiB. Teto do tamanho do instalador apontado pelo manifesto.</summary>
    public const long TamanhoMaximo = 1L << 30;

    /// <summary>Único host de onde este app baixa o que o manifesto aponta.</summary>
    public static readonly IReadOnlyList<string> HostsDoInstalador = ["updates.example"];

    /// <summary>
    /// Returns the manifest only after every contract check passes; any violation throws.
    /// </summary>
    public static ManifestoDeVersoes Ler(
        byte[] bytesVerificados,
        string canalEsperado,
        IReadOnlyList<string>? hostsPermitidos = null)
    {
        ManifestoDeVersoes? manifesto;
        try
        {
            manifesto = JsonSerializer.Deserialize(bytesVerificados, AtualizacaoJson.Default.ManifestoDeVersoes);
        }
        catch (Exception erro)
        {
            // Every parsing failure surfaces as the same exception type, with the original message
            // kept in the text.
            throw new ErroDoManifestoDeVersoesException("json inválido: " + erro.Message);
        }

        // A JSON document that is just null deserializes without error, so it is caught here.
        if (manifesto is null) throw new ErroDoManifestoDeVersoesException("manifesto vazio");
        if (manifesto.Formato != 1)
            throw new ErroDoManifestoDeVersoesException($"formato não suportado: {manifesto.Formato}");
        if (manifesto.Produto != "valvotra")
            throw new ErroDoManifestoDeVersoesException("produto errado: " + manifesto.Produto);
        if (manifesto.Canal != canalEsperado)
            throw new ErroDoManifestoDeVersoesException(
                $"canal errado: {manifesto.Canal} (esperado {canalEsperado})");
        if (manifesto.Geracao <= 0) throw new ErroDoManifestoDeVersoesException("geração inválida");
        // Only the order of the two instants is checked; whether the manifest has already expired
        // is left to the caller.
        if (manifesto.ValidoAte <= manifesto.EmitidoEm)
            throw new ErroDoManifestoDeVersoesException("validade anterior à emissão");
        if (string.IsNullOrWhiteSpace(manifesto.AprovadoPor))
            throw new ErroDoManifestoDeVersoesException("sem aprovação");

        var windows = manifesto.Plataformas.Windows;
        // A manifest without a Windows section skips every platform check; with no hosts given,
        // the built-in list applies.
        if (windows is not null) ValidarWindows(windows, hostsPermitidos ?? HostsDoInstalador);

        return manifesto;
    }

    /// <summary>
    /// Endurecimentos sem os quais o manifesto não honra o contrato:
    /// build mínimo para atualizar e reversão mínima dentro da faixa do build publicado;
    /// arquitetura, se declarada, só x64; sistema mínimo legível como versão;
    /// URL do instalador: HTTPS, host permitido, sem consulta/usuário; editor esperado
    /// completo quando presente; exigências: recursos ou motivos desconhecidos = rejeitar
    /// (não pular).
    /// </summary>
    private static void ValidarWindows(VersaoWindows w, IReadOnlyList<string> hosts)
    {
        if (w.Build <= 0) throw new ErroDoManifestoDeVersoesException("windows: build inválido");
        if (string.IsNullOrWhiteSpace(w.Versao))
            throw new ErroDoManifestoDeVersoesException("windows: versão vazia");
        // Zero is accepted and the ceiling is the published build itself, so a minimum equal to
        // Build passes.
        if (w.Requisitos.BuildMinimoParaAtualizar < 0 ||
            w.Requisitos.BuildMinimoParaAtualizar > w.Build)
            throw new ErroDoManifestoDeVersoesException(
                "windows: build mínimo para atualizar fora da faixa");
        if (w.ReversaoMinima < 0 || w.ReversaoMinima > w.Build)
            throw new ErroDoManifestoDeVersoesException(
                "windows: reversão mínima fora da faixa");
        if (!string.IsNullOrEmpty(w.Requisitos.Arquitetura) &&
            w.Requisitos.Arquitetura != "x64")
            throw new ErroDoManifestoDeVersoesException(
                "windows: arquitetura não suportada: " + w.Requisitos.Arquitetura);
        if (!string.IsNullOrEmpty(w.Requisitos.SistemaMinimo) &&
            !Version.TryParse(w.Requisitos.SistemaMinimo, out _))
            throw new ErroDoManifestoDeVersoesException("windows: sistema mínimo ilegível");

        var ins = w.Instalador;
        if (!Uri.TryCreate(ins.Url, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps)
            throw new ErroDoManifestoDeVersoesException("windows: instalador precisa ser HTTPS");
        // Hosts must match exactly, ignoring case, so a subdomain of an allowed host is refused.
        if (!hosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase))
            throw new ErroDoManifestoDeVersoesException("windows: host do instalador não permitido: " + uri.Host);
        if (!string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.UserInfo))
            throw new ErroDoManifestoDeVersoesException("windows: URL do instalador com consulta ou credencial");
        // Accepts 1 to 1073741824 bytes inclusive; 1073741825 is rejected.
        if (ins.Tamanho <= 0 || ins.Tamanho > TamanhoMaximo)
            throw new ErroDoManifestoDeVersoesException("windows: tamanho do instalador fora da faixa");
        if (!EhSha256(ins.Sha256))
            throw new ErroDoManifestoDeVersoesException("windows: sha256 do instalador inválido");
        if (ins.Authenticode is { } editor &&
            (string.IsNullOrWhiteSpace(editor.Editor) || string.IsNullOrWhiteSpace(editor.Emissor)))
            throw new ErroDoManifestoDeVersoesException("windows: editor esperado incompleto");

        if (!EhSha256(w.Par.Janela) || !EhSha256(w.Par.Agent))
            throw new ErroDoManifestoDeVersoesException("windows: sha256 do par inválido");

        foreach (var e in w.Exigencias)
        {
            // An unknown resource or reason rejects the whole manifest instead of skipping that
            // requirement.
            if (!ExigenciaDeVersao.Recursos.Contains(e.Recurso))
                throw new ErroDoManifestoDeVersoesException("windows: recurso desconhecido na exigência: " + e.Recurso);
            if (!ExigenciaDeVersao.Motivos.Contains(e.Motivo))
                throw new ErroDoManifestoDeVersoesException("windows: motivo desconhecido na exigência: " + e.Motivo);
            // Unlike the two minimums above, zero is not allowed here: a requirement must name a
            // build from 1 up to the published build.
            if (e.BuildMinimo <= 0 || e.BuildMinimo > w.Build)
                throw new ErroDoManifestoDeVersoesException("windows: exigência acima da versão publicada");
            if (string.IsNullOrWhiteSpace(e.Mensagem))
                throw new ErroDoManifestoDeVersoesException("windows: exigência sem mensagem");
        }
    }

    /// <summary>
    /// Only lowercase hex of exactly 64 characters passes, so a digest written in uppercase is
    /// rejected rather than normalized.
    /// </summary>
    internal static bool EhSha256(string s) => s.Length == 64 && s.All(c => (c is >= 'a' and <= 'f') || (c is >= '0' and <= '9'));
}
