/*
 * Shapes an annotation can be drawn as: a line, a rectangle or an ellipse.
 */
namespace Evdevo.BrisaRa
{
    public enum AnnotationShape
    {
        Line,
        Rectangle,
        Ellipse
    }
}
