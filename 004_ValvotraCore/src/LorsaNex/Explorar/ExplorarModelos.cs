/*
 * Defines the JSON shapes of the "explorar" channel: a listed item, which may be a file, a folder
 * or a root, and a request for a listing. Wire names come from the JsonPropertyName attributes,
 * and every field except the request's Secao is optional and defaults to null.
 */
using System.Text.Json.Serialization;

namespace LorsaNex.Explorar;

// Modelos do canal "explorar".

// Um item listado.
internal sealed record ItemDoExplorar(
   [property: JsonPropertyName( "tipo" )] string? Tipo,
   [property: JsonPropertyName( "chave" )] string? Chave = null,
   [property: JsonPropertyName( "titulo" )] string? Titulo = null,
   [property: JsonPropertyName( "ext" )] string? Ext = null,
   [property: JsonPropertyName( "tamanho" )] long? Tamanho = null,
   [property: JsonPropertyName( "data" )] long? Data = null,
   [property: JsonPropertyName( "raiz" )] string? Raiz = null,
   [property: JsonPropertyName( "raizNome" )] string? RaizNome = null,
   [property: JsonPropertyName( "pasta" )] string? Pasta = null,
   [property: JsonPropertyName( "assinatura" )] string? Assinatura = null,
   [property: JsonPropertyName( "miniatura" )] bool? Miniatura = null,
   [property: JsonPropertyName( "favorito" )] bool? Favorito = null,
   [property: JsonPropertyName( "nome" )] string? Nome = null )
{
   /// <summary>
   /// JsonIgnore keeps this and the next property out of JSON in both directions, so they can be
   /// set only through init, at construction or in a with expression.
   /// </summary>
   [JsonIgnore] internal string? CaminhoAbsoluto { get; init; }
   [JsonIgnore] internal string? CaminhoRelativo { get; init; }
   /// <summary>
   /// The check is ordinal and case-sensitive, so only exactly "pasta" or "raiz" mark a non-file,
   /// while null, unknown values or "Pasta" count as files.
   /// </summary>
   [JsonIgnore] internal bool EhArquivo => Tipo != "pasta" && Tipo != "raiz";
}

// Um pedido de explorar.
internal sealed record PedidoDeExplorar(
   [property: JsonPropertyName( "secao" )] string Secao,
   [property: JsonPropertyName( "tipo" )] string? Tipo = null,
   [property: JsonPropertyName( "raiz" )] string? Raiz = null,
   [property: JsonPropertyName( "pasta" )] string? Pasta = null,
   [property: JsonPropertyName( "ordem" )] string? Ordem = null,
   [property: JsonPropertyName( "desde" )] long? Desde = null,
   [property: JsonPropertyName( "ate" )] long? Ate = null,
   [property: JsonPropertyName( "limite" )] int? Limite = null,
   [property: JsonPropertyName( "cursor" )] string? Cursor = null,
   [property: JsonPropertyName( "acao" )] string? Acao = null,
   [property: JsonPropertyName( "chave" )] string? Chave = null,
   [property: JsonPropertyName( "consultaEm" )] long? ConsultaEm = null )
{
   /// <summary>
   /// This is sent as "v" and stays 1 unless set, including when incoming JSON has no "v".
   /// </summary>
   [JsonPropertyName( "v" )] public int V { get; init; } = 1;
}
