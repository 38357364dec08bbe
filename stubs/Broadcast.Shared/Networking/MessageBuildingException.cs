// Stand-in for the maker's Broadcast.Shared library (not served by any registry): raised by the
// directory client when a request cannot be made into a message, or when the directory refuses it.
using System;

namespace Broadcast.Shared.Networking {
    public class MessageBuildingException : Exception {
        public MessageBuildingException(string message) : base(message) { }
    }
}
