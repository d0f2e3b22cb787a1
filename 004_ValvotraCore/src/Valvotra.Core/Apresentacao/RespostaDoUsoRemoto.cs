namespace Valvotra.Core.Apresentacao;

using System;

/// <summary>
/// A resposta da permissão do uso remoto, depois de a camada de rede a ter lido.
/// </summary>
public sealed record RespostaDoUsoRemoto(
    bool Permitido,
    string? Motivo,
    string? Plano,
    int? AparelhosNaConta,
    int? Limite,
    bool PrecisaEscolher,
    DateTimeOffset RecebidaEm);

/// <summary>
/// O que acontece com um nó quanto à permissão do uso remoto.
/// </summary>
/// <param name="Conectar">
/// Se o nó segue conectado. <c>false</c> é o que uma resposta negativa causa.
/// </param>
/// <param name="Motivo">A razão da decisão.</param>
/// <param name="Texto">
/// A frase que a tela fala ao cliente (<see cref="PermissaoDoUsoRemoto.Frase"/> pelo
/// <paramref name="Motivo"/>) numa recusa; <c>null</c> quando permitido ou sem resposta.
/// </param>
/// <param name="Acao">O botão que o <paramref name="Texto"/> abre (<c>nenhuma</c>: só a leitura).</param>
/// <param name="ProximaPergunta">
/// Quando o nó perguntará de novo ao servidor; nunca antes de
/// <see cref="PermissaoDoUsoRemoto.IntervaloMinimo"/> depois da última pergunta.
/// </param>
/// <param name="Plano">O plano da conta na nuvem.</param>
/// <param name="AparelhosNaConta">Em quantos computadores a conta está.</param>
/// <param name="Limite">Quantos cabem.</param>
/// <param name="PrecisaEscolher">Se o gestor precisa dizer quais computadores continuam.</param>
public sealed record DecisaoDoUsoRemoto(
    bool Conectar,
    string Motivo,
    string? Texto,
    AcaoDoUsoRemoto Acao,
    DateTimeOffset ProximaPergunta,
    string? Plano = null,
    int? AparelhosNaConta = null,
    int? Limite = null,
    bool PrecisaEscolher = false);
