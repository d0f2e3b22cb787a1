namespace LorsaNex.Par;

// A assinatura de um pedido de impressão: o que identifica o pedido (por chave ou por oferta),
// a impressora, as cópias e o formato. Duas repetições do mesmo pedido têm a mesma assinatura.
internal readonly record struct AssinaturaDoPedido(byte Origem, string Conteudo, string Impressora, ushort Copias, byte Formato)
{
    public static AssinaturaDoPedido De(ControleDeImpressao c)
    {
        // Origin 0 identifies the request by key and expected size. Any other origin uses offer id
        // plus SHA-256 hex, so the same offer id with different content gives a different
        // signature.
        string conteudo = c.Origem == 0
            ? $"chave:{c.Chave}|tam:{c.TamanhoEsperado}"
            : $"oferta:{c.OfertaId}|sha:{Convert.ToHexString(c.Sha256)}";
        return new AssinaturaDoPedido(c.Origem, conteudo, c.Impressora, c.Copias, c.Formato);
    }
}

// O resultado de uma decisão: o estado e o erro a assumir, e se o pedido deve ser submetido.
internal readonly record struct Repeticao(byte Estado, byte Erro, bool Submete);

internal static class DecisaoDeRepeticao
{
    // Sem pedido registrado: submete. Assinatura diferente: conflito. Mesma assinatura: devolve o
    // estado e o erro já registrados, sem submeter de novo.
    public static Repeticao Decidir(AssinaturaDoPedido? registrada,
                            byte estadoRegistrado, byte erroRegistrado, AssinaturaDoPedido chegando)
    {
        if (registrada is not { } reg) return new Repeticao(0, 0, true);
        // Record equality compares all five fields, so a repeat that differs only in printer,
        // copies or format is also a conflict.
        if (reg != chegando) return new Repeticao(5, 12, false); // Falha / CONFLITO
        return new Repeticao(estadoRegistrado, erroRegistrado, false);
    }
}

// As transições de estado de uma impressão.
internal static class MaquinaDeEstadosDaImpressao
{
    // Nenhuma transição sai de um estado terminal; 5 e 6 são alcançáveis de qualquer outro estado,
    // 7 só a partir de 3, e as demais só seguem em frente.
    public static bool Permitida(byte de, byte para)
    {
        if (!ImpressaoRemota.Estado.Conhecido(de) || !ImpressaoRemota.Estado.Conhecido(para)) return false;
        if (ImpressaoRemota.Estado.Terminal(de)) return false;
        // Failure (5) and 6 are checked before the table, so they are reachable from every known
        // non-terminal state.
        if (para is 5 or 6) return true;
        if (para == 7) return de == 3;
        return (de, para) switch
        {
            (0, 1) or (0, 2) or (1, 2) or (2, 3) or (3, 4) => true,
            _ => false,
        };
    }

    // Erro não-nulo só existe no estado 5.
    public static bool Coerente(byte estado, byte erro) =>
        ImpressaoRemota.Estado.Conhecido(estado) && ImpressaoRemota.Erro.Conhecido(erro)
        && (erro != 0) == (estado == 5);

    // Exames na chegada de uma oferta, nesta ordem: reserva inexistente, reserva expirada, SHA-256 divergente.
    public static Repeticao AoChegarOferta(bool reservaExiste, bool reservaExpirou, bool shaConfere)
    {
        // The order decides the error: a missing reservation reports 16 even if it is also expired
        // or the hash differs.
        if (!reservaExiste) return new Repeticao(5, 16, false);
        if (reservaExpirou) return new Repeticao(5, 17, false);
        if (!shaConfere) return new Repeticao(5, 12, false);
        return new Repeticao(1, 0, true);
    }
}
