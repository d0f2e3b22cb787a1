using System.Security.Cryptography;
using System.Text;

namespace LorsaNex.E2EE.Livro;

/// <summary>
/// O SAS da troca de âncora, comparado verbalmente entre os
/// dispositivos da mesma conta.
/// </summary>
public static class ConfirmacaoDaAncora
{
    /// <summary>Domínio do vetor canônico deste trecho.</summary>
    public const string Dominio = "valvotra-confirmacao-v1";

    /// <summary>Sal do HKDF dos dígitos — o domínio segue o da própria confirmação.</summary>
    public const string Sal = Dominio;

    /// <summary>
    /// Validade do canal de confirmação, em segundos.
    /// </summary>
    public const long ValidadeSegundos = 10 * 60;

    /// <summary>
    /// Tentativas por pedido.
    /// </summary>
    public const int MaximoDeSessoesPorPedido = 3;

    /// <summary>
    /// O compromisso: o que o <b>confirmador</b> publica ANTES de o
    /// solicitante revelar <c>z</c>. Amarra a chave efêmera que ele
    /// contribui ao exato <c>request_id</c> — e ao contexto inteiro.
    /// </summary>
    /// <param name="ctx">O contexto exato deste pedido.</param>
    /// <param name="efemeraDoConfirmador">Bytes da chave pública efêmera do confirmador; o produtor valida o encoding antes de chamar.</param>
    /// <param name="rc">Os 32 bytes crus do nonce do confirmador.</param>
    /// <returns>O compromisso, base64-padrão sem quebra; <c>null</c> se <paramref name="rc"/> não tem 32 bytes.</returns>
    public static string? Compromisso(Contexto ctx, byte[] efemeraDoConfirmador, byte[] rc)
    {
        // A nonce of the wrong length gives null instead of an exception, and AberturaConfere
        // turns that null into false.
        if (rc.Length != 32) return null;
        // SHA-256(prefixo || contexto || efemera || rc)
        byte[] prefixo = Encoding.UTF8.GetBytes(Dominio + "|commit\n");
        byte[] ctxBytes = ctx.CanonicoEmBytes;
        byte[] mensagem = new byte[prefixo.Length + ctxBytes.Length
            + efemeraDoConfirmador.Length + rc.Length];
        int o = 0;
        // The order is prefix, context, ephemeral key, nonce. Changing it changes every commitment
        // computed before.
        prefixo.CopyTo(mensagem, o); o += prefixo.Length;
        ctxBytes.CopyTo(mensagem, o); o += ctxBytes.Length;
        efemeraDoConfirmador.CopyTo(mensagem, o); o += efemeraDoConfirmador.Length;
        rc.CopyTo(mensagem, o);
        return Convert.ToBase64String(SHA256.HashData(mensagem));
    }

    /// <summary>
    /// O confirmador abre o envelope: <b>antes de usar qualquer byte</b>
    /// recomputa o hash e compara ao do anúncio.
    /// </summary>
    public static bool AberturaConfere(Contexto ctx, string compromissoPublicado,
        byte[] efemeraDoConfirmador, byte[] rc)
    {
        string? recomputado = Compromisso(ctx, efemeraDoConfirmador, rc);
        // Ordinal comparison of two base64 strings, so a difference in any byte of context, key or
        // nonce gives false.
        return recomputado is not null && recomputado == compromissoPublicado;
    }

    /// <summary>
    /// Os dígitos do SAS: 6, ordem fixa, de uma janela fixa dentro de
    /// <c>HKDF(z || rc || rn, 4, sal, contexto)</c> — sem descarte de
    /// viés.
    /// </summary>
    public static string? Digitos(Contexto ctx, byte[] z, byte[] rc, byte[] rn)
    {
        // Only the nonces are length-checked, and z may be any length.
        if (rc.Length != 32 || rn.Length != 32) return null;
        // With a 32-byte z, ikm is 96 bytes: z at 0, rc at 32, rn at 64.
        byte[] ikm = new byte[z.Length + rc.Length + rn.Length];
        z.CopyTo(ikm, 0);
        rc.CopyTo(ikm, z.Length);
        rn.CopyTo(ikm, z.Length + rc.Length);
        // Only 4 bytes are derived, so the window never exceeds 4294967295 and fits a ulong.
        byte[] prk = HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, 4,
            Encoding.UTF8.GetBytes(Sal), ctx.CanonicoEmBytes);
        ulong janela = 0;
        // Big-endian fold: bytes 00 01 86 A0 give 100000.
        foreach (byte x in prk) janela = (janela << 8) | x;
        // 2^32 is not a multiple of 10^6, so the low residues come up slightly more often. D6
        // pads, so a window of 7 gives "000007".
        return (janela % 1_000_000).ToString("D6");
    }

    /// <summary>Os seis dígitos para exibição: <c>"123 456"</c>.</summary>
    public static string ParaExibir(string digitos) =>
        digitos.Length == 6 ? digitos[..3] + " " + digitos[3..] : digitos;

    /// <summary>
    /// O contexto que o SAS comprime.
    /// </summary>
    public sealed record Contexto(
        string ContaId,
        string RequestId,
        string EndossoId,
        string ConfirmadorId,
        uint ConfirmadorEpoca,
        string ConfirmadorPkAssinatura,
        string NovoId,
        uint NovoEpoca,
        string NovoPkAssinatura,
        string NovoPkAcordo,
        string RaizId,
        string RaizPkAssinatura,
        string SessaoId,
        long EmitidoEm)
    {
        /// <summary>O texto canônico v1: "campo=valor", um por linha, ordem fixa.</summary>
        public string Canonico => string.Join('\n',
            Dominio,
            "conta_id=" + ContaId,
            "request_id=" + RequestId,
            "endosso_id=" + EndossoId,
            "confirmador_valvotra_id=" + ConfirmadorId,
            $"confirmador_epoca={ConfirmadorEpoca}",
            "confirmador_pk_assinatura=" + ConfirmadorPkAssinatura,
            "novo_valvotra_id=" + NovoId,
            $"novo_epoca={NovoEpoca}",
            "novo_pk_assinatura=" + NovoPkAssinatura,
            "novo_pk_acordo=" + NovoPkAcordo,
            "raiz_id=" + RaizId,
            "raiz_pk_assinatura=" + RaizPkAssinatura,
            "sessao_id=" + SessaoId,
            $"emitido_em={EmitidoEm}");

        /// <summary>O texto canônico em UTF-8.</summary>
        public byte[] CanonicoEmBytes => Encoding.UTF8.GetBytes(Canonico);
    }
}
