/*
 * How an entry appears on disk: normal, hidden, system or link.
 */
namespace LorsaNex.Walking;

internal enum CondicaoNoDisco
{
    Normal,
    Oculto,
    DeSistema,
    Link,
}
