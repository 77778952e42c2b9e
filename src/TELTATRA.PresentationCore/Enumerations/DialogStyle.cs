namespace TELTATRA.PresentationCore.Enumerations
{
    /// <summary>
    /// How a dialog presents its message.
    /// </summary>
    public enum DialogStyle
    {
        DialogStyleOk,
        Warning,
        Error,
    }
}
