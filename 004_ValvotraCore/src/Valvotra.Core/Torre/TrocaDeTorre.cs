using Valvotra.Core.Visual;

namespace Valvotra.Core.Torre;

/// <summary>
/// As torres da troca e quanto cada lado custou em milissegundos.
///
/// <para>E um contrato de valor: a efetivacao da partida devolve um
/// destes para o ponto de montagem do vigia contar o que deu certo.</para>
/// </summary>
public sealed record TrocaDeTorre(
    TipoDeTorre De,
    TipoDeTorre Para,
    long DescarteMs,
    long CargaMs);
