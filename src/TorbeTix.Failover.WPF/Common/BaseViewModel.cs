/*
 * Base for view models that adds a validation error list, built on first use, and a runner for
 * async UI actions. The runner keeps IsBusy true until every overlapping run has ended, and it
 * logs failures and shows a warning dialog instead of letting them escape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TorbeTix.Failover.WPF.Resources;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using TELTATRA.BusinessCore.Extensions;
using TELTATRA.PresentationCore.Enumerations;
using TELTATRA.PresentationCore.Helpers;

namespace TorbeTix.Failover.WPF.Common;

public abstract class BaseViewModel : WIN911ViewModelBase
{
    private RadObservableCollection<string> _errors;
    /// <summary>
    /// Holds one id per running ExecuteAsync call, and IsBusy is cleared only when it is empty.
    /// With two overlapping calls, the first to finish leaves IsBusy true.
    /// </summary>
    private readonly List<Guid> _pendingOperations = new();

    /// <summary>
    /// Validation of the model.
    /// </summary>
    public abstract void ValidateModel();

    /// <summary>
    /// Error collection to hold validation errors
    /// </summary>
    public RadObservableCollection<string> Errors
    {
        get
        {
            if (_errors == null)
            {
                _errors = new RadObservableCollection<string>();
                // Attached once, on first access, so HasErrors follows each change: adding one
                // error sets it true and clearing sets it false.
                _errors.CollectionChanged += (sender, args) => HasErrors = _errors.Any();
            }

            return _errors;
        }
    }

    protected BaseViewModel() { }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
    }

    public async void ExecuteAsync(Func<Task> action, string errorMessage = null)
    {
        IsBusy = true;
        var operationId = Guid.NewGuid();
        _pendingOperations.Add(operationId);

        try
        {
            await action();
        }
        catch (Exception e)
        {
            Logger.LogException(e, source: $"\n{action?.Target}.{action?.Method.Name}\n\n{errorMessage}\n");

            // A supplied message is shown above the generic text, separated by a blank line;
            // without one, only the generic text appears.
            var message = errorMessage == null
                ? FailoverStringResources.Error_GenericUIError
                : errorMessage + "\n\n" + FailoverStringResources.Error_GenericUIError;

            InvokeOnUIThread(() => DialogHelper.DisplayDialog(string.Empty, message, DialogStyle.Warning));
        }
        finally
        {
            _pendingOperations?.Remove(operationId);
            
            if (!_pendingOperations.Any())
            {
                IsBusy = false;
            }
        }
    }
}
