// Stand-in for the Mono.Nat library (UPnP/NAT-PMP port mapping on the local router; not served by
// any registry). A device stand-in: no router is reachable here, so a discovery finds nothing and
// DeviceFound is never raised; callers go on without a port mapping.
using System;

namespace Mono.Nat {
    public static class NatUtility {
        public static event EventHandler<DeviceEventArgs> DeviceFound;

        public static void StartDiscovery() {
            // No router answers here: the search ends at once with no device found.
        }
    }

    public class DeviceEventArgs : EventArgs {
        public INatDevice Device { get; }

        public DeviceEventArgs(INatDevice device) {
            Device = device;
        }
    }

    public interface INatDevice {
        void CreatePortMap(Mapping mapping);
    }

    public enum Protocol {
        Tcp,
        Udp
    }

    public class Mapping {
        public Protocol Protocol { get; }
        public int PrivatePort { get; }
        public int PublicPort { get; }
        public int Lifetime { get; }
        public string Description { get; }

        public Mapping(Protocol protocol, int privatePort, int publicPort, int lifetime, string description) {
            Protocol = protocol;
            PrivatePort = privatePort;
            PublicPort = publicPort;
            Lifetime = lifetime;
            Description = description;
        }
    }
}
