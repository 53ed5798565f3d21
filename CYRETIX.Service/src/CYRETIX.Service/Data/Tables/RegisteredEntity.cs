using System.ComponentModel.DataAnnotations.Schema;

namespace CYRETIX.Service.Data.Tables
{
    /// <summary>
    /// An entity this CYRETIX is registered for with MITEVEX.
    /// </summary>
    public class RegisteredEntity
    {
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int GlobalId { get; set; }

        public int HerdNumber { get; set; }

        public string Alias { get; set; }
    }
}
