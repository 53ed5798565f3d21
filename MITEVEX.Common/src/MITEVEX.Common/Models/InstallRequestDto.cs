/*
 * Install request naming a package in one of three ways: a whole InstallPackageInformationDto, a
 * package id alone, or a product id with a version. It also carries a local version, request type,
 * install mode, a process id with a shutdown timeout, a file path override and an
 * exit-notification flag, and it travels as UTF-8 JSON through System.Text.Json.
 */
using System.Text.Json;
using MITEVEX.Common.Installation.Enums;
using MITEVEX.Common.Interfaces;

namespace MITEVEX.Common.Models
{
    public class InstallRequestDto : ValueEquatable, IMitevexStreamSerializable<InstallRequestDto>
    {
        public Guid CyretixMachineId { get; set; }

        private InstallPackageInformationDto _installPackage;
        public InstallPackageInformationDto InstallPackage
        {
            get
            {
                return _installPackage;
            }
            set
            {
                // Only a change of value (by !=) rewrites the derived fields. Assigning null
                // clears PackageId and Version to null and sets ProductId to 0; a package with
                // product id 7 and version 2.1 gives ProductId 7 and Version 2.1.
                if (_installPackage != value)
                {
                    _installPackage = value;
                    PackageId = _installPackage?.PackageId;
                    ProductId = _installPackage?.Product?.ProductId ?? 0;
                    Version = _installPackage?.Version;
                }
            }
        }

        /// <summary>
        /// PackageId can also be set directly, and then InstallPackage is left as it is, so the two
        /// may disagree.
        /// </summary>
        public Guid? PackageId { get; set; }
        public int ProductId { get; set; }
        public Version Version { get; set; }
        public Version LocalVersion { get; set; }
        public InstallRequestType RequestType { get; set; }
        public InstallMode InstallMode { get; set; }
        public int? ProcessId { get; set; }
        public TimeSpan? ProcessShutdownTimeout { get; set; }
        public string FilePathOverride { get; set; }
        public bool SuppressAppExitNotification { get; set; }

        public InstallRequestDto()
        {

        }

        public InstallRequestDto(InstallPackageInformationDto installPackage)
        {
            InstallPackage = installPackage;
        }

        public InstallRequestDto(Guid packageId)
        {
            PackageId = packageId;
        }

        public InstallRequestDto(int productId, Version version)
        {
            ProductId = productId;
            Version = version;
        }

        protected override IEnumerable<object> GetPropertyValues()
        {
            return new object[] { InstallPackage, PackageId, ProductId, Version, LocalVersion, RequestType, InstallMode, ProcessId, ProcessShutdownTimeout, FilePathOverride, SuppressAppExitNotification };
        }

        public byte[] Serialize()
        {
            return JsonSerializer.SerializeToUtf8Bytes(this);
        }

        /// <summary>
        /// Deserializing runs the InstallPackage setter and also reads PackageId, ProductId and
        /// Version from the JSON on their own. Malformed JSON throws JsonException, and a literal
        /// null gives null.
        /// </summary>
        public static InstallRequestDto Deserialize(Memory<byte> buffer)
        {
            return JsonSerializer.Deserialize<InstallRequestDto>(buffer.Span);
        }
    }
}
