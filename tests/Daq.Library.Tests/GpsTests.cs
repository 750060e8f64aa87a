/*
 * Checks that AveragePosition drops fixes marked invalid and averages longitudes that straddle the
 * ±180° line without collapsing them toward zero.
 */
using System;
using Daq.Library.Gps;
using Seismic.Core;
using Xunit;

namespace Daq.Library.Tests;

public class GpsTests
{
    [Fact]
    public void AveragingAcrossTheAntimeridianSkipsInvalidFixes()
    {
        var average = new AveragePosition();
        average.Add(new GpsPosition { Latitude = 10, Longitude = 179, Altitude = 100, IsValid = true });
        // 179 and -179 lie 2° apart across the antimeridian, so a plain mean would give 0. The
        // expected magnitude is 180, with a standard deviation of 1 for points 1° on either side.
        average.Add(new GpsPosition { Latitude = 12, Longitude = -179, Altitude = 200, IsValid = true });
        average.Add(new GpsPosition { Latitude = 80, Longitude = 0, Altitude = 9000, IsValid = false });

        Assert.Equal(2, average.Count);
        Assert.Equal(11, average.GetLatitude(), 9);
        Assert.Equal(180, Math.Abs(average.GetLongitude()), 9);
        Assert.Equal(150, average.GetAltitude(), 9);
        Assert.Equal(1, average.GetLongitudeStdDev(), 9);
    }
}
