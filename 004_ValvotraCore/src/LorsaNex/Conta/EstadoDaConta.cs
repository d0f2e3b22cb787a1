namespace LorsaNex.Conta;

/// <summary>A conta neste processo.</summary>
internal enum EstadoDaConta
{
    /// <summary>Nenhuma sessão gravada, ou a sessão foi recusada de vez.</summary>
    SemSessao,

    /// <summary>Há sessão gravada, mas o servidor ainda não a confirmou nesta execução (sem rede ou serviço fora).</summary>
    NaoValidada,

    /// <summary>O servidor confirmou a sessão nesta execução.</summary>
    Validada,

    /// <summary>O nome que a janela usa para <see cref="Validada"/>.</summary>
    Conectado = Validada,
}

/// <summary>A situação do passe offline de uma conta neste aparelho.</summary>
internal enum SituacaoDoPasse
{
    /// <summary>Não há conta neste aparelho.</summary>
    SemSessao,

    /// <summary>Nunca houve passe neste aparelho.</summary>
    Ausente,

    /// <summary>O passe gravado é de outra conta ou de outro aparelho.</summary>
    DeOutraConta,

    /// <summary>Os 30 dias offline acabaram.</summary>
    Vencido,

    /// <summary>O relógio voltou para antes da última leitura.</summary>
    RelogioInconsistente,

    Valido,
}

/// <summary>O desfecho de uma aplicação da confiança E2EE do Agent.</summary>
internal enum ResultadoDaConfianca
{
    SemIdentidade,
    SemSessao,
    ListagemFalhou,
    ListaVazia,
    TravaOcupada,
    NadaMudou,
    Fixou,
    DiscoRecusou,
}

/// <summary>O tipo de falha do registro de aparelhos.</summary>
internal enum FalhaDeRegistro
{
    /// <summary>O servidor respondeu e não aceitou (ou respondeu algo ilegível).</summary>
    Recusado,

    /// <summary>Sem resposta do servidor.</summary>
    Indisponivel,
}
