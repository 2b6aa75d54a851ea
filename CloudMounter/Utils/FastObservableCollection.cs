/*
 * Adds nothing to ObservableCollection<T> and behaves the same as its base.
 */
using System.Collections.ObjectModel;

namespace CloudMounter.Utils
{
    public class FastObservableCollection<T> : ObservableCollection<T>
    {
    }
}
