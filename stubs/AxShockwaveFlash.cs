// Stand-in for the Flash Player ActiveX control, which Mono cannot host. It renders nothing:
// setting Movie downloads that URL and shows the URL with the byte count, or the error.
using System;
using System.Net;
using System.Windows.Forms;

namespace AxShockwaveFlashObjects
{
    public class AxShockwaveFlash : Label
    {
        private string _movie;

        public string Movie
        {
            get { return _movie; }
            set
            {
                _movie = value;
                WebClient client = new WebClient();
                client.DownloadDataCompleted += (s, e) =>
                {
                    Text = value + (e.Error == null ? ": " + e.Result.Length + " bytes" : ": " + e.Error.Message);
                    client.Dispose();
                };
                client.DownloadDataAsync(new Uri(value));
            }
        }
    }
}
