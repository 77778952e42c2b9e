/*
 * Carries one health-check result across process boundaries as a CSLA data object, holding its
 * last update time, category, failure flag and details text. Each property is registered once in a
 * static PropertyInfo and stored through ReadProperty and LoadProperty.
 */
using Csla;
using System.Runtime.Serialization;
using TELTATRA.BusinessCore.BusinessObjects;

namespace TELTATRA.Status.Contracts;

[Serializable]
[DataContract]
public class HealthStatusEntryDto : CslaDto<HealthStatusEntryDto>
{
    public static PropertyInfo<DateTime> LastUpdateTimeProperty { get; } =
        RegisterProperty<DateTime>(nameof(LastUpdateTime));

    /// <summary>
    /// The DataMember Order values fix the serialized field order, so both ends of a call must
    /// agree on them.
    /// </summary>
    [DataMember(Order = 1)]
    public DateTime LastUpdateTime
    {
        get => ReadProperty(LastUpdateTimeProperty);
        // LoadProperty stores the value without running CSLA business rules or authorization
        // checks.
        set => LoadProperty(LastUpdateTimeProperty, value);
    }

    public static PropertyInfo<string> CategoryProperty { get; } =
        RegisterProperty<string>(nameof(Category));

    [DataMember(Order = 2)]
    public string Category
    {
        get => ReadProperty(CategoryProperty);
        set => LoadProperty(CategoryProperty, value);
    }

    public static PropertyInfo<bool?> FailureConditionMetProperty { get; } = RegisterProperty<bool?>(nameof(FailureConditionMet));

    /// <summary>
    /// This is nullable, so null travels as a third state alongside true and false.
    /// </summary>
    [DataMember(Order = 3)]
    public bool? FailureConditionMet
    {
        get => ReadProperty<bool?>(FailureConditionMetProperty);
        set => LoadProperty(FailureConditionMetProperty, value);
    }

    public static PropertyInfo<string> DetailsProperty { get; } = RegisterProperty<string>(nameof(Details));

    [DataMember(Order = 4)]
    public string Details
    {
        get => ReadProperty(DetailsProperty);
        set => LoadProperty(DetailsProperty, value);
    }
}
