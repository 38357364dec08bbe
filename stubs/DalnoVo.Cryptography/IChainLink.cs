// Stand-in for the maker's DalnoVo.Cryptography library (not served by any registry): what every
// step of a Chain does, written from the game's callers. Encode turns the whole input stream into
// the output stream; Decode undoes it.
using System.IO;

namespace DalnoVo.Cryptography {
    public interface IChainLink {
        void Encode(Stream input, Stream output);
        void Decode(Stream input, Stream output);
    }
}
