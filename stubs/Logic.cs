// Working replacement for the maker's Logic libraries (web requests, programming parameters),
// which can't be had here.
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace Jaltelio.Common.Logic.SoftwareAccessHelper
{
    /// <summary> Plain HTTP requests to the station's services. </summary>
    public static class LocalWebRequest
    {
        /// <summary> Sends a GET and returns the body; on failure throws, or returns null when throwOnError is false. </summary>
        public static string GetRequest(string url, int timeoutMs = 10000, Dictionary<string, string> headers = null,
            bool throwOnError = true)
        {
            try
            {
                using (var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeoutMs) })
                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    foreach (var header in headers ?? new Dictionary<string, string>())
                    {
                        request.Headers.Add(header.Key, header.Value);
                    }

                    using (var response = client.Send(request))
                    {
                        response.EnsureSuccessStatusCode();
                        return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    }
                }
            }
            catch (Exception)
            {
                if (throwOnError)
                {
                    throw;
                }

                return null;
            }
        }
    }
}

namespace Jaltelio.Common.Logic.ProductionOrderCore
{
    /// <summary> Where a programming parameter comes from. </summary>
    public enum ProgrammingSource
    {
        VakoProgrammedCsdDefault,
        CsdProgramming,
        VakoIgnoredCsdDefault
    }

    /// <summary> One register value of a meter's programming data, big-endian as the database holds it. </summary>
    public class ProgrammingParameters
    {
        public ProgrammingParameters(string registerName, byte[] registerValue, ProgrammingSource source)
        {
            RegisterName = registerName;
            RegisterValue = registerValue;
            Source = source;
        }

        public string RegisterName { get; set; }

        public byte[] RegisterValue { get; set; }

        public ProgrammingSource Source { get; set; }
    }
}
