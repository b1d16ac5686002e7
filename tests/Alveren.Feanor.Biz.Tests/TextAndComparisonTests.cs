/*
 * Unit tests pin down behaviour that needs no database: when Calibrations and Sensors treat two
 * records as equal, that Calibrations.Add rejects a short coefficient array, and how the date and
 * number text extensions format and parse. Every input is built in memory, and each calibration
 * comes from one helper that varies only release time and coefficients.
 */
using System;
using Alveren.Feanor.Biz;
using Alveren.Feanor.Model;
using Xunit;

namespace Alveren.Feanor.Biz.Tests
{
    /// <summary>
    /// What needs no database: the Equal comparisons, Calibrations.Add's check and the text helpers.
    /// </summary>
    public class TextAndComparisonTests
    {
        /// <summary>
        /// A fixed release time keeps calibrations identical except where a test changes them.
        /// </summary>
        static readonly DateTime Release = new DateTime(2024, 1, 2, 3, 4, 5);

        static Calibration Calibration(DateTime release, params double[] coefficients)
        {
            // The release time fills three date arguments, one shifted a year later, and all other
            // arguments stay fixed.
            return new Calibration(1, 2, release, release.AddYears(1), release, coefficients, 0.1, new double[] { 1, 2, 3, 4 });
        }

        [Fact]
        public void CalibrationsEqualAllowsARatioOf1e7AndMatchesZeroOnlyWithZero()
        {
            Calibrations calibrations = new Calibrations();
            Calibration b = Calibration(Release, 1, 2, 0, 4);
            // 1.00000005 against 1 counts as equal, while 1.0000002 does not; 1e-30 against 0 is
            // unequal; a release one second later is unequal.
            Assert.True(calibrations.Equal(Calibration(Release, 1.00000005, 2, 0, 4), b));
            Assert.False(calibrations.Equal(Calibration(Release, 1.0000002, 2, 0, 4), b));
            Assert.False(calibrations.Equal(Calibration(Release, 1, 2, 1e-30, 4), b));
            Assert.False(calibrations.Equal(Calibration(Release.AddSeconds(1), 1, 2, 0, 4), b));
        }

        [Fact]
        public void SensorsEqualComparesDescriptionEnabledAndApplyCalibrationOnly()
        {
            Sensors sensors = new Sensors();
            Sensor a = new Sensor(1, 1, 1, "T", (SensorType)1, true, true);
            // Different ids and sensor type still compare equal; each following line changes only
            // the description or one flag.
            Assert.True(sensors.Equal(a, new Sensor(2, 5, 9, "T", (SensorType)2, true, true)));
            Assert.False(sensors.Equal(a, new Sensor(1, 1, 1, "H", (SensorType)1, true, true)));
            Assert.False(sensors.Equal(a, new Sensor(1, 1, 1, "T", (SensorType)1, false, true)));
            Assert.False(sensors.Equal(a, new Sensor(1, 1, 1, "T", (SensorType)1, true, false)));
        }

        [Fact]
        public void CalibrationsAddThrowsForFewerThanFourCoefficientsBeforeAnySql()
        {
            // A three-element coefficient array makes Add throw IndexOutOfRangeException.
            Assert.Throws<IndexOutOfRangeException>(() => new Calibrations().Add(Calibration(Release, 1, 2, 3)));
        }

        [Fact]
        public void FormatSQLPutsAColonBeforeTheMillisecondsAndKeepsNull()
        {
            DateTime date = new DateTime(2021, 3, 4, 5, 6, 7, 89);
            // Milliseconds follow a colon and are padded to three digits, so 89 becomes 089.
            Assert.Equal("2021-03-04 05:06:07:089", date.FormatSQL());
            Assert.Equal("2021-03-04 05:06:07:089", ((DateTime?)date).FormatSQL());
            Assert.Null(((DateTime?)null).FormatSQL());
        }

        [Fact]
        public void TryParseToDoubleGivesFalseAndZeroForBadText()
        {
            // Surrounding spaces and exponent notation are accepted, so " -1.5e2 " parses to -150.
            Assert.True(" -1.5e2 ".TryParseToDouble(out double value));
            Assert.Equal(-150, value);
            Assert.False("twelve".TryParseToDouble(out value));
            Assert.Equal(0, value);
        }
    }
}
