// Working replacement for the maker's CommonCore library (status codes, service URLs), which
// can't be had here.
using System;

namespace Jaltelio.Common.CommonCore.Consts
{
    /// <summary> Outcome of a step. </summary>
    public enum StatusReturn
    {
        Success,
        Failure,
        Undefined
    }
}

namespace Jaltelio.Common.CommonCore.Configuration
{
    /// <summary> Addresses of the services that a station talks to. </summary>
    public static class ServiceUrls
    {
        /// <summary> Environment variable that points at the final-check service. </summary>
        public const string GenesisFinalCheckServiceVariable = "GENESIS_FINAL_CHECK_SERVICE_URL";

        /// <summary> Base URL of the final-check service, ending in "/". </summary>
        public static string GenesisFinalCheckServiceUrl()
        {
            var url = Environment.GetEnvironmentVariable(GenesisFinalCheckServiceVariable);
            if (string.IsNullOrEmpty(url))
            {
                url = "http://localhost:5080/";
            }

            return url.EndsWith("/") ? url : url + "/";
        }
    }
}
