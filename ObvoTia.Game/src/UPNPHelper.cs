/*
 * Asks UPnP routers to forward a TCP port. The constructor subscribes to device discovery and
 * starts it on a worker task, and each device found is asked to map the port to the same internal
 * port. Failures in either step are only logged.
 */
using UnityEngine;
using Mono.Nat;
using System;
using System.Threading.Tasks;

public class UPNPHelper {

    private int port;

    public UPNPHelper(int port) {
        NatUtility.DeviceFound += DeviceFound;
        this.port = port;
        Task.Run(Discover);
    }

    private void Discover()
    {
        try
        {
            NatUtility.StartDiscovery();
        }
        catch (Exception ex)
        {
            LowDebug.Log(string.Format("UPNP encountered an error while trying to forward port {0}:\n{1}\nThis exception can be SAFELY IGNORED.", port, ex));
            return;
        }
    }

    void DeviceFound(object sender, DeviceEventArgs args)
    {
        INatDevice device = args.Device;
        try
        {
            // A lifetime of 0 requests a mapping with no expiry.
            device.CreatePortMap(new Mapping(Protocol.Tcp, port, port, 0, "Northwind Studio's ObvoTia " + Game.GetVersion()));
        }
        catch (Exception ex)
        {
            LowDebug.Log(string.Format("UPNP encountered an error while trying to forward port {0}:\n{1}\nThis exception can be SAFELY IGNORED.", port, ex));
            return;
        }
    }
}
