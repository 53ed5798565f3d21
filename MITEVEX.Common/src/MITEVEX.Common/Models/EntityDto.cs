/*
 * Identifies an entity by global id, herd number and alias, all passed to the ValueEquatable base;
 * the parameterless constructor leaves Alias null and both numbers 0.
 */
namespace MITEVEX.Common.Models
{
    public class EntityDto : ValueEquatable
    {
        public int GlobalId { get; set; }
        public int HerdNumber { get; set; }
        public string Alias { get; set; }

        public EntityDto()
        {
        }

        public EntityDto(int globalId, int herdNumber, string alias)
        {
            GlobalId = globalId;
            HerdNumber = herdNumber;
            Alias = alias;
        }

        protected override IEnumerable<object> GetPropertyValues()
        {
            return new object[] { GlobalId, HerdNumber, Alias };
        }
    }
}
