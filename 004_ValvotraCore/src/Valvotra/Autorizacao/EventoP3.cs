using System.Security.Cryptography;
using System.Text;

namespace Valvotra.Autorizacao;

// O evento mínimo do P3 e sua forma canônica. Módulo puro, sem WAL nem rede:
// dois computadores em estados diferentes precisam ficar 100% de acordo.
public static class EventoP3Canonico
{
    // A forma que é assinada e cujo hash dá o id. A assinatura não está aqui:
    // ela é produzida sobre estes bytes.
    public static string Canonico(this EventoP3 e)
    {
        // Key names and order are the signed bytes, and the id hashes them. Both devices must
        // render identically or they disagree on ids.
        var linhas = new[]
        {
            "valvotra-endosso-v3",
            "versao=v3",
            "conta_id=" + e.ContaId,
            "request_id=" + e.RequestId,
            "autorizador_id=" + e.AutorizadorId,
            "autorizador_epoca=" + e.AutorizadorEpoca,
            "autorizador_pk_assinatura=" + e.AutorizadorPkAssinatura,
            "solicitado_id=" + e.SolicitadoId,
            "solicitado_epoca=" + e.SolicitadoEpoca,
            "solicitado_pk_acordo=" + e.SolicitadoPkAcordo,
            "solicitado_pk_assinatura=" + e.SolicitadoPkAssinatura,
            "decisao=" + DecisaoP3Texto.Texto(e.Decisao),
            "emitido_em=" + e.EmitidoEm,
            "eventos_vistos=" + string.Join(",", e.EventosVistos)
        };
        // Joined by '\n' with no trailing newline. A value containing '\n' splits into extra lines
        // on reading and then fails the re-render comparison.
        return string.Join('\n', linhas);
    }

    // Lê a forma canônica de volta, ou null se ela estiver malformada. A
    // caixa de correio é uma lojinha burra, e o que ela guarda pode ter sido
    // plantado por qualquer um.
    //
    // Renderizar de novo e comparar com o que foi lido É a validação. "12" e
    // "012" dão o mesmo número, então parseando os dois passariam; mas o id só
    // conta os bytes, e uma forma que não se renderiza igual daria um evento
    // com outro id do que sua forma diz conter. Aqui essa forma simplesmente
    // não é canônica, e não entra.
    public static EventoP3 DoCanonico(string texto, string assinatura)
    {
        // With ordinal keys, a duplicate key keeps its last value. The re-render comparison
        // rejects duplicates, since rendering emits each key once.
        var m = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var linha in texto.Split('\n'))
        {
            // Split at the first '=' only; lines without '=' or with an empty key are ignored.
            var p = linha.IndexOf('=');
            if (p > 0)
            {
                m[linha[..p]] = linha[(p + 1)..];
            }
        }

        if (Pegar("conta_id") is not { } c || Pegar("request_id") is not { } r
            || Pegar("autorizador_id") is not { } a
            || !uint.TryParse(Pegar("autorizador_epoca"), out var ae)
            || Pegar("autorizador_pk_assinatura") is not { } ap
            || Pegar("solicitado_id") is not { } s
            || !uint.TryParse(Pegar("solicitado_epoca"), out var se)
            || Pegar("solicitado_pk_acordo") is not { } sa
            || Pegar("solicitado_pk_assinatura") is not { } ss
            || !long.TryParse(Pegar("emitido_em"), out var em))
        {
            return null;
        }

        // A missing decisao key yields null and falls to the default arm.
        var decisao = Pegar("decisao") switch
        {
            "autorizar" => DecisaoP3.Autorizar,
            "negar" => DecisaoP3.Negar,
            "remover" => DecisaoP3.Remover,
            _ => (DecisaoP3)(-1), // marcador de "não reconhecida"
        };
        // -1 lies outside every defined member, and the cast compiles for any int.
        if ((int)decisao < 0)
        {
            return null;
        }

        // A missing eventos_vistos line reads as empty, but rendering always emits
        // "eventos_vistos=". Text lacking the line therefore fails the comparison.
        var sv = Pegar("eventos_vistos") ?? "";
        // The order read is kept as it stands. An unsorted or repeated list re-renders identically
        // and is accepted; sorting happens only in Assinado.
        var vistos = sv.Length == 0 ? new List<string>() : sv.Split(',').ToList();
        var evento = new EventoP3(c, r, a, ae, ap, s, se, sa, ss, decisao, em, vistos, assinatura);
        // "autorizador_epoca=012" parses as 12 but renders "autorizador_epoca=12", so it returns
        // null instead of an event whose id disagrees with its text.
        return Canonico(evento) == texto ? evento : null;

        string Pegar(string k) => m.TryGetValue(k, out var v) ? v : null;
    }

    /// <summary>
    /// By default the id omits the signature, so re-signing the same content keeps the same id.
    /// </summary>
    public static string Id(this EventoP3 e)
    {
        var texto = MutacaoP3.Ativa == MutacaoP3.IdIncluiAssinatura
            ? e.Canonico() + e.Assinatura
            : e.Canonico();
        // Lowercase hex of SHA-256: 64 characters.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(texto)));
    }

    /// <summary>
    /// Checks only that the key carried by the event signed it. It does not show that the key is
    /// pinned in the account.
    /// </summary>
    public static bool AssinaturaConfere(this EventoP3 e) =>
        AssinaturaP3.Confere(e.Canonico(), e.Assinatura, e.AutorizadorPkAssinatura);

    // eventos_vistos: a parte do eventos_vistos do emissor que ele já integrou,
    // conferível pelo mesmo fecho já verificado e sem reassinar o evento.
    // Ordenada e sem repetição para a forma ser única; lista vazia = raiz.
    public static List<string> Vistos(IEnumerable<string> ids) =>
        new HashSet<string>(ids).Order(StringComparer.Ordinal).ToList();

    /// <summary>
    /// Empty text gives an empty list. Nothing is deduplicated or sorted.
    /// </summary>
    public static List<string> LerVistos(string texto) =>
        texto.Length == 0 ? [] : texto.Split(',').ToList();

    public static EventoP3 Assinado(
        string contaId, string requestId,
        string autorizadorId, uint autorizadorEpoca, ParDeAssinatura par,
        string solicitadoId, uint solicitadoEpoca,
        string solicitadoPkAcordo, string solicitadoPkAssinatura,
        DecisaoP3 decisao, long emitidoEm,
        IEnumerable<string> eventosVistos = null)
    {
        // Null counts as empty. Deduplication and ordinal sorting make equal sets render the same
        // text and id: {"b","a","b"} becomes "a,b".
        var vistos = Vistos(eventosVistos ?? []);
        // The authorizer's key comes from the signing pair, so the verification in
        // AssinaturaConfere uses the key that actually signed.
        var sem = new EventoP3(contaId, requestId, autorizadorId, autorizadorEpoca,
                               par.PublicaB64(), solicitadoId, solicitadoEpoca,
                               solicitadoPkAcordo, solicitadoPkAssinatura, decisao, emitidoEm, vistos, "");
        // Signed over the canonical form, which leaves Assinatura out, so filling it in afterwards
        // keeps the id.
        return sem with { Assinatura = par.Assinar(sem.Canonico()) };
    }
}

// Falhas deliberadas do P3. Nenhuma é ativa por padrão: com `Ativa` vazia o
// código se comporta corretamente, e cada ramo com defeito só existe atrás da condição.
public static class MutacaoP3
{
    public const string Nenhuma = "";
    // O fecho aceita evento com assinatura inválida.
    public const string AceitaAssinaturaInvalida = "aceita-assinatura-invalida";
    // O fecho aceita evento de autorizador que não está no conjunto.
    public const string AceitaAutorizadorDesconhecido = "aceita-autorizador-desconhecido";
    // A raiz endossa a si mesma — a clonagem.
    public const string AceitaAutoEndosso = "aceita-auto-endosso";
    // O fecho ignora conta_id/solicitado_epoca do evento.
    public const string IgnoraConta = "ignora-conta";
    public const string IgnoraEpoca = "ignora-epoca";
    // O fecho aceita evento de outra request.
    public const string IgnoraRequestId = "ignora-request-id";
    // O fecho ignora a chave fixada do autorizador e usa a que o evento traz.
    public const string IgnoraChaveFixada = "ignora-chave-fixada";
    // Revogado ganha de autorizado, vivo, válido e mais novo.
    public const string LapideNaoEhTerminal = "lapide-nao-eh-terminal";
    public const string AutorizarVenceLapide = "autorizar-vence-lapide";
    // O estado carrega piso externo de confiança.
    public const string ConfiaNoServidor = "confia-no-servidor";
    // A raiz deixa de ter limite de trabalho.
    public const string RaizSemLimite = "raiz-sem-limite";
    // A verificação deixa de exigir cadeia até a raiz.
    public const string FechoSemRaiz = "fecho-sem-raiz";
    // O id passa a incluir a assinatura (aberto para reemissão).
    public const string IdIncluiAssinatura = "id-inclui-assinatura";
    // O efeito ocorre antes de o commit estar durável.
    public const string MensagemAntesDoCommitP3 = "mensagem-antes-do-commit-p3";
    // O foco vira raiz a partir do /login.
    public const string LoginSubstituiRaiz = "login-substitui-raiz";
    // A confiança de um aparelho novo vem do servidor.
    public const string NovoConfiaNaRaizDoServidor = "novo-confia-na-raiz-do-servidor";
    // O gate lê crença de quem pede, que é o que o emissor julga.
    public const string GateUsaCrencaDoSolicitante = "gate-usa-crenca-do-solicitante";
    // O handshake deixa de checar a identidade que está fixada.
    public const string BootstrapIgnoraFixacao = "bootstrap-ignora-fixacao";
    // A presença de D1 é aceita depois de D2.
    public const string PresencaAceitaReplay = "presenca-aceita-replay";
    // A checagem vira monotônica de novo, e a identidade volta a
    // decidir só a validade e a época, ignorando a chave fixada.
    public const string PresencaAceitaLastSeen = "presenca-aceita-last-seen";
    public const string PresencaIgnoraValidade = "presenca-ignora-validade";
    public const string PresencaIgnoraEpoca = "presenca-ignora-epoca";
    // A identidade passa a decidir SÓ a chave fixada. O erro mais perigoso
    // do desenho: o velho fica válido para sempre, o replay desenrola, e todos
    // os testes do caminho feliz continuam passando porque o caminho feliz não
    // tem a chave rodada.
    public const string PresencaIgnoraChaveFixada = "presenca-ignora-chave-fixada";
    // A checagem de presença concede confiança. Toda a árvore passa com
    // ela; só o teste desta fica vermelho, que é o teste inteiro.
    public const string PresencaConcedeConfianca = "presenca-concede-confianca";
    // A remoção apaga cascata. Remover um aparelho não desfaz o que ele
    // autorizou nos outros, e expulsar um não é não-autorizar o que estava autorizado.
    public const string RemocaoEmCascata = "remocao-em-cascata";
    // O removido ainda pode produzir evento. Com ele a árvore da remoção
    // continua batendo contagem, e nada mais falha, porque nenhum outro teste
    // remove o que não pode remover.
    public const string RemovidoAindaProduzEvento = "removido-ainda-produz-evento";

    /// <summary>
    /// Every mutation is listed once; Nenhuma is not included. A new constant must be added here as
    /// well.
    /// </summary>
    public static readonly string[] Todas =
    {
        AceitaAssinaturaInvalida, AceitaAutorizadorDesconhecido, AceitaAutoEndosso,
        IgnoraConta, IgnoraEpoca, IgnoraRequestId, IgnoraChaveFixada,
        LapideNaoEhTerminal, AutorizarVenceLapide, ConfiaNoServidor, RaizSemLimite, FechoSemRaiz,
        IdIncluiAssinatura, MensagemAntesDoCommitP3,
        LoginSubstituiRaiz, NovoConfiaNaRaizDoServidor, GateUsaCrencaDoSolicitante,
        BootstrapIgnoraFixacao,
        PresencaAceitaReplay, PresencaAceitaLastSeen, PresencaIgnoraValidade,
        PresencaIgnoraEpoca, PresencaIgnoraChaveFixada, PresencaConcedeConfianca,
        RemocaoEmCascata, RemovidoAindaProduzEvento
    };

    /// <summary>
    /// Always returns Nenhuma, which differs from every mutation constant. Every mutation test in
    /// these files is false, so the normal branch runs.
    /// </summary>
    public static string Ativa => Nenhuma;
}
