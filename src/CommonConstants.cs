namespace FileAccessNativeMessaging
{
    /// <summary>
    /// Constants shared by the native-messaging host.
    /// </summary>
    internal static class CommonConstants
    {
        /// <summary>
        /// IDs of the browser extensions that this host serves: the Chrome extension ID and the
        /// Firefox add-on ID.
        /// </summary>
        internal static readonly string[] Extensions =
        {
            "bmedgafcnoedimbnmpmjglbgpabbedml",
            "fileaccess@example.org"
        };
    }
}
