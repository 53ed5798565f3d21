using MITEVEX.Common.Interfaces;

namespace MITEVEX.Common.Models;

/// <summary>
/// Contains user shutdown state parameters including client UI process and associated incomplete update monitor process
/// </summary>
public class UiShutdownDetailsDto : ValueEquatable, IMitevexStreamSerializable<UiShutdownDetailsDto>
{
	public int UiProcessId { get; set; }
	public int? UpdateMonitorProcessId { get; set; }

	protected override IEnumerable<object?>? GetPropertyValues()
	{
		yield return UiProcessId;
		yield return UpdateMonitorProcessId;
	}

	/// <summary>
	/// Serializes the <see cref="UiShutdownDetailsDto"/> to a 8 byte array
	/// </summary>
	/// <returns>An 8 byte array</returns>
	public byte[] Serialize()
	{
		// Layout is bytes 0 to 3 for UiProcessId and bytes 4 to 7 for UpdateMonitorProcessId. Both
		// use BitConverter's machine byte order, so writer and reader must share it.
		var buffer = new byte[8];
		BitConverter.GetBytes(UiProcessId).CopyTo(buffer, 0);
		// -1 stands for no update monitor. A real id of -1 would come back as null.
		BitConverter.GetBytes(UpdateMonitorProcessId ?? -1).CopyTo(buffer, 4);
		return buffer;
	}

	/// <summary>
	/// Deserializes the first 8 bytes of a <see cref="Memory{Byte}"/> into an instance of <see cref="UiShutdownDetailsDto"/>
	/// </summary>
	/// <param name="buffer">Buffer containing at least 8 bytes</param>
	public static UiShutdownDetailsDto Deserialize(Memory<byte> buffer)
	{
		// The slices throw if the buffer holds fewer than 8 bytes. Any bytes after the first 8 are
		// ignored.
		var uiProcessId = BitConverter.ToInt32(buffer.Span[..4]);
		int? updateMonitorProcessId = BitConverter.ToInt32(buffer.Span[4..8]);
		if (updateMonitorProcessId == -1)
			updateMonitorProcessId = null;

		return new UiShutdownDetailsDto
		{
			UiProcessId = uiProcessId,
			UpdateMonitorProcessId = updateMonitorProcessId,
		};
	}
}
