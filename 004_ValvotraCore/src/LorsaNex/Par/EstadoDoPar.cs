namespace LorsaNex.Par;

/// <summary>O estado da conexão de um par: em uso, ou encerrando (o transporte já foi fechado).</summary>
internal enum EstadoDoPar
{
    Ativo,
    Encerrando,
}
