using System.Text.Json.Serialization;

namespace LorsaNex.Conta;

/// <summary>Contexto de serialização JSON das rotas do Supabase Auth e da sessão gravada, gerado na compilação.</summary>
[JsonSerializable(typeof(RespostaAuth))]
[JsonSerializable(typeof(ErroSupabase))]
[JsonSerializable(typeof(PedidoSenha))]
[JsonSerializable(typeof(PedidoVerificar))]
[JsonSerializable(typeof(PedidoReenviar))]
[JsonSerializable(typeof(PedidoRecuperacao))]
[JsonSerializable(typeof(PedidoRefresh))]
[JsonSerializable(typeof(PedidoNovaSenha))]
[JsonSerializable(typeof(RespostaRecuperacao))]
[JsonSerializable(typeof(SessaoValvotra))]
internal sealed partial class ContaJson : JsonSerializerContext;
