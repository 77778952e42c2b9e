using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TorbeTix.Failover.WPF.Common;

/// <summary>
/// Represents the base class for abstracting different types of models allowing to share
/// this abstract class to the receiving code.
/// </summary>
public abstract class BaseModel : INotifyPropertyChanged
{
    /// <summary>
    /// Gets or sets the model identifier.
    /// </summary>
    /// <remarks>
    /// When the model is abstracted, for example when sharing this class, the relevant identifier is exposed through this property.
    /// Alternatively, if the model is casted to the appropriate type, the relevant identifier can be directly accessed through the relevant model property.
    /// </remarks>
    public Guid Id { get; set; }

    /// <summary>
    /// Occurs when model data is changed.
    /// </summary>
    public event EventHandler ModelChanged;

    /// <summary>
    /// Raises the ModelChanged event.
    /// </summary>
    protected virtual void OnModelChanged()
    {
        ModelChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Occurs when a property value changes.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Raises the PropertyChanged event.
    /// </summary>
    /// <param name="propertyName">
    /// The name of the property that changed.
    /// <para>
    /// The name is optional and can be omitted as long as the method is called
    /// directly from the property.
    /// <para>
    /// The name can also be provided using a string constant. Alternatively, the
    /// name can be retrieved using class(nameof(&lt;Class&gt;.&lt;Property&gt;).
    /// </para>
    /// </para>
    /// </param>
    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    
    /// <summary>
    /// Helper method for the properties in the view models to make sure that we only set the value if it has changed.
    /// If it has changed, the property changed event is raised.
    /// </summary>
    /// <typeparam name="T">Type of the field and value.</typeparam>
    /// <param name="field">Reference to the field to set.</param>
    /// <param name="value">The new value to be set on the field.</param>
    /// <param name="isModelChanged">Flag if we want to raise the model changed event.</param>
    /// <param name="propertyName">Name of the property. This can be passed, but if it is omitted then the calling method name will be automatically used.</param>
    /// <returns>True if the value was set, otherwise false.</returns>
    protected bool SetField<T>(ref T field, T value, bool isModelChanged = true, [CallerMemberName] string propertyName = "")
    {
        // Uses T's default equality, so assigning an equal value raises neither event and returns
        // false.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        // The field is written before any event fires, so handlers read the new value.
        field = value;

        OnPropertyChanged(propertyName);

        // Pass false for view-only properties that should not mark the model as changed.
        if (isModelChanged)
        {
            OnModelChanged();
        }

        return true;
    }

    /// <summary>
    /// Handler method triggering model changed event when related model changes.
    /// </summary>
    /// <param name="sender">The sender of the event.</param>
    /// <param name="e">The event arguments.</param>
    protected void ConditionOnModelChanged(object sender, EventArgs e)
    {
        OnModelChanged();
    }

    /// <summary>
    /// Collection changed handler method. This method ensures that only
    /// ModelChanged event handlers are attached when items are added to
    /// lists or observable collections.
    /// </summary>
    /// <param name="sender">The sender of the event.</param>
    /// <param name="e">The event arguments.</param>
    protected void CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // Handlers on old items are detached before new ones are attached, so a Replace moves the
        // subscription. Every item must be a BaseModel, or the cast throws.
        if (e.OldItems != null)
        {
            foreach (BaseModel item in e.OldItems)
            {
                item.ModelChanged -= ConditionOnModelChanged;
            }
        }

        if (e.NewItems != null)
        {
            foreach (BaseModel item in e.NewItems)
            {
                item.ModelChanged += ConditionOnModelChanged;
            }
        }

        // Raised for every collection change, including a Move with no added or removed items.
        OnModelChanged();
    }
}
