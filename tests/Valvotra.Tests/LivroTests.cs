using System.Security.Cryptography;
using Valvotra.Autorizacao;

namespace Valvotra.Tests;

/// <summary>
/// O livro de autorização da conta: o primeiro aparelho vira raiz, a aprovação assinada pela
/// raiz autoriza o segundo, a remoção o tira e não volta atrás, e o que chega adulterado
/// (evento ou arquivo) não autoriza ninguém. A caixa é o servidor não confiável do projeto.
/// </summary>
public sealed class LivroTests : IDisposable
{
    private const string Conta = "conta-1";
    /// <summary>
    /// Dispose swallows IOException so a failed cleanup doesn't fail the test.
    /// </summary>
    private readonly string _pasta = Path.Combine(Path.GetTempPath(), "livro-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Every call that changes the book below takes this local human action.
    /// </summary>
    private readonly AcaoHumanaLocal _toque = AcaoHumanaLocal.APENAS_TESTE_ToqueNaTela();

    public void Dispose()
    {
        try { Directory.Delete(_pasta, recursive: true); } catch (IOException) { }
    }

    private AutoridadeDaConta Aparelho(string nome)
    {
        // Each device gets its own P-256 agreement key and its own signing key.
        using var acordo = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var q = acordo.ExportParameters(false).Q;
        // Uncompressed point form: 0x04, then X, then Y. That is 1 + 32 + 32 = 65 bytes before
        // base64.
        var pkAcordo = Convert.ToBase64String([0x04, .. q.X!, .. q.Y!]);
        var eu = new IdentidadeDaConta(Guid.NewGuid().ToString("d"), 1, pkAcordo,
            new ParDeAssinatura(ECDsa.Create(ECCurve.NamedCurves.nistP256)));
        var armazem = CasaDoLivro.AbrirDaContaOuNulo(nome, _pasta)!;
        // The clock is fixed at 1_000, the same time the signed requests below carry.
        return new AutoridadeDaConta(armazem, eu, Conta, RelogioAut.Fixo(1_000));
    }

    private static void Publicar(ServidorNaoConfiavel servidor, AutoridadeDaConta a)
    {
        // Publishes every event the device holds, not just the newest one.
        foreach (var e in a.Eventos().Values) servidor.Publicar(e);
    }

    /// <summary>Raiz D1, pedido de D2 aprovado por D1 e levado pela caixa até o livro de D2.</summary>
    private (AutoridadeDaConta D1, AutoridadeDaConta D2, ServidorNaoConfiavel Servidor, SolicitacaoDeEntrada Pedido) ContaComDois()
    {
        var servidor = new ServidorNaoConfiavel();
        var d1 = Aparelho("d1");
        var d2 = Aparelho("d2");
        Assert.Equal("ok-raiz-reivindicada", d1.ReivindicarRaiz(_toque));
        Publicar(servidor, d1);

        var pedido = SolicitacaoDeEntrada.Assinada("pedido-d2", Conta, d2.CartaoParaNovoPedido(), 1_000, d2.Eu.ParDeAssinatura);
        servidor.PedirEntrada(pedido);
        // D1 approves the request as returned by the untrusted box, not the local object.
        Assert.Equal("ok-autorizado", d1.Autorizar(servidor.SolicitacoesPendentes().Single(), _toque));
        Publicar(servidor, d1);
        return (d1, d2, servidor, pedido);
    }

    [Fact]
    public void PrimeiroViraRaizEAAprovacaoDelaAutorizaOSegundoNosDoisLivros()
    {
        var (d1, d2, servidor, _) = ContaComDois();
        Assert.True(d1.EstouAutorizado());
        Assert.Equal(AutoridadeDaConta.Liberado, d1.PodeFornecerConteudo(d2.Eu.ValvotraId, 1, d2.Eu.PkAcordoB64()));

        // Events arrive shuffled and each is repeated twice. Ingestion must not depend on order or
        // choke on duplicates.
        Assert.Equal("ok-autorizado", d2.Ingerir(servidor.BaixarEventos(embaralhar: true, duplicar: 2)));
        Assert.False(d2.EstouAutorizado());   // âncora ainda provisória
        // An anchor adopted without verification grants nothing until promotion finds an
        // endorsement for it.
        Assert.Equal("ok-raiz-reivindicada", d2.AdotarAncoraNaoVerificada(d1.Eu.ValvotraId));
        Assert.Equal("ok-autorizado", d2.PromoverAncoraSeJaHaEndosso());
        Assert.True(d2.EstouAutorizado());
        Assert.Equal(AutoridadeDaConta.Liberado, d2.PodeFornecerConteudo(d1.Eu.ValvotraId, 1, d1.Eu.PkAcordoB64()));

        // O livro relido do disco (outro processo) dá as mesmas fixações.
        Assert.False(CasaDoLivro.FixacoesDiferentes(d2.FixacoesDaConta(), CasaDoLivro.FixacoesOuNenhuma("d2", _pasta)));
    }

    [Fact]
    public void RemovidoPerdeOAcessoENaoEAutorizadoDeNovo()
    {
        var (d1, d2, _, pedido) = ContaComDois();
        Assert.Equal("ok-removido", d1.Remover(d2.Eu.ValvotraId, _toque));
        Assert.Equal(AutoridadeDaConta.Negado, d1.PodeFornecerConteudo(d2.Eu.ValvotraId, 1, d2.Eu.PkAcordoB64()));
        // Removal is final: the same signed request can no longer re-authorize D2.
        Assert.Equal("recusado-alvo-lapidado", d1.Autorizar(pedido, _toque));
        // The root cannot remove itself.
        Assert.Equal("recusado-auto-endosso", d1.Remover(d1.Eu.ValvotraId, _toque));
    }

    [Fact]
    public void AprovacaoAdulteradaOuDeQuemNaoERaizNaoAutoriza()
    {
        var (d1, d2, servidor, _) = ContaComDois();
        var ancora = d1.Eventos().Values.Single(e => e.SolicitadoId == d1.Eu.ValvotraId);
        var aprovacao = d1.Eventos().Values.Single(e => e.SolicitadoId == d2.Eu.ValvotraId);

        // Outra chave de acordo no evento assinado: a assinatura não confere, o endosso não vale.
        var intruso = Aparelho("intruso");
        // The record copy changes only the key and keeps the old signature, which no longer
        // matches.
        var adulterado = aprovacao with { SolicitadoPkAcordo = intruso.Eu.PkAcordoB64() };
        Assert.False(adulterado.AssinaturaConfere());
        d2.Ingerir([ancora, adulterado]);
        d2.AdotarAncoraNaoVerificada(d1.Eu.ValvotraId);
        Assert.Equal("recusado-ancora-divergente", d2.PromoverAncoraSeJaHaEndosso());
        Assert.False(d2.EstouAutorizado());

        // Quem não está fixado não autoriza ninguém: D3 fora do livro não consegue aprovar D4.
        var d3 = Aparelho("d3");
        // D3 sees the whole log but was never pinned, so it can't approve anyone.
        d3.Ingerir(servidor.BaixarEventos());
        d3.AdotarAncoraNaoVerificada(d1.Eu.ValvotraId);
        var d4 = Aparelho("d4");
        var pedido4 = SolicitacaoDeEntrada.Assinada("pedido-d4", Conta, d4.Eu.Cartao(), 1_000, d4.Eu.ParDeAssinatura);
        Assert.Equal("recusado-nao-sou-autorizado", d3.Autorizar(pedido4, _toque));
    }

    [Fact]
    public void LivroAdulteradoNoDiscoNaoLiberaEJournalParadoEReaplicado()
    {
        var (d1, d2, _, _) = ContaComDois();
        var caminho = d1.Armazem.Caminho;
        var original = File.ReadAllText(caminho);

        // Uma fixação plantada à mão no arquivo: o doc-hash não bate e o livro não libera nada.
        File.WriteAllText(caminho, original.Replace("fixacao." + d2.Eu.ValvotraId + "=1|", "fixacao." + d2.Eu.ValvotraId + "=9|"));
        Assert.Throws<ErroContrato>(() => d1.Armazem.Ler());
        Assert.False(d1.EstouAutorizado());
        Assert.Equal(AutoridadeDaConta.Negado, d1.PodeFornecerConteudo(d2.Eu.ValvotraId, 1, d2.Eu.PkAcordoB64()));

        // Uma troca parada depois do journal durável: a leitura vê a imagem do journal e a
        // recuperação a grava; um journal cujo SHA não bate exige recuperação.
        File.WriteAllText(caminho, EstadoDoLivro.DocumentoVazio().Texto());
        File.WriteAllText(d1.Armazem.CaminhoDoJournal, new JournalAut(new IntencaoAut("raiz", "p3-raiz"), original).Texto());
        Assert.True(d1.EstouAutorizado());
        Assert.True(d1.Armazem.Recuperar());
        Assert.False(d1.Armazem.HaJournal());
        Assert.Equal(original, File.ReadAllText(caminho));

        File.WriteAllText(d1.Armazem.CaminhoDoJournal,
            new JournalAut(new IntencaoAut("raiz", "p3-raiz"), original).Texto().Replace("=1|", "=2|"));
        var erro = Assert.Throws<ErroContrato>(() => d1.Armazem.Ler());
        Assert.Equal(CategoriaAut.RecuperacaoNecessaria, erro.Categoria);
    }
}
