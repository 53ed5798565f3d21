/*
 * Builds descriptions of the local machine and its network setup by joining values from a
 * repository with hardware data from HardwareInfoProvider. Each method resolves ICyretixRepository
 * from the service provider on every call instead of keeping it in a field.
 */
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
            ICyretixRepository cyretixRepository = _provider.GetRequiredService<ICyretixRepository>();

            // When LocalMachineInfo is null, the parent machine id and last sync time come back
            // null while the other fields are still filled.
            return new MachineInformationDto
            (
                machineId: cyretixRepository.MachineId,
                cyretixRole: cyretixRepository.CyretixRole,
                cyretixParentMachineId: cyretixRepository.LocalMachineInfo?.CyretixParentMachineId,
                lastSyncDateTimeUtc: cyretixRepository.LocalMachineInfo?.LastSyncDateTimeUtc,
                hardwareInformation: HardwareInfoProvider.LocalHardwareInfo
            );
        }

        public NetworkConfigurationDto GetLocalNetworkInfo()
        {
            ICyretixRepository cyretixRepository = _provider.GetRequiredService<ICyretixRepository>();

            NetworkConfigurationDto network = HardwareInfoProvider.GetLocalNetworkInfo();
            // Sets MachineId on the returned network object to the repository's value.
            network.MachineId = cyretixRepository.MachineId;

            return network;
        }
    }
}
