namespace LorsaNex.E2EE;

/// <summary>O que o cofre recusa: material fora do formato, relação que não existe, envelope que não abre.</summary>
public sealed class ErroDoCofre : Exception
{
    public ErroDoCofre(string mensagem) : base(mensagem) { }
}
