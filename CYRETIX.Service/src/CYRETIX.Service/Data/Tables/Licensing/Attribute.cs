using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CYRETIX.Service.Data.Tables.Licensing
{
    public class Attribute
    {
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int Id { get; set; }

        [Required]
        public string Name { get; set; }

        public virtual ICollection<ProductLicenseAttribute> ProductLicenseAttributes { get; set; } = [];
    }
}
