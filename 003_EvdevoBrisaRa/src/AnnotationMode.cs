namespace Evdevo.BrisaRa
{
    /// <summary>
    /// Orders rights from hidden, to view only, to host drawing, to everyone drawing.
    /// </summary>
    public enum AnnotationMode
    {
        Invisible,
        ViewOnly,
        HostDraw,
        AllDraw
    }
}
