using System;

namespace Alveren.Feanor.Model
{
    /// <summary>
    /// A project run in a chamber, as stored in the Projects table.
    /// </summary>
    public class Project
    {
        public int PK { get; set; }

        /// <summary>
        /// The MIDS number of the chamber the project runs in.
        /// </summary>
        public int Chamber { get; set; }
        public DateTime Start { get; set; }

        /// <summary>
        /// Null while the project runs.
        /// </summary>
        public DateTime? Stop { get; set; }

        /// <summary>
        /// The project number, stored in the Project column.
        /// </summary>
        public int ProjectID { get; set; }
        public string ProjectDescription { get; set; }
        public int SubProject { get; set; }
        public string SubProjectDescription { get; set; }
        public int Step { get; set; }
        public string StepDescription { get; set; }
        public string Customer { get; set; }
    }
}
