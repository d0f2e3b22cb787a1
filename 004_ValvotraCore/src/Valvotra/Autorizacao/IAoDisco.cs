/*
 * Disk operations on a file stream, a directory and a durable replacement, each reporting bools.
 */
namespace Valvotra.Autorizacao;

public interface IAoDisco
{
    bool Arquivo(FileStream fs);
    bool Diretorio(string caminho);
    (bool destaque, bool entrada) SubstituirDuravel(string temporario, string destino, Action? antesDoSync = null);
}
