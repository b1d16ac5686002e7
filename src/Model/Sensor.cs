namespace Alveren.Feanor.Model
{
    /// <summary>
    /// A sensor in a chamber, as stored in the Sensors table.
    /// </summary>
    public class Sensor
    {
        public Sensor(int PK, int ID, int ChamberPK, string Description, SensorType Type,
                      bool Enabled, bool ApplyCalibration)
        {
            this.PK = PK;
            this.ID = ID;
            this.ChamberPK = ChamberPK;
            this.Description = Description;
            this.Type = Type;
            this.Enabled = Enabled;
            this.ApplyCalibration = ApplyCalibration;
        }

        public int PK { get; }

        /// <summary>
        /// The sensor's number within its chamber.
        /// </summary>
        public int ID { get; }
        public int ChamberPK { get; }
        public string Description { get; }
        public SensorType Type { get; }

        /// <summary>
        /// False once the sensor is deleted; Sensors.Delete sets it.
        /// </summary>
        public bool Enabled { get; set; }
        public bool ApplyCalibration { get; }
    }
}
