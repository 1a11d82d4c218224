namespace NewRelic.ServerMonitor.Core.Compressing
{
    /// <summary>
    /// Two compression choices, None or Deflate, with None as the zero default; unlike Compression
    /// it has no GZip.
    /// </summary>
    public enum CompressionAlgorithm
    {
        None,
        Deflate
    }
}
