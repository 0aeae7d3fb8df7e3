namespace Evdevo.BrisaRa
{
    /// <summary>
    /// Items of the client configuration the server itself reads: the client's title and its
    /// icons (PNG data) at the sizes the downloads use.
    /// </summary>
    public enum ClientConfigKey
    {
        ApplicationTitle,
        ApplicationIcon16,
        ApplicationIcon32,
        ApplicationIcon48,
        ApplicationIcon256,
    }
}
