/*
 * Bundles one scheduled run's inputs: its request id, the repository, the interval run count and
 * whether the schedule was bypassed.
 */
using CYRETIX.Service.Data.Interfaces;
using Destructurama.Attributed;

namespace CYRETIX.Service;

public class ExecutionParameters
{
    public required Guid RequestId { get; init; }
    [NotLogged] public required ICyretixRepository Repository { get; init; }

    public required int IntervalExecutionIndex { get; init; }
    public required bool BypassInterval { get; init; }
}
