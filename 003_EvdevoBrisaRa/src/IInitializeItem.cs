/*
 * Initializes an item of type T that is handed to it.
 */
namespace Evdevo.BrisaRa
{
    public interface IInitializeItem<T>
    {
        void InitializeItem(T item);
    }
}
