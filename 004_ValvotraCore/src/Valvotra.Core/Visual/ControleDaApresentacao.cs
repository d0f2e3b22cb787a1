namespace Valvotra.Core.Visual;

/// <summary>
/// O controle da apresentação da primeira abertura: a decisão mora em
/// <see cref="ApresentacaoDaBuscaVisual"/>, e aqui fica a marca de que o
/// convite já foi mostrado ou respondido.
/// </summary>
/// <remarks>
/// Aceitar ou recusar passam pela mesma marca única: depois da primeira
/// resposta nenhuma outra vale, e o convite não volta a abrir.
/// </remarks>
public sealed class ControleDaApresentacao
{
    private bool _jaApresentou;
    private bool _jaRespondeu;

    /// <summary>
    /// Se a pessoa já viu o convite nesta abertura.
    /// </summary>
    public bool JaApresentou => _jaApresentou;

    /// <summary>
    /// Se a pessoa já escolheu: a partir dessa marca nada mais abre o convite,
    /// e aceitar ou recusar deixam de valer.
    /// </summary>
    public bool JaRespondeu => _jaRespondeu;

    /// <summary>
    /// Marca a apresentação como exibida, e só então, caso nada bloqueie, e
    /// no máximo uma vez. Devolve se o convite deve aparecer agora.
    /// </summary>
    public bool Considerar(
        RespostaDaApresentacao resposta,
        bool visualAtivado,
        bool modelosProntos,
        bool instalando,
        bool janelaPronta,
        bool houveUsoAnterior)
    {
        if (_jaApresentou || _jaRespondeu) return false;
        if (!ApresentacaoDaBuscaVisual.DeveApresentar(
                resposta, visualAtivado, modelosProntos, instalando, janelaPronta, houveUsoAnterior))
        {
            return false;
        }
        _jaApresentou = true;
        return true;
    }

    /// <summary>
    /// "Vamos lá": só a primeira resposta vale; qualquer outra devolve false
    /// sem efeito.
    /// </summary>
    public bool Aceitar()
    {
        if (_jaRespondeu) return false;
        _jaRespondeu = true;
        return true;
    }

    /// <summary>
    /// "Agora não": mesma marca única de <see cref="Aceitar"/>, então uma
    /// recusa e uma aceitação nunca valem as duas.
    /// </summary>
    public bool Recusar()
    {
        if (_jaRespondeu) return false;
        _jaRespondeu = true;
        return true;
    }
}
