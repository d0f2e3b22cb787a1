namespace Valvotra.Core.Visual;

/// <summary>
/// Quando a busca visual é apresentada ao usuário, e o que a resposta dele faz.
///
/// A busca visual melhora a busca por imagem, mas o programa não pode
/// depender dela para ser útil. Por isso a apresentação é um convite, não um
/// pré-requisito: a resposta "Continuar" retoma o download e "Adiar" persiste
/// o adiamento.
/// </summary>
/// <remarks>
/// As regras são puras: dependem de valores simples, nunca da janela ou do
/// disco.
/// </remarks>
public static class ApresentacaoDaBuscaVisual
{
    /// <summary>
    /// Se a primeira janela está pronta para alguém responder o convite.
    /// Nunca dispara antes dela.
    /// </summary>
    public static bool DeveApresentar(
        RespostaDaApresentacao resposta,
        bool visualAtivado,
        bool modelosProntos,
        bool instalando,
        bool janelaPronta,
        bool houveUsoAnterior)
    {
        if (resposta != RespostaDaApresentacao.Pendente) return false;
        // Quem já usava busca visual em versão anterior, ou já havia baixado
        // os modelos, mantém o comportamento dele sem convite: a
        // apresentação só aparece para quem nunca viu nada do recurso.
        if (houveUsoAnterior) return false;
        if (visualAtivado || modelosProntos || instalando) return false;
        return janelaPronta;
    }

    /// <summary>
    /// O indício de uso anterior da busca visual, calculado uma vez na
    /// migração. Basta um dos sinais para a apresentação não aparecer: a
    /// preferência já existe, o recurso já foi ativado alguma vez, alguém
    /// já recusou no campo antigo, há modelos locais ou foto indexada. Pasta
    /// registrada também conta, para a preferência não nascer para quem
    /// indexaria logo em seguida.
    /// </summary>
    public static bool HouveUsoAnterior(SinaisDeUsoAnterior sinais)
        => sinais.PreferenciaJaExiste
           || sinais.JaAtivouAlgumaVez
           || sinais.RecusouNoCampoAntigo
           || sinais.ModelosInstalados
           || sinais.TemFotoIndexada
           || sinais.TemPastaRegistrada;

    /// <summary>
    /// Uma única partida antes da primeira decisão: marca a resposta como
    /// recusada quando há algum uso anterior. Devolve <c>null</c> quando a
    /// resposta já não é pendente (preferência persistida) ou quando não há
    /// uso anterior (a resposta segue pendente para a apresentação).
    /// </summary>
    public static RespostaDaApresentacao? Migrar(RespostaDaApresentacao atual, SinaisDeUsoAnterior sinais)
    {
        if (atual != RespostaDaApresentacao.Pendente) return null;
        return HouveUsoAnterior(sinais) ? RespostaDaApresentacao.Recusou : null;
    }

    /// <summary>
    /// Se a ativação deve iniciar o download agora, sem perguntar nada: só
    /// quando a rede é livre. Com custo desconhecido ou medido, os modelos
    /// nunca começam sozinhos.
    /// </summary>
    public static bool AtivaSemPerguntar(CustoDaRede custo)
        => custo == CustoDaRede.Livre;

    /// <summary>
    /// Se o "Continuar" deve relançar o download: o recurso continua ativo,
    /// os modelos não estão no disco, não há instalação em andamento, o
    /// download não foi cancelado e a rede é livre.
    /// </summary>
    public static bool DeveRetomarDownload(
        bool ativado,
        bool modelosProntos,
        string estado,
        CustoDaRede custo)
        => ativado
           && !modelosProntos
           && !EstaInstalando(estado)
           && estado != "cancelado"
           && custo == CustoDaRede.Livre;

    /// <summary>
    /// Se um adiamento gravado deve virar ativação: a pessoa adiou, o recurso
    /// não está ativo, não há instalação em andamento e a rede é livre.
    /// </summary>
    public static bool DeveAtivarAdiado(
        RespostaDaApresentacao resposta,
        bool ativado,
        string estado,
        CustoDaRede custo)
        => resposta == RespostaDaApresentacao.Adiou
           && !ativado
           && !EstaInstalando(estado)
           && custo == CustoDaRede.Livre;

    /// <summary>
    /// Se o estado de instalação já mexeu em arquivos ou processos: uma
    /// segunda ativação no meio disso faria dois downloads brigarem.
    /// </summary>
    public static bool EstaInstalando(string estado)
        => estado is "baixando" or "verificando" or "verificando-integridade";
}
