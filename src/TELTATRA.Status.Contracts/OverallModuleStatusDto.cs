/*
 * Groups one module's health entries under a single summary status and module type for transfer.
 * It uses the same registered-property pattern as the entry object, and the DataMember orders fix
 * the serialized layout.
 */
using Csla;
using Csla.Core;
using System.Runtime.Serialization;
using TELTATRA.BusinessCore.BusinessObjects;

namespace TELTATRA.Status.Contracts;

[Serializable]
[DataContract]
public class OverallModuleStatusDto : CslaDto<OverallModuleStatusDto>
{
    public static PropertyInfo<OverallStatus> OverallStatusProperty { get; } = RegisterProperty<OverallStatus>(nameof(OverallStatus));

    [DataMember(Order = 1)]
    public OverallStatus OverallStatus
    {
        get => ReadProperty(OverallStatusProperty);
        set => LoadProperty(OverallStatusProperty, value);
    }

    public static PropertyInfo<string> ModuleTypeProperty { get; } = RegisterProperty<string>(nameof(ModuleType));

    [DataMember(Order = 2)]
    public string ModuleType
    {
        get => ReadProperty(ModuleTypeProperty);
        set => LoadProperty(ModuleTypeProperty, value);
    }

    /// <summary>
    /// The child entries are held in a MobileList so that CSLA serialization can carry the nested
    /// list.
    /// </summary>
    public static PropertyInfo<MobileList<HealthStatusEntryDto>> StatusesProperty { get; } = RegisterProperty<MobileList<HealthStatusEntryDto>>(nameof(Statuses));

    [DataMember(Order = 3)]
    public MobileList<HealthStatusEntryDto> Statuses
    {
        get => ReadProperty(StatusesProperty);
        // Setting this replaces the whole list and does not merge it with entries already held.
        set => LoadProperty(StatusesProperty, value);
    }

}
