// Stand-in for the maker's Broadcast.Shared library (the lobby directory's shared types; not served
// by any registry): the transport a lobby's host plays over.
namespace Broadcast.Shared {
    public enum ETransportProtocol {
        UDP,
        TCP
    }
}
