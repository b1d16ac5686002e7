using System;

namespace Alveren.Feanor.Model
{
    /// <summary>
    /// A calibration of a sensor, as stored in the Calibrations table.
    /// </summary>
    public class Calibration
    {
        public Calibration(int PK, int SensorPK, DateTime Release, DateTime Expiry, DateTime Creation,
                           double[] Coefficients, double Uncertainty, double[] Xvalues)
        {
            this.PK = PK;
            this.SensorPK = SensorPK;
            this.Release = Release;
            this.Expiry = Expiry;
            this.Creation = Creation;
            this.Coefficients = Coefficients;
            this.Uncertainty = Uncertainty;
            this.Xvalues = Xvalues;
        }

        public int PK { get; }
        public int SensorPK { get; }
        public DateTime Release { get; }
        public DateTime Expiry { get; }
        public DateTime Creation { get; }

        /// <summary>
        /// c0..c3; Calibrations.Add needs four.
        /// </summary>
        public double[] Coefficients { get; }

        /// <summary>
        /// Stored in the U column.
        /// </summary>
        public double Uncertainty { get; }

        /// <summary>
        /// X1..X4; Calibrations.Add needs four.
        /// </summary>
        public double[] Xvalues { get; }
    }
}
