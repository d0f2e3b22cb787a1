// Substituto, fora do Windows, de Windows.Storage e Windows.Storage.Streams: arquivos
// abertos pelo caminho e fluxos de acesso aleatório sobre System.IO.
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Storage
{
    internal enum FileAccessMode
    {
        Read,
        ReadWrite,
    }

    internal sealed class StorageFile
    {
        private StorageFile(string path) => Path = path;

        public string Path { get; }

        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path) =>
            new Operacao<StorageFile>(Task.Run(() => File.Exists(path)
                ? new StorageFile(path)
                : throw new FileNotFoundException("Arquivo não encontrado.", path)));

        public IAsyncOperation<IRandomAccessStream> OpenAsync(FileAccessMode mode) =>
            FileRandomAccessStream.OpenAsync(Path, mode);
    }
}

namespace Windows.Storage.Streams
{
    /// <summary>
    /// Only Seek and the underlying .NET stream are offered here. The Windows interface also has
    /// Size, Position, CloneStream and the asynchronous read, write and flush calls.
    /// </summary>
    internal interface IRandomAccessStream : IDisposable
    {
        Stream Fluxo { get; }

        void Seek(ulong position);
    }

    internal sealed class InMemoryRandomAccessStream : IRandomAccessStream
    {
        public Stream Fluxo { get; } = new MemoryStream();

        public void Seek(ulong position) => Fluxo.Position = (long)position;

        public void Dispose() => Fluxo.Dispose();
    }

    internal sealed class FileRandomAccessStream : IRandomAccessStream
    {
        private FileRandomAccessStream(Stream fluxo) => Fluxo = fluxo;

        public Stream Fluxo { get; }

        public static IAsyncOperation<IRandomAccessStream> OpenAsync(string filePath, FileAccessMode accessMode) =>
            new Operacao<IRandomAccessStream>(Task.Run<IRandomAccessStream>(() => new FileRandomAccessStream(
                new FileStream(filePath, FileMode.Open,
                    accessMode == FileAccessMode.Read ? FileAccess.Read : FileAccess.ReadWrite, FileShare.Read))));

        public void Seek(ulong position) => Fluxo.Position = (long)position;

        public void Dispose() => Fluxo.Dispose();
    }
}
