using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CYRETIX.Service.Data.Tables
{
    /// <summary>
    /// The configuration of this CYRETIX instance. The table holds a single row (Id 0).
    /// </summary>
    public class DynamicConfig
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int Id { get; set; }

        public Guid? MachineId { get; set; }

        public string? MachineSecret { get; set; }

        public string? MitevexAuthToken { get; set; }

        public string? CyretixParentUrl { get; set; }

        public string? CyretixParentAuthToken { get; set; }

        public int? ConnectionCode { get; set; }

        public DateTime? ConnectionCodeExpiryUtc { get; set; }
    }
}
