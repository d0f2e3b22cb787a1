namespace Valvotra.Autorizacao;

/// <summary>
/// Falha tipada das cerimônias P3: a <see cref="Categoria"/> é o contrato
/// (constantes em <c>CategoriaAut</c>); a mensagem é só para o diário.
/// </summary>
public sealed class ErroContrato : Exception
{
    public ErroContrato(string categoria, string? mensagem = null) : base(mensagem ?? categoria)
    {
        Categoria = categoria;
    }

    public string Categoria { get; }
}
