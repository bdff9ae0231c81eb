/*
 * Builds a Measurement Protocol hit from a parameter and posts it to the collect endpoint,
 * blocking until the response arrives. The protocol version, tracking id and client id come first,
 * then the parameter's fields, then any application name and version. Request errors are not
 * caught here, so they reach whoever called Send.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using GAnalytics.Extensions;
using GAnalytics.Parameters;
using GAnalytics.Parameters.Common;

namespace GAnalytics.GAnalytics
{
    /// <summary>
    /// Sends each hit at once, as a Measurement Protocol POST to the collect endpoint.
    /// </summary>
    public class GAnalyticsCollector : AnalyticsCollectorBase
    {
        #region Constants

        private const string CollectUrl = "https://www.google-analytics.com/collect";

        #endregion

        #region Fields

        private readonly string _trackingId;
        private readonly string _clientId;
        private readonly ApplicationInfo _applicationInfo;

        #endregion

        #region Constructors

        /// <summary>
        /// A sender for one tracking id and client id; the application name and version, when
        /// given, are added to every hit.
        /// </summary>
        public GAnalyticsCollector(string trackingId, string clientId, Func<bool> statisticsAllowedFunc,
            string appName = null, string appVersion = null)
            : base(statisticsAllowedFunc)
        {
            _trackingId = trackingId;
            _clientId = clientId;
            _applicationInfo = new ApplicationInfo(appName, appVersion);
        }

        #endregion

        #region Methods

        protected override void SendInternal(IParameter parameter)
        {
            // Example: EventHit("ui", "click") with appName "app" and no version gives v=1, tid,
            // cid, t=event, ec=ui, ea=click, an=app.
            var fields = new[]
            {
                new KeyValuePair<string, string>("v", "1"),
                new KeyValuePair<string, string>("tid", _trackingId),
                new KeyValuePair<string, string>("cid", _clientId)
            }.Concat(parameter.Add(_applicationInfo).Fields);
            // Only values are escaped, and a null value is sent as an empty string.
            var body = Encoding.UTF8.GetBytes(string.Join("&",
                fields.Select(f => f.Key + "=" + Uri.EscapeDataString(f.Value ?? string.Empty))));

            var request = WebRequest.Create(CollectUrl);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            // This is the byte count of the UTF-8 body, not its character count.
            request.ContentLength = body.Length;
            using (var stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            // The response body is ignored and the response is disposed at once.
            using (request.GetResponse())
            {
            }
        }

        #endregion
    }
}
