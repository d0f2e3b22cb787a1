using System;

namespace LorsaNex.Catalogo;

/// <summary>
/// O que confirma uma resposta é ela **abrir** — e abrir é o único lugar onde
/// a assinatura, o aparelho e o teto de tamanho podem ser olhados.
/// Aqui só o que é comum: a resposta confirma **somente se abre**.
/// </summary>
internal static class AberturaDaResposta
{
    internal static RespostaDeCatalogo Montar(
        RemontagemDoCatalogo remontagem, ISeloDoCatalogo? selo, string eu, Action<string>? registrar)
    {
        if (selo is null || eu.Length == 0)
        {
            registrar?.Invoke("Catálogo — chegou payload cifrado e este computador não tem como abri-lo. Nada foi aplicado.");
            return new RespostaDeCatalogo(
                "", remontagem.De, "erro", System.Array.Empty<LoteNoFio>(), remontagem.VersaoFinal, "");
        }

        var payload = remontagem.Abrir(selo, eu, out var falha);
        if (payload is null)
        {
            registrar?.Invoke("Catálogo — nada foi aplicado: " + falha switch
            {
                FalhaAoAbrir.Remontagem =>
                    $"a resposta não remontou ({remontagem.Total} fragmento(s) esperado(s)).",
                FalhaAoAbrir.Autenticacao =>
                    "o envelope não abriu — assinatura, cabeçalho ou chave do par.",
                FalhaAoAbrir.Tamanho =>
                    $"o payload declara {remontagem.BytesDoClaro} bytes, acima do teto de {67108864} que este aparelho aceita "
                    + "descomprimir. O outro aparelho gerou uma versão grande demais.",
                _ => "o conteúdo do envelope não é um catálogo válido.",
            });
            return new RespostaDeCatalogo(
                "", remontagem.De, "erro", System.Array.Empty<LoteNoFio>(), remontagem.VersaoFinal, "");
        }
        return new RespostaDeCatalogo(
            "", remontagem.De, "ok", payload.Lotes, remontagem.VersaoFinal, remontagem.Geracao);
    }
}
