using System.Net;

namespace Networking
{
    // Turns one kind of message info into bytes and applies the bytes received for it
    public interface IController
    {
        // sender is null when the message comes from this very game
        void Decode(byte[] data, IPAddress sender);

        byte[] Encode(INetworkControllerInfo info);
    }
}
