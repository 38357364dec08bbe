// Stand-in for the maker's DalnoVo.Cryptography library (not served by any registry): a chain of
// steps. Encode runs the steps in the order they were added, each one's output feeding the next;
// Decode runs them backwards, so that what a chain encodes the same chain decodes.
using System.Collections.Generic;
using System.IO;

namespace DalnoVo.Cryptography {
    public class Chain : IChainLink {
        private readonly List<IChainLink> links = new List<IChainLink>();

        public void Add(IChainLink link) {
            links.Add(link);
        }

        public void Encode(Stream input, Stream output) {
            Run(links, input, output, true);
        }

        public void Decode(Stream input, Stream output) {
            var reversed = new List<IChainLink>(links);
            reversed.Reverse();
            Run(reversed, input, output, false);
        }

        private static void Run(List<IChainLink> steps, Stream input, Stream output, bool encode) {
            if (steps.Count == 0) {
                input.CopyTo(output);
                return;
            }
            Stream current = input;
            for (int i = 0; i < steps.Count; i++) {
                Stream next = i == steps.Count - 1 ? output : new MemoryStream();
                if (encode) {
                    steps[i].Encode(current, next);
                } else {
                    steps[i].Decode(current, next);
                }
                if (next != output) {
                    next.Position = 0;
                }
                current = next;
            }
        }
    }
}
