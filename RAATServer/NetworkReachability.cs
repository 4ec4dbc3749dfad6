/*
 * Raises ReachabilityChanged, passing the single instance, on each network address change the OS
 * reports. It never tests reachability itself.
 */
using System;
using System.Net.NetworkInformation;

namespace Eldelin {
    public class NetworkReachability {
        public static readonly NetworkReachability Instance = new NetworkReachability();

        public event Callback<NetworkReachability> ReachabilityChanged;

        NetworkReachability()
        {
            NetworkChange.NetworkAddressChanged += (sender, e) => {
                var handler = ReachabilityChanged;
                if(handler != null)
                    handler(this);
            };
        }
    }
}
