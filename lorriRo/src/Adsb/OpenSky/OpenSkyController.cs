/*
 * Polls the OpenSky API on a background thread for aircraft states inside the area the aviation
 * map currently shows. The thread starts when Enabled turns true. Each pass reads the map's
 * bounding box, requests states within it and passes the JSON text to OpenSkyTrafficResponse. Any
 * failure is ignored and the pass is retried after a ten-second wait.
 */
using System.Threading;
using System.Net;
using OpenTK.Graphics.ES11;
using Android.Content;
using System.IO;
using Newtonsoft.Json;
using System.Globalization;
using Java.Net;

namespace lorriRo.Adsb.OpenSky
{
    internal class OpenSkyController
    {
        // Singleton.
        private static OpenSkyController _instance;
        private volatile bool _enabled;
        private volatile Thread _serviceThread;

        public static OpenSkyController Instance
        {
            get
            {
                if (_instance == null)
                {
                    // The single instance is created on first access.
                    _instance = new OpenSkyController();
                }
                return _instance;
            }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                // Setting the current value again does nothing, so a repeated true never starts a
                // second thread.
                if (_enabled != value)
                {
                    _enabled = value;
                    if (value)
                    {
                        StartService();
                    }
                }
            }
        }

        private void StartService()
        {
            _serviceThread = new Thread(new ThreadStart(OpenSkyLoop));
            _serviceThread.Start();
        }

        private void OpenSkyLoop()
        {
            // Comparing against _serviceThread makes an older thread exit once a newer one has
            // replaced it, for example after Enabled is switched off and on again before the old
            // thread wakes.
            while (_enabled && _serviceThread == Thread.CurrentThread)
            {
                double maxLat = CurrentState.AviationMap._map.MapInfo.GeoPoly.GeoMbr.MaxCoordinate.Latitude.Degrees;
                double minLat = CurrentState.AviationMap._map.MapInfo.GeoPoly.GeoMbr.MinCoordinate.Latitude.Degrees;
                double maxLong = CurrentState.AviationMap._map.MapInfo.GeoPoly.GeoMbr.MaxCoordinate.Longitude.Degrees;
                double minLong = CurrentState.AviationMap._map.MapInfo.GeoPoly.GeoMbr.MinCoordinate.Longitude.Degrees;

                // Invariant culture keeps a dot as decimal separator, so 45.5 is never sent as
                // "45,5" under other locales.
                var request = WebRequest.Create("https://opensky-network.org/api/states/all?lamin=" + minLat.ToString(CultureInfo.InvariantCulture) + "&lomin=" + minLong.ToString(CultureInfo.InvariantCulture) + "&lamax=" + maxLat.ToString(CultureInfo.InvariantCulture) + "&lomax=" + maxLong.ToString(CultureInfo.InvariantCulture) + "&extended=1");
                request.Method = "GET";
                request.ContentType = "application/json";

                try
                {
                    using (var response = request.GetResponse())
                    {
                        StreamReader sr = new StreamReader(response.GetResponseStream());
                        string responseBody = sr.ReadToEnd();
                        // The resulting object is not stored here.
                        new OpenSkyTrafficResponse(responseBody);
                    }
                }
                catch (System.Exception)
                {
                }

                // The loop condition is checked only after this 10000 ms sleep, so disabling can
                // leave the thread running for up to ten seconds plus request time.
                Utilities.ThreadSleep(10000);
            }
        }
    }
}
