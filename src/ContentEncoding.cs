namespace NewRelic.ServerMonitor.Core
{
    /// <summary>
    /// Identity is 0, so a default-initialised value means no encoding.
    /// </summary>
    public enum ContentEncoding
    {
        /// <summary>
        /// Identity, the default. See RFC 2616 at http://tools.ietf.org/html/rfc2616#page-30
        /// </summary>
        Identity = 0,

        /// <summary>
        /// Deflate. See RFC 1950 at https://tools.ietf.org/html/rfc1950
        /// </summary>
        Deflate = 1
    }
}
