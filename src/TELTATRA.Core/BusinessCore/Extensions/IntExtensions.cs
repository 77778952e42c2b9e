namespace TELTATRA.BusinessCore.Extensions
{
    public static class IntExtensions
    {
        /// <summary>
        /// The value plus one, or the value itself when that would overflow.
        /// </summary>
        public static int SafeIncrement(this int value) => value == int.MaxValue ? value : value + 1;
    }
}
