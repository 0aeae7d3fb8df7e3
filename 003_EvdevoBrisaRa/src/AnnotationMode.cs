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
        AllDraw,
        // How drawn annotations are emphasized, chosen on the annotation control panel.
        EmphasizeLast,
        EmphasizeAll,
        EmphasizeNone,
        EmphasizeNever
    }
}
