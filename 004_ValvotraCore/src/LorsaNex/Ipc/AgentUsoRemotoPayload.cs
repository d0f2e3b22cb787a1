using System;
using System.Collections.Generic;
using Apresentacao = Valvotra.Core.Apresentacao;

namespace LorsaNex.Ipc;

/// <summary>
/// A decisão do uso remoto como ela passa pelo fio entre o agent e o app.
/// <see cref="De"/> monta o pacote a partir da decisão, e
/// <see cref="ParaDecisao"/> refaz a decisão do lado de quem recebe,
/// preferindo a frase conhecida para o motivo e, sem ela, o texto e a ação
/// que vieram no pacote.
/// </summary>
internal sealed record AgentUsoRemotoPayload(
    bool Conectar,
    string Motivo,
    string Texto,
    string Acao,
    DateTimeOffset ProximaPergunta,
    DateTimeOffset? PerguntadoEm = null,
    string? Plano = null,
    int? AparelhosNaConta = null,
    int? Limite = null,
    bool PrecisaEscolher = false,
    int? VoltasDoAcesso = null,
    IReadOnlyList<string>? ParesForaDoPlano = null)
{
    /// <summary>
    /// PerguntadoEm, VoltasDoAcesso and ParesForaDoPlano travel beside the decision and are not
    /// read from it, so callers must supply them.
    /// </summary>
    internal static AgentUsoRemotoPayload De(
        Apresentacao.DecisaoDoUsoRemoto d,
        DateTimeOffset? perguntadoEm,
        int? voltasDoAcesso = null,
        IReadOnlyList<string>? paresForaDoPlano = null) =>
        new(d.Conectar, d.Motivo, d.Texto, Apresentacao.PermissaoDoUsoRemoto.AcaoNoFio(d.Acao),
            d.ProximaPergunta, perguntadoEm, d.Plano, d.AparelhosNaConta, d.Limite,
            d.PrecisaEscolher, voltasDoAcesso, paresForaDoPlano);

    /// <summary>
    /// The rebuilt decision drops PerguntadoEm, VoltasDoAcesso and ParesForaDoPlano.
    /// </summary>
    internal Apresentacao.DecisaoDoUsoRemoto ParaDecisao()
    {
        var (frase, acaoDaFrase) = Apresentacao.PermissaoDoUsoRemoto.Frase(Motivo, Conectar);
        // Text and action come from the same source: both from the known phrase, or, without one,
        // both from the packet.
        return new Apresentacao.DecisaoDoUsoRemoto(
            Conectar, Motivo, frase ?? Texto,
            frase is null ? Apresentacao.PermissaoDoUsoRemoto.AcaoDoFio(Acao) : acaoDaFrase,
            ProximaPergunta, Plano, AparelhosNaConta, Limite, PrecisaEscolher);
    }
}
