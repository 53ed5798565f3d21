using MITEVEX.Common.Enums;
using MITEVEX.Common.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CYRETIX.UI.Models;

/// <summary>
/// The UI's observable copy of the service's <see cref="CyretixStateDto"/>, plus the UI's own support mode.
/// </summary>
public partial class ObservableCyretixState : ObservableObject
{
    [ObservableProperty] public partial string? MitevexUrl { get; set; }
    [ObservableProperty] public partial Guid? MachineId { get; set; }
    [ObservableProperty] public partial CyretixRole CyretixRole { get; set; }
    [ObservableProperty] public partial string? CyretixParentUrl { get; set; }
    [ObservableProperty] public partial DateTime? LastSyncDateTimeUtc { get; set; }
    [ObservableProperty] public partial IEnumerable<EntityDto>? RegisteredEntities { get; set; }
    [ObservableProperty] public partial bool IsInitialized { get; set; }
    [ObservableProperty] public partial bool IsRegistered { get; set; }
    [ObservableProperty] public partial bool IsParent { get; set; }
    [ObservableProperty] public partial bool HasParent { get; set; }
    [ObservableProperty] public partial bool IsConfigured { get; set; }
    [ObservableProperty] public partial IEnumerable<ProductVersionDto> ProductVersions { get; set; } = [];
    [ObservableProperty] public partial ConnectionCodeDto? ConnectionCode { get; set; }
    [ObservableProperty] public partial bool SupportMode { get; set; }

    public void Update(CyretixStateDto state)
    {
        MitevexUrl = state.MitevexUrl;
        MachineId = state.MachineId;
        CyretixRole = state.CyretixRole;
        CyretixParentUrl = state.CyretixParentUrl;
        LastSyncDateTimeUtc = state.LastSyncDateTimeUtc;
        RegisteredEntities = state.RegisteredEntities;
        IsInitialized = state.IsInitialized;
        IsRegistered = state.IsRegistered;
        IsParent = state.IsParent;
        HasParent = state.HasParent;
        IsConfigured = state.IsConfigured;
        ProductVersions = state.ProductVersions ?? [];
        ConnectionCode = state.ConnectionCode;
    }
}
