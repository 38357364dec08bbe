// Stand-in for the maker's DalnoVo.Cryptography library (not served by any registry): a Chain step
// that compresses with Deflate (System.IO.Compression) and inflates back. Damaged data throws
// InvalidDataException.
using System.IO;
using System.IO.Compression;

namespace DalnoVo.Cryptography {
    public class Compression : IChainLink {
        public void Encode(Stream input, Stream output) {
            using (var deflate = new DeflateStream(output, CompressionMode.Compress, true)) {
                input.CopyTo(deflate);
            }
        }

        public void Decode(Stream input, Stream output) {
            using (var inflate = new DeflateStream(input, CompressionMode.Decompress, true)) {
                inflate.CopyTo(output);
            }
        }
    }
}
