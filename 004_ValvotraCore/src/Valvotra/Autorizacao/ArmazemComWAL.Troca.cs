namespace Valvotra.Autorizacao;

// A metade da troca sob a trava: a leitura do principal, a recuperação do
// journal parado e o commit do estado novo que a função devolve.
public sealed partial class ArmazemComWAL<S>
{
    /// <summary>
    /// Roda <paramref name="f"/> sob a trava do arquivo, sobre o estado atual
    /// (depois de recuperar um journal parado). Se ela devolve um estado com
    /// outro texto, ele é conferido contra a intenção registrada em
    /// <see cref="ContextoDaTrava.Intencao"/> e commitado pelo journal antes
    /// de o resultado voltar.
    /// </summary>
    public T SobTrava<T>(Func<S, ContextoDaTrava, (S, T)> f)
    {
        using var _ = AdquirirTrava();
        RecuperarSobTrava();
        var atual = LerSomenteOPrincipal();
        var ctx = new ContextoDaTrava();
        var (novo, resultado) = f(atual, ctx);
        if (!ReferenceEquals(novo, atual) && novo.Texto() != atual.Texto())
        {
            var intencao = ctx.Intencao
                ?? throw new ErroContrato(CategoriaAut.TransicaoIlegal, "troca sem intencao registrada");
            novo.ConfereCoerencia(intencao.RequestId, intencao.Decisao);
            Commitar(novo, intencao);
        }
        return resultado;
    }

    /// <summary>O principal, ignorando o journal; o documento vazio se ainda não existe.</summary>
    public S LerSomenteOPrincipal()
    {
#if NETFRAMEWORK
        if (!File.Exists(Caminho)) return DocumentoDuravel<S>.DocumentoVazio();
#else
        if (!File.Exists(Caminho)) return S.DocumentoVazio();
#endif
        string texto;
        try { texto = File.ReadAllText(Caminho, System.Text.Encoding.UTF8); }
        catch (IOException) { throw new ErroContrato(CategoriaAut.RecuperacaoNecessaria, "principal ilegivel no disco"); }
#if NETFRAMEWORK
        return DocumentoDuravel<S>.Ler(texto);
#else
        return S.Ler(texto);
#endif
    }
}

public sealed partial record JournalAut
{
    /// <summary>
    /// Lê o journal: cabeçalho com formato e SHA-256, separador, snapshot. Um
    /// journal truncado ou com o SHA que não bate é recuperação necessária.
    /// </summary>
    public static (JournalAut, S) Ler<S>(string texto) where S : class, IDocumentoDuravel<S>
    {
        var marca = "\n" + Separador + "\n";
        var p = texto.IndexOf(marca, StringComparison.Ordinal);
        if (p < 0) throw new ErroContrato(CategoriaAut.RecuperacaoNecessaria, "journal sem separador");
        var snapshot = texto[(p + marca.Length)..];
        Tabela t;
        try { t = Tabela.Ler(texto[..(p + 1)]); }
        catch (ErroContrato e) { throw new ErroContrato(CategoriaAut.RecuperacaoNecessaria, "cabecalho do journal: " + e.Message); }
        if (!t.Tem("formato") || t.Exigir("formato") != Formato
            || !t.Tem("request_id") || !t.Tem("decisao") || !t.Tem("sha256")
            || t.Exigir("sha256") != Sha256Hex(snapshot))
            throw new ErroContrato(CategoriaAut.RecuperacaoNecessaria, "journal incoerente");
        S estado;
#if NETFRAMEWORK
        try { estado = DocumentoDuravel<S>.Ler(snapshot); }
#else
        try { estado = S.Ler(snapshot); }
#endif
        catch (ErroContrato e) { throw new ErroContrato(CategoriaAut.RecuperacaoNecessaria, "snapshot do journal: " + e.Message); }
        return (new JournalAut(new IntencaoAut(t.Exigir("request_id"), t.Exigir("decisao")), snapshot), estado);
    }
}
