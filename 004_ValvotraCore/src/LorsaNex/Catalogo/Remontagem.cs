using System;
using System.Collections.Generic;
using System.Text.Json;

namespace LorsaNex.Catalogo;

/// <summary>
/// Remonta a resposta do catálogo a partir dos fragmentos recebidos. Os
/// fragmentos podem chegar em qualquer ordem — primeiro é preciso juntar
/// todos os índices, na ordem certa, e só depois decifrar.
///
/// Remonte apenas a resposta de UM emissor por vez: cada envelope carrega a
/// ordem do seu próprio catálogo, e misturar respostas de pares diferentes
/// embaralha os fragmentos. Quem orquestra mantém um daqui por par.
/// </summary>
internal sealed class RemontagemDoCatalogo
{
    private readonly Dictionary<int, string> _pedacos = new();

    internal string De { get; private set; } = "";
    internal string Status { get; private set; } = "ok";
    internal long VersaoFinal { get; private set; }
    internal string Geracao { get; private set; } = "";
    internal int Total { get; private set; }
    // O tamanho do claro no emissor — vem do envelope, não do payload.
    internal int BytesDoClaro { get; private set; }

    private string _nonce = "";

    /// <summary>
    /// Guarda um fragmento e devolve true quando a resposta está completa.
    /// </summary>
    internal bool Receber(FragmentoDoCatalogo f)
    {
        // Every fragment overwrites these header values, so the last fragment received wins. Total
        // and the sealed header fields come from that fragment.
        De = f.From;
        Status = f.Status;
        VersaoFinal = f.VersaoFinal;
        Geracao = f.Geracao;
        Total = f.Total;
        BytesDoClaro = f.BytesDoClaro;

        // Fragments without a nonce do not erase one already received. If none ever arrives, Abrir
        // fails with Remontagem.
        if (f.Nonce.Length > 0) _nonce = f.Nonce;
        // Indices out of range are dropped. A repeated index replaces the earlier piece without
        // raising the count.
        if (f.Indice >= 0 && f.Indice < f.Total) _pedacos[f.Indice] = f.Dados;

        return Completa;
    }

    internal bool Completa => Total > 0 && _pedacos.Count == Total;

    /// <summary>Decifra e devolve o payload, ou null se o selo não bater.</summary>
    internal PayloadDoCatalogo? Abrir(ISeloDoCatalogo selo, string euId)
        => Abrir(selo, euId, out _);

    /// <summary>
    /// Decifra, devolvendo o motivo da falha quando houver uma. Falhas de
    /// autenticidade e de tamanho não se resolvem repetindo; remontagem e
    /// desserialização podem valer nova tentativa.
    /// </summary>
    internal PayloadDoCatalogo? Abrir(ISeloDoCatalogo selo, string euId, out FalhaAoAbrir falha)
    {
        falha = FalhaAoAbrir.Nenhuma;
        if (!Completa) { falha = FalhaAoAbrir.Remontagem; return null; }

        var cifrado = Fragmentacao.Juntar(_pedacos, Total);
        if (cifrado is null || _nonce.Length == 0) { falha = FalhaAoAbrir.Remontagem; return null; }

        // Até o limite da caixa e nunca além — o envelope vem do remetente,
        // não confiamos nele nem pra isso.
        if (BytesDoClaro > 64 * 1024 * 1024)
        { falha = FalhaAoAbrir.Tamanho; return null; }

        byte[] claro;
        try
        {
            // Sender, recipient, generation, final version and size are bound into the
            // authenticated data, so changing any of them in transit makes the seal fail. A
            // malformed nonce also throws here and counts as an authentication failure.
            claro = selo.Abrir(Convert.FromBase64String(_nonce), cifrado,
                DadoAutenticado.De(De, euId, Geracao, VersaoFinal, BytesDoClaro), De);
        }
        catch (Exception) { falha = FalhaAoAbrir.Autenticacao; return null; }

        // Confere o tamanho do claro antes de desserializar.
        if (claro.Length != BytesDoClaro) { falha = FalhaAoAbrir.Tamanho; return null; }
        // Deserialization runs only after the seal and the size have both been checked.
        var payload = Fragmentacao.DeBytes(claro);
        if (payload is null) falha = FalhaAoAbrir.Desserializacao;
        return payload;
    }
}
