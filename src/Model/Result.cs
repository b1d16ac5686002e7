using System;

namespace Alveren.Feanor.Model
{
    /// <summary>
    /// One reading of a sensor, as stored in the Results and ResultsOudeHal tables.
    /// </summary>
    public class Result
    {
        public Result(int PK, int SensorPK, double Value, DateTime TimeStamp, int CalibrationPK)
        {
            this.PK = PK;
            this.SensorPK = SensorPK;
            this.Value = Value;
            this.TimeStamp = TimeStamp;
            this.CalibrationPK = CalibrationPK;
        }

        public int PK { get; }
        public int SensorPK { get; }
        public double Value { get; }

        /// <summary>
        /// Stored in the Timestamp column.
        /// </summary>
        public DateTime TimeStamp { get; }
        public int CalibrationPK { get; }
    }
}
