/*
 * Kinds of edit applied to a set of annotations: clear all, add one or remove one.
 */
namespace Evdevo.BrisaRa
{
    public enum AnnotationOperationType
    {
        Clear,
        Add,
        Remove
    }
}
