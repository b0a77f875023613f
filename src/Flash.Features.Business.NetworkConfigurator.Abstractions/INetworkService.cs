/*
 * Declares the single call that reports the host's LAN details as a LanInfo.
 */
using Flash.DataModel.Service;

namespace Flash.Features.Business.NetworkConfigurator.Abstractions
{
    public interface INetworkService
    {
        LanInfo GetLanInfo();
    }
}
