using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CYRETIX.Service.Data.Tables
{
    /// <summary>
    /// The schema version of the database (row Id 0), written by the schema update at start-up.
    /// </summary>
    public class Schema
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int Id { get; set; }

        public int DatabaseSchemaVersion { get; set; }
    }
}
