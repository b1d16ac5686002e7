/*
 * Reads and writes rows of the Projects table through plain SqlConnection calls, one connection
 * per call, all opened from the same FeanorConnStr setting. The public query methods each build a
 * SELECT string and hand it to GetByQuery or GetListByQuery, which map columns 0 to 10 by position
 * onto Project objects. Add and Modify share AddParameters, so both statements bind the same ten
 * named values. A Stop date before 2000-01-01 stands for "not stopped": the readers turn it into
 * null, and GetAllActive and GetAllFinished split projects on that same cutoff.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using Alveren.Feanor.Model;
using Alveren.Feanor.Biz.Properties;

namespace Alveren.Feanor.Biz
{
    /// <summary>
    /// manage projects in the system
    /// </summary>
    public class Projects
    {
        /// <summary>
        /// Projects' business manager's constructor
        /// </summary>
        public Projects()
        {

        }

        /// <summary>
        /// Returns the first matching row as a Project, or null when no row has this PK.
        /// </summary>
        public Project GetByPK(int Project_PK)
        {
            string query = string.Format("Select * from Projects where PK = {0}", Project_PK);

            try
            {
                return GetByQuery(query);
            }
            catch (Exception err)
            {
                throw err;
            }
        }

        public List<Project> GetAllActive()
        {
            // Active means the stored Stop date lies before the 2000-01-01 cutoff, the same value
            // the readers turn into a null Stop.
            string query = string.Format("Select * from Projects WHERE Stop < '2000-01-01' order by Project ASC");
            try
            {
                return GetListByQuery(query);
            }
            catch (Exception err)
            {
                throw err;
            }
        }

        public List<Project> GetAllFinished()
        {
            // Finished means a Stop date after the cutoff, so a project is either active or
            // finished, never both, unless Stop equals the cutoff exactly.
            string query = string.Format("Select * from Projects WHERE Stop > '2000-01-01' order by Project ASC");

            try
            {
                return GetListByQuery(query);
            }
            catch (Exception err)
            {
                throw err;
            }
        }

        public List<Project> GetAllFinishedLastMonth()
        {
            // The window uses the database server's clock through GETDATE(), not the local
            // machine's. For example, run on 15 March, it keeps Stop dates after 15 February at
            // the same time of day.
            string query = string.Format("SELECT * FROM Projects WHERE Stop > DATEADD(MONTH, -1, GETDATE()) ORDER BY Project ASC;");
            try
            {
                return GetListByQuery(query);
            }
            catch (Exception err)
            {
                throw err;
            }
        }

        public List<Project> GetAllFinishedLastWeek()
        {
            // Same as the monthly query, but the window reaches back seven days from the server's
            // current time.
            string query = string.Format("SELECT * FROM Projects WHERE Stop > DATEADD(WEEK, -1, GETDATE()) ORDER BY Project ASC;");
            try
            {
                return GetListByQuery(query);
            }
            catch (Exception err)
            {
                throw err;
            }
        }

        public List<Project> GetAll()
        {
            string query = string.Format("Select * from Projects order by Project ASC");
            try
            {
                return GetListByQuery(query);
            }
            catch (Exception err)
            {
                throw err;
            }
        }

        public List<Project> GetByMIDS(int Project)
        {
            // Matches on the Project column, which the readers map to ProjectID, not on PK, so
            // several rows can come back.
            string query = string.Format("Select * from Projects where Project = {0}", Project);

            try
            {
                return GetListByQuery(query);
            }
            catch (Exception err)
            {
                throw err;
            }
        }

        public int Add(Project p)
        {
            string sql = "INSERT INTO Projects ";
            sql += "(Chamber, Start, Stop, Project, ProjectDescription, SubProject, SubProjectDescription, Step, StepDescription, Customer)";
            sql += " VALUES ";
            sql += "(@Chamber, @Start, @Stop, @Project, @ProjectDescription, @SubProject, @SubProjectDescription, @Step, @StepDescription, @Customer); ";
            // Sending SCOPE_IDENTITY in the same batch returns the identity created by this
            // INSERT, rather than one made by another session.
            sql += "SELECT SCOPE_IDENTITY();";

            try
            {
                using (SqlConnection conn = new SqlConnection(Settings.Default.FeanorConnStr))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand(sql, conn);
                    AddParameters(cmd, p);
                    // ExecuteScalar returns the identity as a boxed decimal; going through
                    // ToString lets int.Parse read it, so 42 becomes "42" and then 42.
                    return int.Parse(cmd.ExecuteScalar().ToString());
                }
            }
            catch (Exception err)
            {
                throw err;
            }
        }

        public bool Modify(Project p)
        {
            string sql = "UPDATE Projects SET ";
            sql += "Chamber=@Chamber,";
            sql += "Start=@Start,";
            sql += "Stop=@Stop,";
            sql += "Project=@Project,";
            sql += "ProjectDescription=@ProjectDescription,";
            sql += "SubProject=@SubProject,";
            sql += "SubProjectDescription=@SubProjectDescription,";
            sql += "Step=@Step,";
            sql += "StepDescription=@StepDescription,";
            sql += "Customer=@Customer";
            // The row is chosen by p.PK, which is written into the text, while the ten column
            // values are bound as parameters.
            sql += string.Format(" WHERE PK={0};", p.PK);

            try
            {
                using (SqlConnection conn = new SqlConnection(Settings.Default.FeanorConnStr))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand(sql, conn);
                    AddParameters(cmd, p);
                    cmd.ExecuteNonQuery();
                    // Returns true whenever the statement runs without throwing, even if no row
                    // has this PK.
                    return true;
                }
            }
            catch (Exception err)
            {
                throw err;
            }
        }

        /// <summary>
        /// Both Add and Modify use these parameter names, so a column added to one statement also
        /// needs a parameter here.
        /// </summary>
        private static void AddParameters(SqlCommand cmd, Project p)
        {
            cmd.Parameters.AddWithValue("@Chamber", SqlValue(p.Chamber));
            // Dates are bound as invariant-culture strings such as "2021-03-05 14:07:09:250",
            // which SQL Server converts to the column's datetime type.
            cmd.Parameters.AddWithValue("@Start", SqlValue(p.Start.FormatSQL()));
            // A null Stop makes FormatSQL return null, and SqlValue turns that into an empty
            // string. SQL Server converts an empty string to 1900-01-01 in a datetime column,
            // which is below the 2000 cutoff, so the row reads back with a null Stop and counts as
            // active.
            cmd.Parameters.AddWithValue("@Stop", SqlValue(p.Stop.FormatSQL()));
            cmd.Parameters.AddWithValue("@Project", SqlValue(p.ProjectID));
            cmd.Parameters.AddWithValue("@ProjectDescription", SqlValue(p.ProjectDescription));
            cmd.Parameters.AddWithValue("@SubProject", SqlValue(p.SubProject));
            cmd.Parameters.AddWithValue("@SubProjectDescription", SqlValue(p.SubProjectDescription));
            cmd.Parameters.AddWithValue("@Step", SqlValue(p.Step));
            cmd.Parameters.AddWithValue("@StepDescription", SqlValue(p.StepDescription));
            cmd.Parameters.AddWithValue("@Customer", SqlValue(p.Customer));
        }

        /// <summary>
        /// Swaps null for an empty string. AddWithValue would otherwise get a null value and no
        /// parameter value would be sent.
        /// </summary>
        private static object SqlValue(object value)
        {
            return value ?? string.Empty;
        }

        /// <summary>
        /// Reads only the first row. Any further rows that the query returns are ignored.
        /// </summary>
        private Project GetByQuery(string query)
        {
            Project p = null;
            SqlDataReader dr = null;
            SqlConnection conn = new SqlConnection(Settings.Default.FeanorConnStr);
            try
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(query, conn);
                dr = cmd.ExecuteReader();
                if (dr.HasRows)
                {
                    dr.Read();
                    p = new Project();
                    // The ordinals depend on the column order returned by "Select *". A NULL in
                    // any column makes its Get call throw.
                    p.PK = dr.GetInt32(0);
                    p.Chamber = dr.GetInt32(1);
                    p.Start = dr.GetDateTime(2);
                    p.Stop = dr.GetDateTime(3);
                    p.ProjectID = dr.GetInt32(4);
                    p.ProjectDescription = dr.GetString(5);
                    p.SubProject = dr.GetInt32(6);
                    p.SubProjectDescription = dr.GetString(7);
                    p.Step = dr.GetInt32(8);
                    p.StepDescription = dr.GetString(9);
                    p.Customer = dr.GetString(10);
                    // A stored date before 2000-01-01 is read as "no stop date", which mirrors the
                    // empty-string write in AddParameters.
                    if (p.Stop < new DateTime(2000, 1, 1))
                        p.Stop = null;
                }
            }
            catch (Exception err)
            {
                throw err;
            }
            finally
            {
                // The reader is closed before the connection, and is null only when Open or
                // ExecuteReader failed before it was assigned.
                if (dr != null)
                    dr.Close();
                conn.Close();
            }
            return p;
        }

        private List<Project> GetListByQuery(string query)
        {
            // When the query matches nothing, the caller gets this empty list, not null.
            List<Project> lp = new List<Project>();
            Project p;
            SqlDataReader dr = null;
            SqlConnection conn = new SqlConnection(Settings.Default.FeanorConnStr);
            try
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(query, conn);
                dr = cmd.ExecuteReader();
                if (dr.HasRows)
                {
                    while (dr.Read())
                    {
                        p = new Project();
                        p.PK = dr.GetInt32(0);
                        p.Chamber = dr.GetInt32(1);
                        p.Start = dr.GetDateTime(2);
                        p.Stop = dr.GetDateTime(3);
                        p.ProjectID = dr.GetInt32(4);
                        p.ProjectDescription = dr.GetString(5);
                        p.SubProject = dr.GetInt32(6);
                        p.SubProjectDescription = dr.GetString(7);
                        p.Step = dr.GetInt32(8);
                        p.StepDescription = dr.GetString(9);
                        p.Customer = dr.GetString(10);
                        // Applies the same pre-2000 rule as GetByQuery, so both readers report a
                        // missing Stop in the same way.
                        if (p.Stop < new DateTime(2000, 1, 1))
                            p.Stop = null;
                        lp.Add(p);
                    }
                }
            }
            catch (Exception err)
            {
                throw err;
            }
            finally
            {
                if (dr != null)
                    dr.Close();
                conn.Close();
            }
            return lp;
        }
    } // End Class
} // End namespace
