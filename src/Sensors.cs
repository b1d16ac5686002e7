/*
 * Gives SQL Server access to the Sensors table, with lookups by PK, by ID within a chamber, by
 * chamber, and for all or only enabled sensors. Every read formats a query and passes it to
 * GetByQuery or GetListByQuery, which map rows by fixed column positions into Sensor objects.
 * Modify first checks through Exists that the row is there, and Delete saves a sensor as disabled
 * through Modify rather than removing it. Add inserts one sensor and returns its new identity.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Alveren.Feanor.Model;

namespace Alveren.Feanor.Biz {

	public class Sensors {

		public List<Sensor> GetActiveByChamber(int chamberPK)
		{
			// Only enabled sensors of the chamber, ordered by ID; {0:0} on an int writes the plain
			// integer.
			string query = string.Format("Select * from Sensors where Enabled = 1 and ChamberPK = {0:0} order by ID", chamberPK);
			
			try {
				return this.GetListByQuery(query);
			}
			catch (Exception ex) {
				throw ex;
			}
		}
		
		/// <summary>
		/// Only Description, Enabled and ApplyCalibration take part; PK, ID, ChamberPK and Type are
		/// ignored.
		/// </summary>
		public bool Equal(Sensor A, Sensor B) {
            if (A.Description != B.Description)
            {
                return false;
            }
            if(A.Enabled != B.Enabled)
            {
               return false;
            }
            if (A.ApplyCalibration != B.ApplyCalibration)
            {
                return false;
            }

            return true;
        }

		public List<Sensor> GetByChamber(int chamberPK)
		{
			string query = string.Format("Select * from Sensors where ChamberPK = {0:0} order by ID asc", chamberPK);
			
			try {
				return this.GetListByQuery(query);
			}
			catch (Exception ex) {
				throw ex;
			}
		}
		
		public Sensor GetByPK(int PK){
			string query = string.Format("Select * from Sensors where PK = {0}", PK);
			
			try {
				return this.GetByQuery(query);
			}
			catch (Exception ex) {
				throw ex;
			}
		}
		
		public Sensor GetByID(int ID, int ChamberPK){
			// ID is matched together with ChamberPK, so the same ID can mean a different sensor in
			// each chamber; the first match is returned, or null.
			string query = string.Format("Select * from Sensors where ID = {0} AND ChamberPK = {1}", ID, ChamberPK);
			
			try {
				return this.GetByQuery(query);
			}
			catch (Exception ex) {
				throw ex;
			}
		}
		
		public List<Sensor> GetAllActive() {
			string query = "Select * from Sensors where Enabled = 1";
			
			try {
				return this.GetListByQuery(query);
			}
			catch (Exception ex) {
				throw ex;
			}
		}

		public List<Sensor> GetAll() {
			string query = "Select * from Sensors";

			try {
				return this.GetListByQuery(query);
			}
			catch (Exception ex) {
				throw ex;
			}
		}
		
		/// <summary>
		/// Enabled is cleared on the caller's object before Modify runs, and it stays false even
		/// when Modify returns false because the row is missing.
		/// </summary>
		public bool Delete(Sensor sensor)
		{
			try {
				sensor.Enabled = false;
				return this.Modify(sensor);
			}
			catch (Exception ex) {
				throw ex;
			}
		}
		
		public bool Exists(Sensor sensor) {
			try {
				return this.GetByPK(sensor.PK) != null;
			}
			catch (Exception ex) {
				throw ex;
			}
		}
		
		/// <summary>
		/// Unlike Chambers.Modify, a missing PK makes this return false before any UPDATE runs; the
		/// check and the update use separate connections.
		/// </summary>
		public bool Modify(Sensor sensor) {
			
			// First lets make sure this exists
			try {
				if(!this.Exists(sensor))
					return false;
			}
			catch (Exception ex) {
				throw ex;
			}
			
			string query = "UPDATE Sensors SET ID=@id, ChamberPK=@chamberpk, Description=@description, Type=@type, " +
			               "Enabled=@enabled, ApplyCalibration=@applycalibration " +
			               "WHERE PK=@pk;";

			SqlConnection myConnection = new SqlConnection(Alveren.Feanor.Biz.Properties.Settings.Default.FeanorConnStr);
			try {
				myConnection.Open();
				SqlCommand myCommand = new SqlCommand(query, myConnection);
				myCommand.Parameters.AddWithValue("@id", sensor.ID);
				myCommand.Parameters.AddWithValue("@chamberpk", sensor.ChamberPK);
				// A null Description becomes an empty string, so the column read by GetString is
				// never NULL for rows written here.
				myCommand.Parameters.AddWithValue("@description", sensor.Description ?? string.Empty);
				myCommand.Parameters.AddWithValue("@type", (int)sensor.Type);
				myCommand.Parameters.AddWithValue("@enabled", sensor.Enabled);
				myCommand.Parameters.AddWithValue("@applycalibration", sensor.ApplyCalibration);
				myCommand.Parameters.AddWithValue("@pk", sensor.PK);
				myCommand.ExecuteNonQuery();
				return true;
			}
			catch (Exception ex) {
				throw ex;
			}
			finally {
				myConnection.Close();
			}
		}

		public int Add(Sensor sensor) {
			string query = "INSERT INTO Sensors (ID, ChamberPK, Description, Type, Enabled, ApplyCalibration) " +
			               "VALUES (@id, @chamberpk, @description, @type, @enabled, @applycalibration);";
			// Appending SELECT SCOPE_IDENTITY() returns the identity of this insert in the same
			// batch, which is parsed into the new PK.
			query = query + "SELECT SCOPE_IDENTITY();";
			SqlConnection myConnection = new SqlConnection(Alveren.Feanor.Biz.Properties.Settings.Default.FeanorConnStr);

			// Open database connection before execution
			myConnection.Open();
			try {
				SqlCommand myCommand = new SqlCommand(query, myConnection);
				myCommand.Parameters.AddWithValue("@id", sensor.ID);
				myCommand.Parameters.AddWithValue("@chamberpk", sensor.ChamberPK);
				myCommand.Parameters.AddWithValue("@description", sensor.Description ?? string.Empty);
				myCommand.Parameters.AddWithValue("@type", (int)sensor.Type);
				myCommand.Parameters.AddWithValue("@enabled", sensor.Enabled);
				myCommand.Parameters.AddWithValue("@applycalibration", sensor.ApplyCalibration);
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
		/// Reads only the first row and returns null when none match.
		/// </summary>
		private Sensor GetByQuery(string query) {
			Sensor s = null;
			SqlConnection myConnection = new SqlConnection(Alveren.Feanor.Biz.Properties.Settings.Default.FeanorConnStr);
			SqlDataReader rdr = null;
			
			// Open the DB connection and run the SQL query
			try {
				myConnection.Open();
				SqlCommand myCommand = new SqlCommand(query, myConnection);
				rdr = myCommand.ExecuteReader();
				
				if(rdr.HasRows) {
					rdr.Read();
					// Column positions: 0 PK, 1 ID, 2 ChamberPK, 3 Description, 4 Type as an
					// integer cast to SensorType, 5 Enabled, 6 ApplyCalibration, the same order as
					// the INSERT column list.
					s = new Sensor(rdr.GetInt32(0), rdr.GetInt32(1), rdr.GetInt32(2), rdr.GetString(3), (SensorType)rdr.GetInt32(4), rdr.GetBoolean(5),rdr.GetBoolean(6));
				}
				
                if(rdr != null)
				   rdr.Close();
			}
			catch (Exception ex) {
				throw ex;
			}
			finally {
				myConnection.Close();
			}
			
			return s;
		}
		
		/// <summary>
		/// Maps each row with the same column positions as GetByQuery; returns an empty list when
		/// nothing matches.
		/// </summary>
		private List<Sensor> GetListByQuery(string query) {
			List<Sensor> list = new List<Sensor>();
			SqlConnection myConnection = new SqlConnection(Alveren.Feanor.Biz.Properties.Settings.Default.FeanorConnStr);
			SqlDataReader rdr = null;
			
			// Open the DB connection and run the SQL query
			try {
				myConnection.Open();
				SqlCommand myCommand = new SqlCommand(query, myConnection);
				rdr = myCommand.ExecuteReader();
				
				if(rdr.HasRows) {
					while(rdr.Read()) {
					    list.Add(new Sensor(rdr.GetInt32(0), rdr.GetInt32(1), rdr.GetInt32(2), rdr.GetString(3), (SensorType)rdr.GetInt32(4), rdr.GetBoolean(5), rdr.GetBoolean(6)));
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
	}
}
