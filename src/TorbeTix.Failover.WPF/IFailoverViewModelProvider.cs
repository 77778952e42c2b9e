/*
 * Supplies one failover view model for the primary system and one for the secondary.
 */
using TorbeTix.Failover.WPF.Failover;

public interface IFailoverViewModelProvider
{
    FailoverViewModel PrimaryFailoverViewModel { get; }
    FailoverViewModel SecondaryFailoverViewModel { get; }
}
