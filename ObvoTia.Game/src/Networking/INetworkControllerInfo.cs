namespace Networking
{
    // The content of a message, serialized by its controller
    public interface INetworkControllerInfo
    {
    }
}
