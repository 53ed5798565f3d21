/*
 * Links a machine's information to a client by its global id and entity Guid. All three values go
 * to the ValueEquatable base, and MachineInformation is itself a nested ValueEquatable.
 */
namespace MITEVEX.Common.Models
{
    public class ClientMachineDto : ValueEquatable
    {
        public MachineInformationDto MachineInformation { get; set; }
        public int ClientGlobalId { get; set; }

        /// <summary>
        /// This is the identifier that is associated with the client entity record.
        /// </summary>
        public Guid EntityId { get; set; }

        public ClientMachineDto()
        {

        }

        /// <summary>
        /// The parameterless constructor leaves MachineInformation null and EntityId as Guid.Empty;
        /// this one sets all three.
        /// </summary>
        public ClientMachineDto(MachineInformationDto machineInformation, int clientGlobalId, Guid entityId)
        {
            MachineInformation = machineInformation;
            ClientGlobalId = clientGlobalId;
            EntityId = entityId;
        }

        protected override IEnumerable<object> GetPropertyValues()
        {
            return new object[] { MachineInformation, ClientGlobalId, EntityId };
        }
    }
}
