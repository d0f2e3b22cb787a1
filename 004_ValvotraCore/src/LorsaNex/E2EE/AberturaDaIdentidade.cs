namespace LorsaNex.E2EE;

/// <summary>
///     O resultado de ABRIR a identidade do aparelho: a identidade e o motivo andam juntos.
/// </summary>
/// <param name="Identidade">A identidade aberta. Nula quando não há E2EE.</param>
/// <param name="Motivo"><see cref="MotivoSemE2EE" /> — por que o E2EE está de fora: <em>Nenhum</em> quando
///     <paramref name="Identidade" /> existe, a razão específica quando não existe.</param>
/// <param name="OndeMora">De onde veio a chave de acordo; "nenhum" quando não há identidade.</param>
public sealed record AberturaDaIdentidade(Identidade? Identidade, MotivoSemE2EE Motivo, string OndeMora)
{
    /// <summary>Tem identidade para usar.</summary>
    public bool Tem => Identidade is not null;
}
