/*
 * Describes one machine's operating system, system maker, processor, base board and physical
 * memory as twelve strings and one byte count. It is nested inside MachineInformationDto, and all
 * thirteen properties are handed to the ValueEquatable base in declaration order.
 */
namespace MITEVEX.Common.Models
{
    public class HardwareInformationDto : ValueEquatable
    {
        public string SystemName { get; set; }
        public string OSManufacturer { get; set; }
        public string OSName { get; set; }
        public string OSVersion { get; set; }
        public string OSArchitecture { get; set; }
        /// <summary>
        /// OSSerialNumber and ProcessorId are plain strings with no format check.
        /// </summary>
        public string OSSerialNumber { get; set; }
        public string SystemManufacturer { get; set; }
        public string ProcessorId { get; set; }
        public string ProcessorName { get; set; }
        public string BaseBoardManufacturer { get; set; }
        public string BaseBoardProduct { get; set; }
        public string BaseBoardVersion { get; set; }
        /// <summary>
        /// Memory is a raw byte count, so 16 GiB is stored as 17179869184; a long holds values
        /// above int's 2147483647 limit.
        /// </summary>
        public long PhysicalMemoryBytes { get; set; }

        public HardwareInformationDto()
        {

        }

        /// <summary>
        /// Parameters follow the property declaration order one for one; the parameterless
        /// constructor instead leaves every string null and PhysicalMemoryBytes at 0.
        /// </summary>
        public HardwareInformationDto(string systemName, string osManufacturer, string osName, string osVersion, string osArchitecture, string osSerialNumber, string systemManufacturer, string processorId, string processorName, string baseBoardManufacturer, string baseBoardProduct, string baseBoardVersion, long physicalMemoryBytes)
        {
            SystemName = systemName;
            OSManufacturer = osManufacturer;
            OSName = osName;
            OSVersion = osVersion;
            OSArchitecture = osArchitecture;
            OSSerialNumber = osSerialNumber;
            SystemManufacturer = systemManufacturer;
            ProcessorId = processorId;
            ProcessorName = processorName;
            BaseBoardManufacturer = baseBoardManufacturer;
            BaseBoardProduct = baseBoardProduct;
            BaseBoardVersion = baseBoardVersion;
            PhysicalMemoryBytes = physicalMemoryBytes;
        }

        protected override IEnumerable<object> GetPropertyValues()
        {
            return [SystemName, OSManufacturer, OSName, OSVersion, OSArchitecture, OSSerialNumber, SystemManufacturer, ProcessorId, ProcessorName, BaseBoardManufacturer, BaseBoardProduct, BaseBoardVersion, PhysicalMemoryBytes];
        }
    }
}
