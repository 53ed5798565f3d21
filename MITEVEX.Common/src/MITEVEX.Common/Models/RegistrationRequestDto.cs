namespace MITEVEX.Common.Models;

/// <summary>
/// A full information request for registering a machine with one to many associated entities
/// </summary>
public class RegistrationRequestDto : ValueEquatable
{
	public RegistrationRequestDto() { }

	public RegistrationRequestDto(MachineInformationDto machineInformation, IEnumerable<int> entityGlobalIds)
	{
		MachineInformation = machineInformation;
		// With a null argument the list stays empty from its initializer. Distinct keeps the first
		// occurrence in order, for example [3, 1, 3] becomes [3, 1]. ToList copies, so later
		// changes to the argument are not seen.
		if (entityGlobalIds != null)
			EntityGlobalIds = entityGlobalIds.Distinct().ToList();
	}

	/// <summary>
	/// Machine information required to be admitted into the authentication list
	/// </summary>
	public MachineInformationDto? MachineInformation { get; set; }

	/// <summary>
	/// List of client entity global ids for the installation needing to be activated
	/// </summary>
	public List<int> EntityGlobalIds { get; set; } = [];

	protected override IEnumerable<object>? GetPropertyValues()
	{
		yield return MachineInformation!;
		// The List itself is yielded, not its items.
		yield return EntityGlobalIds;
	}
}
