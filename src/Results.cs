/*
 * Stores and fetches sensor readings in the Results table, and in a parallel ResultsOudeHal table,
 * on SQL Server. Lookups by project, project window or latest-per-sensor go through
 * GetFromStoredProc, which runs a named stored procedure with the given parameters. The PK lookup
 * goes through GetByQuery with inline SQL. Every read path maps rows by the same five column
 * positions into Result objects. The two Add methods insert a batch of results over one shared
 * connection, one command per result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Alveren.Feanor.Model;

namespace Alveren.Feanor.Biz {

	public class Results {

		public Result GetByPK(int PK) {
			// Returns null when no result has this PK.
			string query = string.Format("Select * from Results where PK = {0}", PK);
			try {
				return this.GetByQuery(query);
			}
			catch(Exception ex) {
				throw ex;
			}
		}

        public List<Result> GetByProject(Project project) {
            List<SqlParameter> parameters = new List<SqlParameter>();
            // This procedure takes @Project_PK, while the window procedures below take @ProjectPK,
            // so the parameter names must match each procedure exactly.
            parameters.Add(new SqlParameter("@Project_PK", project.PK));
            try
            {
                return this.GetFromStoredProc("Results_GetByProject", parameters);
            } catch (Exception ex) {
                throw ex;
            }
        }

        public List<Result> GetByProjectWindow(int Project_PK, int Sensor_PK) {
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@ProjectPK", Project_PK));
            parameters.Add(new SqlParameter("@SensorPK", Sensor_PK));

            try {
                return this.GetFromStoredProc("Results_GetByProjectWindow", parameters);
            }catch(Exception ex) {
                throw ex;
            }
        }

        /// <summary>
        /// Same parameters as GetByProjectWindow, but it runs the ResultsOudeHal procedure.
        /// </summary>
        public List<Result> GetByProjectWindowOudeHal(int Project_PK, int Sensor_PK) {
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@ProjectPK", Project_PK));
            parameters.Add(new SqlParameter("@SensorPK", Sensor_PK));

            try
            {
                return this.GetFromStoredProc("ResultsOudeHal_GetByProjectWindow", parameters);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


		public Result GetLastBySensorPK(int sensorPK) {
            // Delegates with LimitedSearch off.
            return this.GetLastBySensorPK(sensorPK, false);
		}

        public Result GetLastBySensorPK(int sensorPK, bool LimitedSearch) {
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@PK", sensorPK));
            // The flag goes to the procedure as 1 or 0, and the sensor key is sent under the name
            // @PK.
            parameters.Add(new SqlParameter("@LimitedSearch", LimitedSearch ? 1 : 0));
            try {
                // Make stored procedure call
                List<Result> results = this.GetFromStoredProc("Results_GetLatestBySensorPK", parameters);

                // Only the first row the procedure returns is used; with no rows the result is
                // null.
                if (results.Count == 0)
                    return null;
                else
                    return results[0];

            }
            catch (Exception ex) {
                // GetFromStoredProc has already written the message, so one failure is written to
                // the console twice.
                Console.WriteLine("GetLastBySensorPK Error: " + ex);
                throw ex;
            }
        }

        public bool Exists(Result result) {
			try {
				// Existence is decided by a full read by PK on its own connection.
				return this.GetByPK(result.PK) != null;
			}
			catch (Exception ex) {
				throw ex;
			}
		}

		/// <summary>
		/// Every insert runs on one open connection with no transaction, so if one throws, rows
		/// earlier in the list stay inserted; an empty list opens and closes the connection without
		/// writing.
		/// </summary>
		public void Add(List<Result> results) {
			SqlConnection myConnection = new SqlConnection(Alveren.Feanor.Biz.Properties.Settings.Default.FeanorConnStr);
			
			try {
				myConnection.Open();

				foreach(Result r in results) {
					// The timestamp is passed as the string FormatSQL produces, not as a DateTime
					// parameter.
					string date = SQLMethods.FormatSQL(r.TimeStamp);
					
					SqlCommand myCommand = new SqlCommand("INSERT INTO Results (SensorPK, Value, Timestamp, CalibrationPK) VALUES (@sensorpk, @value, @timestamp, @calibrationpk)", myConnection);
					myCommand.Parameters.AddWithValue("@sensorpk", r.SensorPK);
					myCommand.Parameters.AddWithValue("@value", r.Value);
					myCommand.Parameters.AddWithValue("@timestamp", date);
					myCommand.Parameters.AddWithValue("@calibrationpk", r.CalibrationPK);
					myCommand.ExecuteNonQuery();
				}
			}
			catch (Exception ex) {
				throw ex;
			}
			finally {
				myConnection.Close();
			}
		}

        /// <summary>
        /// Same procedure as Add, but the rows go into ResultsOudeHal.
        /// </summary>
        public void AddOudeHal(List<Result> results) {
            SqlConnection myConnection = new SqlConnection(Alveren.Feanor.Biz.Properties.Settings.Default.FeanorConnStr);

            try
            {
                myConnection.Open();

                foreach (Result r in results) {
                    string date = SQLMethods.FormatSQL(r.TimeStamp);

                    SqlCommand myCommand = new SqlCommand("INSERT INTO ResultsOudeHal (SensorPK, Value, Timestamp, CalibrationPK) VALUES (@sensorpk, @value, @timestamp, @calibrationpk)", myConnection);
                    myCommand.Parameters.AddWithValue("@sensorpk", r.SensorPK);
                    myCommand.Parameters.AddWithValue("@value", r.Value);
                    myCommand.Parameters.AddWithValue("@timestamp", date);
                    myCommand.Parameters.AddWithValue("@calibrationpk", r.CalibrationPK);
                    myCommand.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                myConnection.Close();
            }
        }

        private Result GetByQuery(string query) {
			Result r = null;
			SqlConnection myConnection = new SqlConnection(Alveren.Feanor.Biz.Properties.Settings.Default.FeanorConnStr);
			SqlDataReader rdr = null;

			// Open the DB connection and run the SQL query
			try {
				myConnection.Open();
				SqlCommand myCommand = new SqlCommand(query, myConnection);
				rdr = myCommand.ExecuteReader();
				
				if(rdr.HasRows) {
					rdr.Read();
					// Column positions: 0 PK, 1 SensorPK, 2 Value stored as single precision and
					// widened to double, 3 Timestamp, 4 CalibrationPK.
					r = new Result(rdr.GetInt32(0), rdr.GetInt32(1), Convert.ToDouble(rdr.GetFloat(2)), rdr.GetDateTime(3), rdr.GetInt32(4));
				}
			}
			catch (Exception ex) {
				throw ex;
			}
			finally {
				if(rdr != null)
					rdr.Close();
				myConnection.Close();
			}
			
			return r;
		}

		private List<Result> GetListByQuery(string query) {
			List<Result> list = new List<Result>();
			SqlConnection myConnection = new SqlConnection(Alveren.Feanor.Biz.Properties.Settings.Default.FeanorConnStr);
			SqlDataReader rdr = null;
			
			// Open the DB connection and run the SQL query
			try {
				myConnection.Open();
				SqlCommand myCommand = new SqlCommand(query, myConnection);
				rdr = myCommand.ExecuteReader();
				
				if(rdr.HasRows) {
					while(rdr.Read()) {
					    list.Add(new Result(rdr.GetInt32(0), rdr.GetInt32(1), Convert.ToDouble(rdr.GetFloat(2)), rdr.GetDateTime(3), rdr.GetInt32(4)));
					}
				}
			}
			catch (Exception ex) {
				throw ex;
			}
			finally {
				if(rdr != null)
					rdr.Close();
				myConnection.Close();
			}
			
			return list;
		}

        /// <summary>
        /// Each stored-procedure caller relies on its procedure returning the same five columns, in
        /// the order used by GetByQuery.
        /// </summary>
        private List<Result> GetFromStoredProc(String procedure, List<SqlParameter> parameters) {
            List<Result> list = new List<Result>();
            SqlConnection myConnection = new SqlConnection(Alveren.Feanor.Biz.Properties.Settings.Default.FeanorConnStr);
            SqlDataReader rdr = null;

            // Open the DB connection and run the SQL query
            try
            {
                SqlCommand myCommand = new SqlCommand(procedure, myConnection);

                // The caller's SqlParameter objects are attached to this command directly, not
                // copied.
                foreach(SqlParameter param in parameters)
                    myCommand.Parameters.Add(param);

                // CommandType.StoredProcedure makes the procedure text be treated as a procedure
                // name with parameters, not as SQL to run.
                myCommand.CommandType = CommandType.StoredProcedure;

                // The connection is opened only after the command is fully built, so it stays
                // closed for less time.
                myConnection.Open();
                rdr = myCommand.ExecuteReader();

                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        list.Add(new Result(rdr.GetInt32(0), rdr.GetInt32(1), Convert.ToDouble(rdr.GetFloat(2)), rdr.GetDateTime(3), rdr.GetInt32(4)));
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                throw ex;
            }
            finally
            {
                if (rdr != null)
                    rdr.Close();
                myConnection.Close();
            }
            return list;
        }
	}

}
