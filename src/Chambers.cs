/*
 * Gives SQL Server access to the Chambers table. Lookups by PK, by MIDS, and all or only active
 * chambers pass a query string to GetByQuery or GetListByQuery, and each of these opens its own
 * connection and builds Chamber objects from fixed column positions. Add and Modify use named
 * parameters and write null text fields as empty strings, so rows written here can be read back
 * with GetString. Delete does not remove a row; it clears Active and saves through Modify.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Alveren.Feanor.Model;


namespace Alveren.Feanor.Biz {
	
	public class Chambers {

		public Chamber GetByPK(int PK) {
			// Returns null when no chamber has this PK.
			string query = string.Format("Select * from Chambers where PK = {0}", PK);
			try {
				return this.GetByQuery(query);
			}
			catch (Exception ex) {
				throw ex;
			}
		}

		public Chamber GetByMIDS(int MIDS) {
			// With no ORDER BY, if several rows share a MIDS the one returned is whichever the
			// server yields first.
			string query = string.Format("Select * from Chambers where MIDS = {0}", MIDS);
			try {
				return this.GetByQuery(query);
			}
			catch (Exception ex) {
				throw ex;
			}
		}

		public List<Chamber> GetAllActive() {
			// Only rows with Active = 1, ordered by MIDS ascending; the result is empty rather
			// than null when none match.
			string query = "Select * from Chambers where Active = 1 ORDER by MIDS ASC";
			try {
				return this.GetListByQuery(query);
			}
			catch (Exception ex) {
				throw ex;
			}
		}

		public List<Chamber> GetAll() {
			string query = "Select * from Chambers ORDER by MIDS ASC";
			try {
				return this.GetListByQuery(query);
			}
			catch (Exception ex) {
				throw ex;
			}
		}

        /// <summary>
        /// Simply sets the chamber to non active, using Modify
        /// </summary>
		public bool Delete(Chamber chamber) {
			// Active is cleared on the caller's object before saving, so it stays false even if
			// Modify throws.
			try {
				chamber.Active = false;
				return this.Modify(chamber);
			}
			catch (Exception ex) {
				throw ex;
			}
		}

		public bool Exists(Chamber chamber) {
			try {
				
				// Existence is checked by a full read by PK, using a separate connection.
				return this.GetByPK(chamber.PK) != null;
			}
			catch (Exception ex) {
				throw ex;
			}
		}

		/// <summary>
		/// Overwrites every column except PK for the row whose PK matches; the affected-row count
		/// is not checked, so a PK that matches no row still returns true.
		/// </summary>
		public bool Modify(Chamber chamber) {
			string query = "UPDATE Chambers SET MIDS=@mids,"
			               + "Description=@description, Interval=@interval, "
			               + "Network=@network, ServerType=@servertype, "
			               + "Active=@active, RS485=@rs485, HumidityChamber=@humiditychamber "
			               + "WHERE PK=@pk;";


            SqlConnection myConnection = new SqlConnection(Alveren.Feanor.Biz.Properties.Settings.Default.FeanorConnStr);
            try {
                myConnection.Open();
                SqlCommand myCommand = new SqlCommand(query, myConnection);
                myCommand.Parameters.AddWithValue("@mids", chamber.MIDS);
                // Null Description and Network become empty strings, which keeps GetString from
                // meeting NULL when the row is read back.
                myCommand.Parameters.AddWithValue("@description", chamber.Description ?? string.Empty);
                myCommand.Parameters.AddWithValue("@interval", chamber.Interval);
                myCommand.Parameters.AddWithValue("@network", chamber.Network ?? string.Empty);
                // ServerType is stored as its integer value and cast back to ServerType on read.
                myCommand.Parameters.AddWithValue("@servertype", (int)chamber.ServerType);
                myCommand.Parameters.AddWithValue("@active", chamber.Active);
                myCommand.Parameters.AddWithValue("@rs485", chamber.RS485);
                myCommand.Parameters.AddWithValue("@humiditychamber", chamber.Humidity);
                myCommand.Parameters.AddWithValue("@pk", chamber.PK);
                myCommand.ExecuteNonQuery();
                return true;
            }catch(Exception ex) {
                throw ex;
            }
            finally {
                myConnection.Close();
            }
			
		}

        /// <summary>
        /// Adds a chamber to the database, returns PK if successful
        /// </summary>
		public int Add(Chamber chamber) {
			string query = "INSERT INTO Chambers (MIDS, Description, Interval, Network, ServerType, Active, RS485, HumidityChamber) " +
                           "VALUES (@mids, @description, @interval, @network, @servertype, @active, @rs485, @humiditychamber);";
            // SELECT SCOPE_IDENTITY() in the same batch returns the PK generated by this insert,
            // which ExecuteScalar hands back.
            query = query + "SELECT SCOPE_IDENTITY();";
            SqlConnection myConnection = new SqlConnection(Alveren.Feanor.Biz.Properties.Settings.Default.FeanorConnStr);
            try {
                myConnection.Open();
                SqlCommand myCommand = new SqlCommand(query, myConnection);
                myCommand.Parameters.AddWithValue("@mids", chamber.MIDS);
                myCommand.Parameters.AddWithValue("@description", chamber.Description ?? string.Empty);
                myCommand.Parameters.AddWithValue("@interval", chamber.Interval);
                myCommand.Parameters.AddWithValue("@network", chamber.Network ?? string.Empty);
                myCommand.Parameters.AddWithValue("@servertype", (int)chamber.ServerType);
                myCommand.Parameters.AddWithValue("@active", chamber.Active);
                myCommand.Parameters.AddWithValue("@rs485", chamber.RS485);
                myCommand.Parameters.AddWithValue("@humiditychamber", chamber.Humidity);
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
		/// Reads only the first row; returns null when nothing matches.
		/// </summary>
		private Chamber GetByQuery(string query) {
			Chamber c = null;
			SqlConnection myConnection = new SqlConnection(Alveren.Feanor.Biz.Properties.Settings.Default.FeanorConnStr);
			SqlDataReader rdr = null;

			try {
				myConnection.Open();
				SqlCommand myCommand = new SqlCommand(query, myConnection);
				rdr = myCommand.ExecuteReader();

				if(rdr.HasRows) {
					rdr.Read();
					// Column positions are fixed: PK, MIDS, Description, Interval, Network,
					// ServerType, then the Active, RS485 and HumidityChamber flags, the same order
					// as the INSERT column list.
					c = new Chamber(rdr.GetInt32(0), rdr.GetInt32(1), rdr.GetString(2), rdr.GetInt32(3), rdr.GetString(4), (ServerType) rdr.GetInt32(5), rdr.GetBoolean(6), rdr.GetBoolean(7), rdr.GetBoolean(8));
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

			return c;
		}
		
		private List<Chamber> GetListByQuery(string query)
		{
			// Each row is mapped with the same column positions as GetByQuery; no rows give an
			// empty list.
			List<Chamber> list = new List<Chamber>();
			SqlConnection myConnection = new SqlConnection(Alveren.Feanor.Biz.Properties.Settings.Default.FeanorConnStr);
			SqlDataReader rdr = null;
			
			try
			{
				myConnection.Open();
				SqlCommand myCommand = new SqlCommand(query, myConnection);
				rdr = myCommand.ExecuteReader();
				
				if(rdr.HasRows)
				{
					while(rdr.Read())
					{
						list.Add(new Chamber(rdr.GetInt32(0), rdr.GetInt32(1), rdr.GetString(2), 
						                    rdr.GetInt32(3), rdr.GetString(4), (ServerType)rdr.GetInt32(5),
						                    rdr.GetBoolean(6), rdr.GetBoolean(7), rdr.GetBoolean(8)));
					}
				}
				rdr.Close();
			}
			catch (Exception ex)
			{
				throw ex;
			}
			finally
			{
				myConnection.Close();
			}
			
			return list;
		}
		
	}
}
