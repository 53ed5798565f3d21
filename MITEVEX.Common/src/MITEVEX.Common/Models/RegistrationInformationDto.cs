using Destructurama.Attributed;

namespace MITEVEX.Common.Models;

/// <summary>
/// Registration information for an accepted activation request
/// </summary>
public class RegistrationInformationDto : ValueEquatable
{
	public RegistrationInformationDto() { }

	public RegistrationInformationDto(EntityDto entity, Guid machineId, string machineSecret)
	{
		Entity = entity;
		MachineId = machineId;
		MachineSecret = machineSecret;
	}

	/// <summary>
	/// The entity receiving registration
	/// </summary>
	public EntityDto? Entity { get; set; }

	/// <summary>
	/// The unique machine ID created for authentication
	/// </summary>
	public Guid MachineId { get; set; }

	/// <summary>
	/// The machine specific activation secret code
	/// </summary>
	[NotLogged]
	public string? MachineSecret { get; set; }

	protected override IEnumerable<object>? GetPropertyValues()
	{
		yield return Entity!;
		yield return MachineId!;
		yield return MachineSecret!;
	}
}
