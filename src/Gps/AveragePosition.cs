/*
 * Accumulates GPS fixes in three parallel lists and reports their mean position and the spread
 * along each axis. Both Add overloads and Clear touch all three lists together, so the lists keep
 * equal length and Count reads the latitude list alone. Every getter recomputes from the full
 * sample set on each call. An empty set yields 0 rather than throwing. Longitude mean and spread
 * handle samples that cross ±180 degrees by shifting negative values up by 360 first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Seismic.Core;

namespace Daq.Library.Gps
{
    public class AveragePosition
    {
        private readonly List<double> _latitudes = new List<double>();
        private readonly List<double> _longitudes = new List<double>();
        private readonly List<double> _altitudes = new List<double>();

        public int Count => _latitudes.Count;
        /// <summary>
        /// These identifying values are plain storage: no method here reads or changes them, and
        /// Clear leaves them as they are.
        /// </summary>
        public int Line { get; set; }
        public int Station { get; set; }
        public int RecordIndex { get; set; }
        public int Group { get; set; }
        public int Crew { get; set; }
        public int EncoderIndex { get; set; }
        public DateTime? Date { get; set; }
        public HighPrecisionDateTime GpsTime { get; set; }

        public void Add(GpsPosition position)
        {
            // Fixes flagged invalid are dropped without being counted, unlike the raw overload
            // below, which stores whatever it is given.
            if (!position.IsValid)
                return;

            _latitudes.Add(position.Latitude);
            _longitudes.Add(position.Longitude);
            _altitudes.Add(position.Altitude);
        }

        public void Add(double latitude, double longitude, double altitude = 0)
        {
            _latitudes.Add(latitude);
            _longitudes.Add(longitude);
            _altitudes.Add(altitude);
        }

        public double GetLatitude()
        {
            if (_latitudes.Count == 0) return 0.0;
            return _latitudes.Average();
        }

        public double GetLongitude()
        {
            if (_longitudes.Count == 0) return 0.0;

            var minLon = _longitudes.Min();
            var maxLon = _longitudes.Max();

            // A span over 180 degrees is treated as a set that straddles the antimeridian. For 179
            // and -177 the shifted values are 179 and 183, and their mean of 181 becomes -179,
            // where a plain mean would give 1.
            if (maxLon - minLon > 180.0)
            {
                var avgLon = _longitudes.Select(lon => lon < 0 ? lon + 360 : lon).Average();
                if (avgLon > 180) avgLon -= 360;
                return avgLon;
            }

            return _longitudes.Average();
        }

        public double GetAltitude()
        {
            if (_altitudes.Count == 0) return 0.0;
            return _altitudes.Average();
        }

        public int GetLatitudeInt()
        {
            // Scales to units of 1e-7 degree and truncates toward zero, so 45.12345678 becomes
            // 451234567. Values within ±180 fit in an int.
            return (int)(GetLatitude() * 1e7);
        }

        public int GetLongitudeInt()
        {
            return (int)(GetLongitude() * 1e7);
        }

        public void Clear()
        {
            _latitudes.Clear();
            _longitudes.Clear();
            _altitudes.Clear();
        }

        public bool IsValid()
        {
            return _latitudes.Count > 0;
        }

        public double GetLatitudeStdDev()
        {
            // This is the population deviation, dividing by n rather than n-1. Fewer than two
            // samples gives 0.
            if (_latitudes.Count < 2) return 0.0;
            var avg = GetLatitude();
            return Math.Sqrt(_latitudes.Select(lat => Math.Pow(lat - avg, 2)).Average());
        }

        /// <summary>
        /// Samples that straddle the antimeridian are shifted as in GetLongitude before the spread
        /// is measured, so 179 and -179 give 1 rather than about 254.
        /// </summary>
        public double GetLongitudeStdDev()
        {
            if (_longitudes.Count < 2) return 0.0;
            var samples = _longitudes.Max() - _longitudes.Min() > 180.0
                ? _longitudes.Select(lon => lon < 0 ? lon + 360 : lon).ToList()
                : _longitudes;
            var avg = samples.Average();
            return Math.Sqrt(samples.Select(lon => Math.Pow(lon - avg, 2)).Average());
        }

        public double GetAltitudeStdDev()
        {
            if (_altitudes.Count < 2) return 0.0;
            var avg = GetAltitude();
            return Math.Sqrt(_altitudes.Select(alt => Math.Pow(alt - avg, 2)).Average());
        }
    }
}
