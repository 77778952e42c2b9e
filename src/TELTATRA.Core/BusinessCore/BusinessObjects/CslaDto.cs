using System;

namespace TELTATRA.BusinessCore.BusinessObjects
{
    /// <summary>
    /// Base of the transfer objects that keep their values in CSLA managed properties.
    /// </summary>
    [Serializable]
    public abstract class CslaDto<T> : Csla.ReadOnlyBase<T> where T : CslaDto<T>
    {
    }
}
