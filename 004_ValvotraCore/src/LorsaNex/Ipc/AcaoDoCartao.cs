namespace LorsaNex.Ipc;

/// <summary>As ações do rodapé do cartão de download (<see cref="AcoesDoCartao"/>).</summary>
internal enum AcaoDoCartao
{
    Abrir,
    Cancelar,
    SalvarCopia,
}
