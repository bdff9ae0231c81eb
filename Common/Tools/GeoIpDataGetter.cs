using System;
using System.IO;
using System.Net;

namespace Common.Tools
{
    /// <summary>
    /// Asks the geo-IP service which country this machine's address is in.
    /// </summary>
    public class GeoIpDataGetter
    {
        #region Constants

        private const string CountryUrl = "https://geoip.vendor.example/country";

        #endregion

        #region Fields

        private static readonly GeoIpDataGetter _instance = new GeoIpDataGetter();
        private readonly object _lock = new object();
        private string _currentCountry;

        #endregion

        private GeoIpDataGetter()
        {
        }

        #region Properties

        /// <summary>
        /// The getter of this process.
        /// </summary>
        public static GeoIpDataGetter Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// The two-letter code of the current country, asked once; empty while the service cannot
        /// be reached.
        /// </summary>
        public string CurrentCountry
        {
            get
            {
                lock (_lock)
                {
                    if (_currentCountry == null)
                    {
                        try
                        {
                            using (var response = WebRequest.Create(CountryUrl).GetResponse())
                            using (var reader = new StreamReader(response.GetResponseStream()))
                            {
                                _currentCountry = reader.ReadToEnd().Trim();
                            }
                        }
                        catch (WebException)
                        {
                            return string.Empty;
                        }
                    }
                    return _currentCountry;
                }
            }
        }

        #endregion
    }
}
