using LorsaNex.Catalogo;
using LorsaNex.Relay;
using Valvotra.Core.Apresentacao;

namespace Valvotra.Tests;

/// <summary>
/// O que a janela compõe a partir do núcleo: o grupo de um aparelho remoto na busca (ao vivo mais o que o
/// catálogo guardado completa), o prazo da segunda chance da busca por imagem e as regras da primeira
/// utilização (assistente de pastas, tutorial) nos nomes que a janela usa.
/// </summary>
public sealed class JanelaTests
{
    private static AcertoDoCatalogo DoCatalogo(string caminho) =>
        new("aparelho", "rk-" + caminho, Path.GetFileName(caminho), caminho, "titulo", "loc", "Documentos", 10, 0, null);

    private static ResultadoRemoto AoVivo(string caminho) =>
        new(Path.GetFileName(caminho), caminho, "Documentos", "", "titulo");

    [Fact]
    public void OCatalogoSoCompletaOQueOAparelhoNaoTrouxeAoVivo()
    {
        var vivos = new[] { AoVivo("a/contrato.pdf") };
        // The catalog path uses a backslash and the live one a slash; they must still count as the
        // same file.
        var catalogo = new[] { DoCatalogo("a\\contrato.pdf"), DoCatalogo("b/recibo.pdf") };

        var respondeu = ComposicaoDoFiltroDePastas.GrupoRemoto("x", "Notebook", vivos, catalogo, respondeuAoVivo: true);
        // The live hit comes first, then only the catalog entries the device did not return.
        Assert.Equal(new object[] { vivos[0], catalogo[1] }, respondeu.Arquivos.Select(l => l.Linha).ToArray());

        // Enquanto o aparelho não respondeu, o catálogo fala por ele inteiro.
        var calado = ComposicaoDoFiltroDePastas.GrupoRemoto("x", "Notebook", vivos, catalogo, respondeuAoVivo: false);
        // 1 live + 2 catalog = 3. Without a live answer nothing is dropped as a repeat.
        Assert.Equal(3, calado.Arquivos.Count);
    }

    [Fact]
    public void OPrazoDaBuscaPorImagemAcabaQuandoAGeracaoMuda()
    {
        var agora = DateTimeOffset.UnixEpoch;
        // The clock is injected so the test moves time by hand.
        var espera = new EsperaVisualDaBusca(agora: () => agora);
        var destino = Guid.NewGuid();
        int primeira = espera.Abrir([(destino, DecisaoVisual.Incluir)]);

        agora += TimeSpan.FromSeconds(2);
        // After 2 s the budget left is PrazoTotal − 2 s.
        Assert.Equal(SegundaChanceDaBuscaVisual.PrazoTotal - TimeSpan.FromSeconds(2), espera.OrcamentoRestante(primeira, destino, agora));

        // Opening again starts a new generation; the earlier one's budget drops to zero.
        espera.Abrir([(destino, DecisaoVisual.Incluir)]);
        Assert.Equal(TimeSpan.Zero, espera.OrcamentoRestante(primeira, destino, agora));
        // Geração substituída não espera nada antes de repetir.
        Assert.True(espera.AguardarAberturaDoângulo(primeira, destino, TimeSpan.FromMinutes(5)).IsCompleted);
    }

    [Fact]
    public void AsRegrasDaPrimeiraUtilizacao_AvancamEMarcamNosNomesQueAJanelaUsa()
    {
        // A janela passa da primeira tela do assistente só com "Pronto".
        var pasta = Path.Combine(Path.GetTempPath(), "Documentos");
        // Starting empty and ending with one folder gives Pronto with that folder as the draft.
        // Ending empty gives Cancelada.
        var (rascunho, resultado) = Valvotra.Core.AssistenteDePastas.RegraDoAssistente.AoContinuar([], [pasta]);
        Assert.Equal(Valvotra.Core.AssistenteDePastas.ResultadoDaEscolha.Pronto, resultado);
        Assert.Equal([pasta], rascunho);
        Assert.Equal(Valvotra.Core.AssistenteDePastas.ResultadoDaEscolha.Cancelada,
            Valvotra.Core.AssistenteDePastas.RegraDoAssistente.AoContinuar([], []).Resultado);

        // O assistente que abriu sozinho e terminou (a janela diz Comecou/Pulou) fica visto: só então vem o tutorial.
        foreach (var fim in new[] { Valvotra.Core.AssistenteDePastas.FimDoAssistente.Comecou, Valvotra.Core.AssistenteDePastas.FimDoAssistente.Pulou })
            Assert.Equal(Valvotra.Core.Tutorial.EstadoDaMarca.Visto,
                Valvotra.Core.AssistenteDePastas.RegraDoAssistente.AoEncerrar(Valvotra.Core.Tutorial.EstadoDaMarca.Pendente, automatico: true, fim));

        // O tutorial que abriu sozinho e terminou (a navegação diz Concluido/Pulado) fica visto.
        foreach (var fim in new[] { Valvotra.Core.Tutorial.FimDoTutorial.Concluido, Valvotra.Core.Tutorial.FimDoTutorial.Pulado })
            Assert.Equal(Valvotra.Core.Tutorial.EstadoDaMarca.Visto,
                Valvotra.Core.Tutorial.RegraDoTutorial.AoEncerrar(Valvotra.Core.Tutorial.EstadoDaMarca.Pendente, automatico: true, fim));
        // An interrupted tutorial yields no mark state at all.
        Assert.Null(Valvotra.Core.Tutorial.RegraDoTutorial.AoEncerrar(
            Valvotra.Core.Tutorial.EstadoDaMarca.Pendente, automatico: true, Valvotra.Core.Tutorial.FimDoTutorial.Interrompido));
    }
}
