namespace Alveren.Feanor.Model
{
    /// <summary>
    /// A climate chamber, as stored in the Chambers table.
    /// </summary>
    public class Chamber
    {
        public Chamber(int PK, int MIDS, string Description, int Interval, string Network,
                       ServerType ServerType, bool Active, bool RS485, bool Humidity)
        {
            this.PK = PK;
            this.MIDS = MIDS;
            this.Description = Description;
            this.Interval = Interval;
            this.Network = Network;
            this.ServerType = ServerType;
            this.Active = Active;
            this.RS485 = RS485;
            this.Humidity = Humidity;
        }

        public int PK { get; }
        public int MIDS { get; }
        public string Description { get; }
        public int Interval { get; }
        public string Network { get; }
        public ServerType ServerType { get; }

        /// <summary>
        /// False once the chamber is deleted; Chambers.Delete sets it.
        /// </summary>
        public bool Active { get; set; }
        public bool RS485 { get; }

        /// <summary>
        /// Stored in the HumidityChamber column.
        /// </summary>
        public bool Humidity { get; }
    }
}
