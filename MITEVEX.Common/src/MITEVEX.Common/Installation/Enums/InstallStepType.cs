using System.Text.Json.Serialization;

namespace MITEVEX.Common.Installation.Enums;

/// <summary>Kind of an install step; <see cref="Process"/> runs the <c>ProcessStartInfoDto</c> JSON of the step's Value.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<InstallStepType>))]
public enum InstallStepType
{
    Process = 0,
}
