namespace LorsaNex.Conta;

/// <summary>Onde a sessão da conta fica entre uma execução e outra.</summary>
internal interface IArmazenamentoDeSessao
{
    /// <summary>A sessão gravada; null se não há, ou se o arquivo não se deixa ler.</summary>
    SessaoValvotra? Ler();

    void Gravar(SessaoValvotra sessao);

    void Apagar();
}

/// <summary>Onde o passe offline fica entre uma execução e outra.</summary>
internal interface IArmazenamentoDoPasse
{
    /// <summary>O passe gravado; null se não há, ou se o arquivo não se deixa ler.</summary>
    PasseOffline? Ler();

    void Gravar(PasseOffline passe);

    void Apagar();
}
