namespace Evdevo.BrisaRa
{
    /// <summary>
    /// Unknown is first, so an unset value reads as Unknown.
    /// </summary>
    public enum ClientType
    {
        Unknown,
        DotNetWinForms,
        JavaSwing,
        JavaAndroid,
        MonoTouchIos,
        // The categories whose client configuration the server's download handlers hand out:
        // Support and ClickOnce for the Windows (.NET) client, Guest and JavaDirect for the Java one.
        Support,
        Guest,
        ClickOnce,
        JavaDirect
    }
}
