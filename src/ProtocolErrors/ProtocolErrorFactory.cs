using System;
using System.Linq;

namespace NewRelic.ServerMonitor.Core.ProtocolErrors
{
    /// <summary>
    /// Picks the error class by the last '::' segment of the error type, e.g.
    /// "Agent::LicenseException" gives an InvalidLicenseError; unknown types give a plain
    /// ProtocolError.
    /// </summary>
    public static class ProtocolErrorFactory
    {
        public static ProtocolError Create(string errorType, string message)
        {
            var shortType = errorType.Split(new[] { "::" }, StringSplitOptions.None).Last();

            switch (shortType)
            {
                case "LicenseException":
                    return new InvalidLicenseError(errorType, message);
                case "ForceRestartException":
                    return new ForceRestartError(errorType, message);
                case "ForceDisconnectException":
                    return new ForceDisconnectError(errorType, message);
                case "RuntimeError":
                    return new RuntimeError(errorType, message);
                default:
                    return new ProtocolError(errorType, message);
            }
        }
    }
}
