using NetTopologySuite.IO.Streams;
using System.IO;

namespace GeoAddressStore.Archive
{
    /// <summary>
    /// Serves one shapefile part taken out of an archive. A zip entry's stream cannot seek and
    /// the features are read more than once, so the part's bytes are kept and handed out afresh
    /// on every OpenRead.
    /// </summary>
    public class ZipFileStreamProvider : IStreamProvider
    {
        private readonly byte[] _content;

        /// <summary>
        /// The stream is read to its end here, while the archive is still open. The kind names the
        /// part for the caller's reading only; the copy is always served read-only.
        /// </summary>
        public ZipFileStreamProvider(string kind, Stream stream, bool underlyingStreamIsReadonly)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                stream.CopyTo(memoryStream);
                _content = memoryStream.ToArray();
            }
        }

        public Stream OpenRead()
        {
            return new MemoryStream(_content, false);
        }
    }
}
