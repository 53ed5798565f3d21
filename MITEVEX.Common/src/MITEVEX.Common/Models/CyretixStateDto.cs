/*
 * Snapshot of a Cyretix node's state: its MitevexUrl, machine id, role, parent URL, last sync
 * time, registered entities, five setup flags, installed product versions and current connection
 * code. It has no constructors, so it is filled by an object initializer or a serializer, and
 * every property goes to the ValueEquatable base.
 */
using MITEVEX.Common.Enums;

namespace MITEVEX.Common.Models
{
    public class CyretixStateDto : ValueEquatable
    {
        public string MitevexUrl { get; set; }
        public Guid? MachineId { get; set; }
        public CyretixRole CyretixRole { get; set; }
        public string CyretixParentUrl { get; set; }
        public DateTime? LastSyncDateTimeUtc { get; set; }
        public IEnumerable<EntityDto> RegisteredEntities { get; set; }
        public bool IsInitialized { get; set; }
        public bool IsRegistered { get; set; }
        public bool IsParent { get; set; }
        public bool HasParent { get; set; }
        public bool IsConfigured { get; set; }
        public IEnumerable<ProductVersionDto> ProductVersions { get; set; }
        public ConnectionCodeDto ConnectionCode { get; set; }

        protected override IEnumerable<object> GetPropertyValues()
        {
            return [MitevexUrl, MachineId, CyretixRole, CyretixParentUrl, LastSyncDateTimeUtc, RegisteredEntities, IsInitialized, IsRegistered, IsParent, HasParent, IsConfigured, ProductVersions, ConnectionCode];
        }
    }
}
