// Só no build net48 (a janela no Mono): o Microsoft.Data.Sqlite.Core usa o SQLite do sistema (libsqlite3-0 do Debian,
// que o Mono já mapeia de "sqlite3"), em lugar do bundle e_sqlite3 do build net10.0, que o Mono não carrega.
using System.Runtime.CompilerServices;

namespace Valvotra.Core;

internal static class SqliteDoSistema
{
    [ModuleInitializer]
    internal static void Escolher() => SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_sqlite3());
}
