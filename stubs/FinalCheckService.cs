// Stand-in for the final-check web service, a database service that can't be had here. It
// answers the requests that the station makes from the JSON files of a data folder and keeps
// the progress that meters push.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace StandIns
{
    /// <summary>
    /// An HttpListener on a prefix: GetProgrammingParameters?PcbID=X answers
    /// ProgrammingParameters/X.json, GetMetersizeProgrammingData?MeterSize=N answers
    /// MetersizeProgrammingData/N.json, PushProgress keeps its query and answers "OK".
    /// </summary>
    public class FinalCheckService : IDisposable
    {
        #region Variables

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _dataFolder;

        #endregion

        #region Constructor

        public FinalCheckService(string prefix, string dataFolder)
        {
            _dataFolder = dataFolder;
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            Task.Run(Listen);
        }

        #endregion

        #region Properties

        /// <summary> The queries of the PushProgress requests: PcbID, Progress, Version. </summary>
        public List<NameValueCollection> PushedProgress { get; } = new List<NameValueCollection>();

        #endregion

        #region Public Functions

        public void Dispose()
        {
            _listener.Close();
        }

        #endregion

        #region Private Functions

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var query = context.Request.QueryString;
            string body = null;
            switch (context.Request.Url?.AbsolutePath.TrimEnd('/').Split('/')[^1])
            {
                case "GetProgrammingParameters":
                    body = ReadData("ProgrammingParameters", query["PcbID"]);
                    break;
                case "GetMetersizeProgrammingData":
                    body = ReadData("MetersizeProgrammingData", query["MeterSize"]);
                    break;
                case "PushProgress":
                    lock (PushedProgress)
                    {
                        PushedProgress.Add(query);
                    }

                    body = "OK";
                    break;
            }

            context.Response.StatusCode = body == null ? 404 : 200;
            var bytes = Encoding.UTF8.GetBytes(body ?? "Not found");
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private string ReadData(string folder, string name)
        {
            var path = Path.Combine(_dataFolder, folder, name + ".json");
            return name != null && File.Exists(path) ? File.ReadAllText(path) : null;
        }

        #endregion
    }
}
