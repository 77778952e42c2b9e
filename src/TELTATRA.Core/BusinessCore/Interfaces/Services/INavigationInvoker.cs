namespace TELTATRA.BusinessCore.Interfaces.Services
{
    /// <summary>
    /// Calls the navigation service of type <typeparamref name="T"/> for a module endpoint; no
    /// member of it is called here.
    /// </summary>
    public interface INavigationInvoker<T>
    {
    }
}
