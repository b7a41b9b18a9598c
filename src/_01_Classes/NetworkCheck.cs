using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace QuaroDor._01_Classes;

public static class NetworkCheck
{
    /// <summary>
    /// True when the machine has a network interface up other than loopback or a tunnel.
    /// </summary>
    public static Task<bool> IsInternetAvailableAsync() => Task.FromResult(NetworkInterface.GetIsNetworkAvailable());
}
