using MITEVEX.Common.Models;
using CYRETIX.Common.Data;
using CYRETIX.Service.Data.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace CYRETIX.Service.Data
{
    public class MachineInfoProvider
    {
        protected readonly IServiceProvider _provider;

        public MachineInfoProvider(IServiceProvider provider)
        {
            _provider = provider;
        }

        public MachineInformationDto GetLocalMachineInfo()
        {
            ICyretixRepository env = _provider.GetRequiredService<ICyretixRepository>();

            return new MachineInformationDto
            (
                machineId: env.MachineId,
                cyretixRole: env.CyretixRole,
                cyretixParentMachineId: env.LocalMachineInfo?.CyretixParentMachineId,
                lastSyncDateTimeUtc: env.LocalMachineInfo?.LastSyncDateTimeUtc,
                hardwareInformation: HardwareInfoProvider.LocalHardwareInfo
            );
        }

        public NetworkConfigurationDto GetLocalNetworkInfo()
        {
            ICyretixRepository env = _provider.GetRequiredService<ICyretixRepository>();

            NetworkConfigurationDto network = HardwareInfoProvider.GetLocalNetworkInfo();
            network.MachineId = env.MachineId;

            return network;
        }
    }
}
