using System.Net;

namespace Networking
{
    // One game message: the controller byte followed by the controller's encoded info
    public struct NetworkMessage
    {
        // Set by the sender, and by the receiver once the first byte is known to name a controller
        public EController controller;

        // The first byte as received, before it is checked against the controllers
        public byte dequeued;

        public byte[] data;

        // Set by the receiver only
        public IPAddress sender;
    }
}
