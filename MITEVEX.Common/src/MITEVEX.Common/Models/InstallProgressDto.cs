/*
 * Install progress report with a compact binary form. Serialize writes the state, the two byte
 * counts and two length-prefixed UTF-8 strings, and Deserialize reads the same fields in the same
 * order through MitevexStream.MemoryReader. These two methods are what the
 * IMitevexStreamSerializable interface asks of it, so a change to one must be mirrored in the
 * other.
 */
using MITEVEX.Common.Enums;
using MITEVEX.Common.Http;
using MITEVEX.Common.Interfaces;

namespace MITEVEX.Common.Models
{
    public class InstallProgressDto : ValueEquatable, IMitevexStreamSerializable<InstallProgressDto>
    {
        public InstallState InstallState { get; set; }
        public long FileSizeBytes { get; set; }
        public long DownloadedBytes { get; set; }
        public string CurrentStep { get; set; }
        public string NotifyAppExitOnStep { get; set; }

        public InstallProgressDto()
        {

        }

        public InstallProgressDto(InstallState installState)
        {
            InstallState = installState;
        }

        protected override IEnumerable<object> GetPropertyValues()
        {
            return new object[] { InstallState, FileSizeBytes, DownloadedBytes, CurrentStep, NotifyAppExitOnStep };
        }

        public byte[] Serialize()
        {
            // BinaryWriter writes little-endian, so the layout is 1 byte of state, 8 bytes of
            // FileSizeBytes and 8 bytes of DownloadedBytes, then each string; with both strings
            // null the result is 1 + 8 + 8 + 2 + 2 = 21 bytes.
            using (MemoryStream serialized = new MemoryStream())
            {
                using BinaryWriter writer = new BinaryWriter(serialized);

                // The state is written as one byte, and Deserialize casts that byte back to
                // InstallState.
                writer.Write((byte)InstallState);
                writer.Write(FileSizeBytes);
                writer.Write(DownloadedBytes);
                // Null is written as a zero length followed by no bytes, which is the same
                // encoding an empty string gets.
                if (CurrentStep == null)
                {
                    writer.Write((ushort)0);
                }
                else
                {
                    byte[] serializedCurrentStep = System.Text.Encoding.UTF8.GetBytes(CurrentStep);
                    // The prefix is the UTF-8 byte count, not the character count: "Copy" is
                    // written as 04 00 followed by its four bytes.
                    writer.Write((ushort)serializedCurrentStep.Length);
                    writer.Write(serializedCurrentStep);
                }
                if (NotifyAppExitOnStep == null)
                {
                    writer.Write((ushort)0);
                }
                else
                {
                    byte[] serializedNotifyAppExitOnStep = System.Text.Encoding.UTF8.GetBytes(NotifyAppExitOnStep);
                    writer.Write((ushort)serializedNotifyAppExitOnStep.Length);
                    writer.Write(serializedNotifyAppExitOnStep);
                }

                return serialized.ToArray();
            }
        }

        public static InstallProgressDto Deserialize(Memory<byte> buffer)
        {
            MitevexStream.MemoryReader reader = new MitevexStream.MemoryReader(buffer, 0);

            // Each read must succeed in turn; if any field fails to read, the method returns null
            // and the values already read are dropped.
            if (!reader.TryRead(out byte installState))
            {
                return null;
            }

            if (!reader.TryRead(out long fileSizeBytes))
            {
                return null;
            }

            if (!reader.TryRead(out long downloadedBytes))
            {
                return null;
            }

            if (!reader.TryRead(out string currentStep))
            {
                return null;
            }

            if (!reader.TryRead(out string notifyAppExitOnStep))
            {
                return null;
            }

            return new InstallProgressDto((InstallState)installState)
            {
                FileSizeBytes = fileSizeBytes,
                DownloadedBytes = downloadedBytes,
                CurrentStep = currentStep,
                NotifyAppExitOnStep = notifyAppExitOnStep
            };
        }
    }
}
