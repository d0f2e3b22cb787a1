/*
 * Defines the JSON shape of the devices remembered on this computer: a directory holds a long
 * update value and an array of device records, mapped to snake_case keys by System.Text.Json, and
 * a null SaiuDaConta is left out when writing.
 */
using System.Text.Json.Serialization;

namespace LorsaNex.Conta
{
    /// <summary>
    /// Descrição de um aparelho guardada neste computador.
    /// </summary>
    internal sealed record AparelhoLembrado(
        [property: JsonPropertyName("valvotra_id")] string ValvotraId,
        [property: JsonPropertyName("nome")] string Nome,
        [property: JsonPropertyName("apelido")] string Apelido,
        [property: JsonPropertyName("plataforma")] string Plataforma,
        [property: JsonPropertyName("saiu_da_conta"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? SaiuDaConta = null)
    {
        /// <summary>
        /// Falls back to Nome when Apelido is null, empty or only whitespace, so an Apelido of "  "
        /// shows Nome instead.
        /// </summary>
        internal string NomeExibido => string.IsNullOrWhiteSpace(Apelido) ? Nome : Apelido;
    }

    /// <summary>
    /// Diretório dos aparelhos lembrados neste computador.
    /// </summary>
    internal sealed record DiretorioLembrado(
        [property: JsonPropertyName("atualizado_em")] long AtualizadoEm,
        [property: JsonPropertyName("aparelhos")] AparelhoLembrado[] Aparelhos);
}
