/*
 * Reads and writes rows of the Calibrations table over SQL Server, turning each row into a
 * Calibration with four coefficients, an uncertainty and four x values. The public lookups build a
 * query string and hand it to GetByQuery or GetListByQuery, which open a fresh connection per call
 * and map rows through FromSqlDataReader. Add inserts one calibration and returns its new
 * identity. Equal compares two calibrations in memory, with a relative tolerance on the
 * coefficients.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using Alveren.Feanor.Model;

namespace Alveren.Feanor.Biz {

	public class Calibrations {

		public Calibration GetByPK(int PK) {
			string query = string.Format("Select * from Calibrations where PK = {0}", PK);
			try {
				return this.GetByQuery(query);
			}
			catch (Exception ex) {
				throw ex;
			}
		}

		public List<Calibration> GetBySensorPK(int SensorPK) {
			// Rows come back newest first by Creation; a sensor with no calibrations yields an
			// empty list, not null.
			string query = string.Format("Select * from Calibrations where SensorPK = {0} order by Creation desc", SensorPK);
			try {
				return this.GetListByQuery(query);
			}
			catch (Exception ex) {
				throw ex;
			}
		}

		public Calibration GetLastCreatedBySensorPK(int SensorPK) {
			// TOP 1 with Creation descending selects the most recently created calibration;
			// GetByQuery returns null when the sensor has none.
			string query = string.Format("Select top 1 * from Calibrations " +
				                                                "where SensorPK = {0} " +
                                								"order by Creation desc", SensorPK);
			try {
				return this.GetByQuery(query);
			}catch(Exception ex) {
				throw ex;
			}
		}

		/// <summary>
		/// Only Release, Expiry and the coefficient arrays are compared; Uncertainty and Xvalues do
		/// not affect the result.
		/// </summary>
		public bool Equal(Calibration A, Calibration B) {
			if(A.Release != B.Release) {
				return false;
			}
			if(A.Expiry != B.Expiry) {
				return false;
			}
			if(A.Coefficients.Length != B.Coefficients.Length) {
				return false;
			}
			for(int i = 0; i < A.Coefficients.Length; i++) {
				// Coefficients are compared by ratio, so the tolerance is relative: A=2.0000001,
				// B=2 gives ratio 1.00000005, a difference of 5e-8, below 1e-7, so they count as
				// equal.
				if(B.Coefficients[i] != 0) {
					double ratio = A.Coefficients[i] / B.Coefficients[i];
					ratio = Math.Abs(ratio - 1);
					if(ratio > 0.0000001) {
						return false;
					}
				}
				else if(A.Coefficients[i] != 0) {
					return false;
				}
			}

			return true;
		}

		public int Add(Calibration calibration) {
            // InvariantCulture makes the doubles use '.' as the decimal separator whatever the
            // machine's culture is; Coefficients and Xvalues each need at least four elements or
            // indexing throws.
            string query =
				string.Format(CultureInfo.InvariantCulture, "INSERT INTO Calibrations (SensorPK, Release, Expiry, Creation, c0, c1, c2, c3, U, X1, X2, X3, X4) " +
					          "VALUES ('{0}', '{1}', '{2}', '{3}', '{4}', '{5}', '{6}', '{7}', '{8}', '{9}', '{10}', '{11}', '{12}');", 
					          calibration.SensorPK, 
					          SQLMethods.FormatSQL(calibration.Release), 
					          SQLMethods.FormatSQL(calibration.Expiry), 
					          SQLMethods.FormatSQL(calibration.Creation),
					          calibration.Coefficients[0], 
					          calibration.Coefficients[1], 
					          calibration.Coefficients[2], 
					          calibration.Coefficients[3],
					          calibration.Uncertainty,
					          calibration.Xvalues[0], calibration.Xvalues[1], calibration.Xvalues[2], calibration.Xvalues[3]);
			// Running SCOPE_IDENTITY in the same batch returns the identity generated by this
			// insert.
			query = query + "SELECT SCOPE_IDENTITY();";
			SqlConnection myConnection = new SqlConnection(Alveren.Feanor.Biz.Properties.Settings.Default.FeanorConnStr);

			// Open database connection before execution
			myConnection.Open();
			try {
				SqlCommand myCommand = new SqlCommand(query, myConnection);
                // ExecuteScalar returns the identity as a non-integer numeric object, so it goes
                // through its string form to become an int.
                return int.Parse(myCommand.ExecuteScalar().ToString());
			}
			catch (Exception ex) {
				throw ex;
			}
			finally {
				myConnection.Close();
			}
		}

		/// <summary>
		/// Only the first row is read; with no rows the method returns null.
		/// </summary>
		private Calibration GetByQuery(string query) {
			Calibration p = null;
			SqlConnection myConnection = new SqlConnection(Alveren.Feanor.Biz.Properties.Settings.Default.FeanorConnStr);
			SqlDataReader rdr = null;

			// Open the DB connection and run the SQL query
			try {
				myConnection.Open();
				SqlCommand myCommand = new SqlCommand(query, myConnection);
				rdr = myCommand.ExecuteReader();

				if(rdr.HasRows) {
					rdr.Read();
					p = this.FromSqlDataReader(rdr);
                }
				rdr.Close();
			}
			catch (Exception ex) {
				throw ex;
			}
			finally {
				myConnection.Close();
			}

			return p;
		}

		private List<Calibration> GetListByQuery(string query) {
			List<Calibration> list = new List<Calibration>();
			SqlConnection myConnection = new SqlConnection(Alveren.Feanor.Biz.Properties.Settings.Default.FeanorConnStr);
			SqlDataReader rdr = null;

			// Open the DB connection and run the SQL query
			try {
				myConnection.Open();
				SqlCommand myCommand = new SqlCommand(query, myConnection);
				rdr = myCommand.ExecuteReader();

				if(rdr.HasRows) {
					while(rdr.Read()) {
					    list.Add(this.FromSqlDataReader(rdr));
					}
				}
			}
			catch (Exception ex) {
				throw ex;
			}
			finally{
				if(rdr != null)
					rdr.Close();
				myConnection.Close();
			}

			return list;
		}

		/// <summary>
		/// Mapping depends on the column order of "Select *": 0 PK, 1 SensorPK, 2 to 4 the three
		/// dates, 5 to 8 the coefficients, 9 the uncertainty, 10 to 13 the x values, which matches
		/// the INSERT order in Add; GetFloat reads single-precision columns, widened here to
		/// double.
		/// </summary>
		private Calibration FromSqlDataReader(SqlDataReader myReader) {
			double[] coefficients = new double[4];
			double[] xvalues = new double[4];

			coefficients[0] = myReader.GetFloat(5);
			coefficients[1] = myReader.GetFloat(6);
			coefficients[2] = myReader.GetFloat(7);
			coefficients[3] = myReader.GetFloat(8);

			xvalues[0] = myReader.GetFloat(10);
			xvalues[1] = myReader.GetFloat(11);
			xvalues[2] = myReader.GetFloat(12);
			xvalues[3] = myReader.GetFloat(13);

			return new Calibration(myReader.GetInt32(0), 
								   myReader.GetInt32(1), 
								   myReader.GetDateTime(2), 
								   myReader.GetDateTime(3), 
								   myReader.GetDateTime(4), 
								   coefficients, 
								   myReader.GetFloat(9), 
								   xvalues);
		}

	}

}
