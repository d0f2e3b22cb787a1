using System.Security.Cryptography;

namespace Valvotra.Autorizacao;

/// <summary>
/// O desafio de presença. O servidor entrega um desafio curto — a conta, o
/// aparelho, uma época, um nonce de uso único e uma validade apertada — e o
/// aparelho o assina com a chave que ele custodia.
///
/// O nonce, não o timestamp, é o que barra o replay: 30 segundos é tempo de
/// sobra para alguém capturar e reenviar. O prazo, por sua vez, faz com que um
/// desafio que ninguém consome deixe de valer sozinho.
/// </summary>
public sealed record DesafioDePresenca(
    string ContaId,
    string AparelhoId,
    uint Epoca,
    string Nonce,
    long EmitidoEm,
    long ExpiraEm)
{
    /// <summary>
    /// Versao is part of the signed text, so changing it invalidates every challenge already issued
    /// and signed.
    /// </summary>
    public const string Versao = "v3";

    /// <summary>Trinta segundos. Bastam e deixam pouca folga para reaproveitar.</summary>
    public const long ValidadeSegundos = 30;

    /// <summary>
    /// O texto exato assinado, uma linha por campo, em pares chave=valor.
    /// </summary>
    public string Canonico() => string.Join("\n",
        "valvotra-presenca-v3",
        "versao=" + Versao,
        "conta_id=" + ContaId,
        "aparelho_id=" + AparelhoId,
        "epoca=" + Epoca,
        "nonce=" + Nonce,
        "emitido_em=" + EmitidoEm,
        "expira_em=" + ExpiraEm);
}

/// <summary>
/// O que o aparelho entrega de volta: o desafio que ouviu e a assinatura dele
/// sobre o Canônico.
/// </summary>
public sealed record ProvaDePresenca(
    DesafioDePresenca Desafio,
    string Assinatura,
    string ChaveApresentadaPeloServidor = "")
{
    /// <summary>
    /// The device signs the challenge as it heard it. Verificar uses the attached server key only
    /// under the presenca-ignora-chave-fixada mode; otherwise the pinned key always decides.
    /// </summary>
    public static ProvaDePresenca Responder(DesafioDePresenca d, ParDeAssinatura par, string chaveDoServidor = "")
        => new(d, par.Assinar(d.Canonico()), chaveDoServidor);
}

/// <summary>Os recusados de um por um — cada um com o seu motivo, para o console dizer o porquê.</summary>
public static class ResultadoDePresenca
{
    public const string Ativo = "ativo";
    public const string RecusadoNonceDesconhecido = "recusado-nonce-desconhecido";
    public const string RecusadoNonceJaUsado = "recusado-nonce-ja-usado";
    public const string RecusadoExpirado = "recusado-expirado";
    public const string RecusadoContaErrada = "recusado-conta-errada";
    public const string RecusadoAparelhoErrado = "recusado-aparelho-errado";
    public const string RecusadoEpocaErrada = "recusado-epoca-errada";
    public const string RecusadoNaoFixado = "recusado-nao-fixado";
    public const string RecusadoAssinaturaInvalida = "recusado-assinatura-invalida";
    public const string RecusadoSemAssinatura = "recusado-sem-assinatura";

    /// <summary>
    /// Every result, with Ativo first. A new result constant must be added here too.
    /// </summary>
    public static readonly string[] Todos =
    {
        Ativo,
        RecusadoNonceDesconhecido, RecusadoNonceJaUsado, RecusadoExpirado,
        RecusadoContaErrada, RecusadoAparelhoErrado, RecusadoEpocaErrada,
        RecusadoNaoFixado, RecusadoAssinaturaInvalida, RecusadoSemAssinatura,
    };
}

/// <summary>
/// Emite desafios de presença e verifica se uma resposta confere com a chave
/// fixada para aquele aparelho nesta conta.
/// </summary>
public sealed class VerificadorDePresenca
{
    public string ContaId { get; }
    private readonly System.Func<string, FixacaoDaConta?> _fixacaoLocal;

    /// <summary>
    /// One lock guards both collections, so the issued challenge and its consumed flag are read as
    /// a pair.
    /// </summary>
    private readonly Lock _trava = new();
    /// <summary>
    /// Keyed by nonce. Issuing again with the same nonceFixo replaces the earlier challenge.
    /// </summary>
    private readonly Dictionary<string, DesafioDePresenca> _emitidos = new();
    private readonly HashSet<string> _usados = new();

    public VerificadorDePresenca(string contaId, System.Func<string, FixacaoDaConta?> fixacaoLocal)
    {
        ContaId = contaId;
        _fixacaoLocal = fixacaoLocal;
    }

    /// <summary>
    /// Emite um desafio para o aparelho. O nonce tira 32 bytes de CSPRNG, salvo
    /// quando um nonce fixo é dado.
    /// </summary>
    public DesafioDePresenca Desafiar(string aparelhoId, uint epoca, long agora, string? nonceFixo = null)
    {
        // 32 random bytes give a 44-character base64 nonce.
        var nonce = nonceFixo ?? System.Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        // Expiry is issue time plus 30 seconds. For example, issued at 1000, it expires at 1030.
        var d = new DesafioDePresenca(ContaId, aparelhoId, epoca, nonce, agora, agora + DesafioDePresenca.ValidadeSegundos);
        lock (_trava) _emitidos[nonce] = d;
        return d;
    }

    /// <summary>
    /// Confere uma resposta de presença, nesta ordem:
    /// 1. nonce tem de ter sido emitido por este verificador (senão é invenção);
    /// 2. nonce tem de ainda não ter sido consumido (aqui morre o replay imediato);
    /// 3. o desafio é o emitido, verbatim (a resposta não pode ter reescrito a
    ///    conta, a época nem o prazo);
    /// 4. o instante tem de estar dentro do prazo curto;
    /// 5. a conta do desafio é esta;
    /// 6. há fixação para o aparelho, nesta conta, com a época do desafio;
    /// 7. a assinatura sobre o texto canônico confere com a chave fixada.
    /// Só depois deles o nonce é consumido — se um deles recusa, a prova
    /// seguinte de boa-fé ainda serve.
    /// </summary>
    public string Verificar(ProvaDePresenca prova, long agora)
    {
        var d = prova.Desafio;

        // A resposta que ninguém assinou não é prova de presença. Recusada antes
        // de tocar no nonce ou na fixação.
        if (MutacaoP3.Ativa == "presenca-aceita-last-seen" && prova.Assinatura.Length == 0)
            return ResultadoDePresenca.Ativo;
        // An empty signature is rejected before the nonce or the pinning is looked up.
        if (prova.Assinatura.Length == 0) return ResultadoDePresenca.RecusadoSemAssinatura;

        DesafioDePresenca? emitido; bool consumido;
        // Both values are read under the lock but checked outside it. Consumption is checked again
        // when the nonce is claimed.
        lock (_trava) { emitido = _emitidos.GetValueOrDefault(d.Nonce); consumido = _usados.Contains(d.Nonce); }
        if (emitido is null) return ResultadoDePresenca.RecusadoNonceDesconhecido;
        if (consumido && MutacaoP3.Ativa != "presenca-aceita-replay") return ResultadoDePresenca.RecusadoNonceJaUsado;
        // Record equality compares all six fields. A known nonce carried with a rewritten account,
        // epoch or deadline is reported as an unknown nonce.
        if (emitido != d) return ResultadoDePresenca.RecusadoNonceDesconhecido;
        // The comparison is strict. Verifying at exactly ExpiraEm (1030 in the example) still
        // passes, and 1031 is expired.
        if (MutacaoP3.Ativa != "presenca-ignora-validade" && agora > d.ExpiraEm) return ResultadoDePresenca.RecusadoExpirado;
        if (d.ContaId != ContaId) return ResultadoDePresenca.RecusadoContaErrada;
        // Pinning is looked up per device. Null means the device is not pinned in this account.
        var f = _fixacaoLocal(d.AparelhoId);
        if (f is null) return ResultadoDePresenca.RecusadoNaoFixado;
        if (MutacaoP3.Ativa != "presenca-ignora-epoca" && f.Epoca != d.Epoca)
            return ResultadoDePresenca.RecusadoEpocaErrada;

        var chave = MutacaoP3.Ativa == "presenca-ignora-chave-fixada" && prova.ChaveApresentadaPeloServidor.Length != 0
            ? prova.ChaveApresentadaPeloServidor
            : f.ChaveDeAssinatura;
        // After the equality check, the signed text is exactly the issued challenge's canonical
        // form.
        if (!AssinaturaP3.Confere(d.Canonico(), prova.Assinatura, chave)) return ResultadoDePresenca.RecusadoAssinaturaInvalida;

        lock (_trava)
        {
            // Add fails when a concurrent Verificar claimed the nonce after the first check. Of
            // two racing valid proofs, only one gets Ativo.
            if (!_usados.Add(d.Nonce) && MutacaoP3.Ativa != "presenca-aceita-replay")
                return ResultadoDePresenca.RecusadoNonceJaUsado;
        }
        return ResultadoDePresenca.Ativo;
    }

    /// <summary>
    /// A nonce counts as used only after a proof passed every check.
    /// </summary>
    public bool NonceFoiUsado(string n) { lock (_trava) return _usados.Contains(n); }
}
