using System.Text;
using System.Text.Json.Serialization;

namespace LorsaNex.Catalogo;

/// <summary>O conteúdo claro da resposta fragmentada: os lotes, antes de selar.</summary>
internal sealed record PayloadDoCatalogo(
    [property: JsonPropertyName("lotes")] IReadOnlyList<LoteNoFio> Lotes);

/// <summary>
/// O dado autenticado da resposta do catálogo: quem manda, para quem, de que
/// catálogo (geração), até que versão e quantos bytes claros. O envelope traz
/// esses campos às claras; o selo garante que ninguém os trocou no caminho.
/// </summary>
internal static class DadoAutenticado
{
    internal static byte[] De(string de, string para, string geracao, long versaoFinal, int bytesDoClaro)
        => Encoding.UTF8.GetBytes(
            $"valvotra:catalogo:v1|{de.ToLowerInvariant()}|{para.ToLowerInvariant()}|{geracao}|{versaoFinal}|{bytesDoClaro}");
}

/// <summary>Por que a resposta do catálogo não abriu.</summary>
internal enum FalhaAoAbrir
{
    Nenhuma,
    Remontagem,
    Tamanho,
    Autenticacao,
    Desserializacao,
}
