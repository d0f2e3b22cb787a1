/*
 * Serializes generated E2EE vectors to JSON, reads them back and checks them. It then checks that
 * a vault opens what its peer sealed and rejects the wrong key.
 */
using System.Text;
using System.Text.Json;
using LorsaNex.E2EE;

namespace Valvotra.Tests;

/// <summary>O contrato valvotra-e2ee-v2 pelos vetores do próprio projeto, e o cofre recusando a chave errada.</summary>
public sealed class E2EETests
{
    [Fact]
    public void OsVetoresGeradosConferemDepoisDeIrEVoltarEmJson()
    {
        var json = JsonSerializer.Serialize(Vetores.Gerar("testes"), Vetores.Json);
        var arquivo = JsonSerializer.Deserialize<Vetores.Arquivo>(json, Vetores.Json)!;

        var passou = Vetores.Conferir(arquivo);

        // Four vector sets pass after the JSON round trip.
        Assert.Equal(4, passou.Count);
    }

    [Fact]
    public void OCofreAbreOQueOParSelouERecusaAChaveErrada()
    {
        using var a = new Cofre(new Identidade("11111111-1111-4111-8111-111111111111", 1, new ChaveDeSoftware()));
        using var b = new Cofre(new Identidade("22222222-2222-4222-8222-222222222222", 1, new ChaveDeSoftware()));
        // Each side pins the other's material before any sealing, so both directions are trusted.
        a.AutorizarAutomaticamente(b.Eu.Material);
        b.AutorizarAutomaticamente(a.Eu.Material);
        var aad = Encoding.UTF8.GetBytes("valvotra-teste");

        var (nonce, cifrado) = a.Selar(Encoding.UTF8.GetBytes("contrato de aluguel"), aad, b.Eu.Id);

        Assert.Equal("contrato de aluguel", Encoding.UTF8.GetString(b.Abrir(nonce, cifrado, aad, a.Eu.Id)));
        // Passing b's own sealing key for a, instead of a's id, makes Abrir throw ErroDoCofre.
        Assert.Throws<ErroDoCofre>(() => b.Abrir(nonce, cifrado, aad, b.ChavesPara(a.Eu.Id).ParaSelar));
    }
}
