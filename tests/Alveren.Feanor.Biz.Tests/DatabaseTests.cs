using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using Alveren.Feanor.Biz;
using Alveren.Feanor.Model;
using Xunit;

namespace Alveren.Feanor.Biz.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in on sql/Feanor.sql, at the port of the connection string in
    /// the test host's configuration, once for all the database tests.
    /// </summary>
    public class StandInFixture
    {
        public StandInFixture()
        {
            string connection = ConfigurationManager.ConnectionStrings["Alveren.Feanor.Biz.Properties.Settings.FeanorConnStr"].ConnectionString;
            string dataSource = connection.Split(';').First(part => part.Trim().StartsWith("Data Source"));
            // Feanor.sql is read from the test output directory, not from the sql folder.
            Alveren.Feanor.StandIn.Program.Start(int.Parse(dataSource.Split(',').Last()), Path.Combine(AppContext.BaseDirectory, "Feanor.sql"));
        }
    }

    /// <summary>
    /// Tests of what the library does in the FEANOR database, through its own classes. Every test
    /// uses chamber numbers of its own, as they share one database.
    /// </summary>
    public class DatabaseTests : IClassFixture<StandInFixture>
    {
        // The datetime type keeps a 300th of a second; whole seconds read back the same.
        static readonly DateTime Now = new DateTime(DateTime.Now.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond);

        /// <summary>
        /// Only the chamber, the project number and the window vary between projects; the text
        /// fields and numbers are fixed so tests can compare them.
        /// </summary>
        static Project Project(int chamber, int number, DateTime start, DateTime? stop)
        {
            return new Project { Chamber = chamber, Start = start, Stop = stop, ProjectID = number, ProjectDescription = "P",
                                 SubProject = 1, SubProjectDescription = "S", Step = 2, StepDescription = "Step", Customer = "C" };
        }

        [Fact]
        public void ChambersAreAddedReadModifiedAndDeletedOnlyByDeactivating()
        {
            Chambers chambers = new Chambers();
            int pk = chambers.Add(new Chamber(0, 101, "Chamber", 60, "Net", (ServerType)2, true, false, true));
            Chamber chamber = chambers.GetByPK(pk);
            // The tuples compare every field in one assertion. The server type 2 is only a number,
            // since ServerType declares no members.
            Assert.Equal((101, "Chamber", 60, "Net", (ServerType)2, true, false, true),
                         (chamber.MIDS, chamber.Description, chamber.Interval, chamber.Network, chamber.ServerType, chamber.Active, chamber.RS485, chamber.Humidity));
            Assert.Equal(pk, chambers.GetByMIDS(101).PK);
            Assert.True(chambers.Modify(new Chamber(pk, 101, "Renamed", 30, "Net", (ServerType)2, true, true, false)));
            Chamber modified = chambers.GetByPK(pk);
            Assert.Equal(("Renamed", 30, true, false), (modified.Description, modified.Interval, modified.RS485, modified.Humidity));
            Assert.Contains(chambers.GetAllActive(), c => c.PK == pk);

            // Delete keeps the row. Afterwards the chamber drops out of GetAllActive but stays in
            // GetAll with Active false, and Exists still finds it.
            Assert.True(chambers.Delete(chamber));
            Assert.DoesNotContain(chambers.GetAllActive(), c => c.PK == pk);
            Assert.Contains(chambers.GetAll(), c => c.PK == pk && !c.Active);
            Assert.True(chambers.Exists(chamber));
            // PK -1 with the same MIDS 101 is not found, so matching MIDS alone is not enough for
            // Exists.
            Assert.False(chambers.Exists(new Chamber(-1, 101, "", 0, "", 0, true, false, false)));
        }

        [Fact]
        public void SensorsAreAddedReadModifiedAndDeletedOnlyByDisabling()
        {
            Sensors sensors = new Sensors();
            // 201 is used only as a ChamberPK value; this test adds no chamber with that key.
            int pk = sensors.Add(new Sensor(0, 7, 201, "Temperature", (SensorType)3, true, true));
            Sensor sensor = sensors.GetByPK(pk);
            Assert.Equal((7, 201, "Temperature", (SensorType)3, true, true),
                         (sensor.ID, sensor.ChamberPK, sensor.Description, sensor.Type, sensor.Enabled, sensor.ApplyCalibration));
            Assert.Equal(pk, sensors.GetByID(7, 201).PK);
            Assert.True(sensors.Modify(new Sensor(pk, 7, 201, "Renamed", (SensorType)3, true, false)));
            Assert.Equal("Renamed", sensors.GetByPK(pk).Description);
            // Modify of a PK that does not exist returns false rather than throwing.
            Assert.False(sensors.Modify(new Sensor(-1, 7, 201, "Unknown", (SensorType)3, true, false)));
            Assert.Equal(new[] { pk }, sensors.GetActiveByChamber(201).Select(s => s.PK));
            Assert.Contains(sensors.GetAllActive(), s => s.PK == pk);

            Assert.True(sensors.Delete(sensor));
            Assert.Empty(sensors.GetActiveByChamber(201));
            Assert.DoesNotContain(sensors.GetAllActive(), s => s.PK == pk);
            // After Delete, GetByChamber still lists the disabled sensor, while GetActiveByChamber
            // is empty.
            Assert.Equal(new[] { pk }, sensors.GetByChamber(201).Select(s => s.PK));
            Assert.Contains(sensors.GetAll(), s => s.PK == pk && !s.Enabled);
            Assert.True(sensors.Exists(sensor));
        }

        [Fact]
        public void CalibrationsReadBackEqualAndTheNewestComesFirst()
        {
            Calibrations calibrations = new Calibrations();
            // The older calibration was created two days ago and the newer one now. The
            // coefficient 3e-5 checks that a small value survives the round trip.
            Calibration older = new Calibration(0, 301, Now.AddDays(-1), Now.AddYears(1), Now.AddDays(-2), new double[] { 0.1, 1.001, 0, 3e-5 }, 0.05, new double[] { -20, 0, 20, 40 });
            Calibration newer = new Calibration(0, 301, Now, Now.AddYears(1), Now, new double[] { 0.2, 1, 0, 0 }, 0.05, new double[] { -20, 0, 20, 40 });
            int olderPK = calibrations.Add(older);
            int newerPK = calibrations.Add(newer);
            // This calibration of sensor 302 has the latest creation date. If
            // GetLastCreatedBySensorPK ignored the sensor, it would return this one instead of
            // newerPK.
            calibrations.Add(new Calibration(0, 302, Now, Now, Now.AddDays(1), new double[] { 1, 1, 1, 1 }, 0, new double[] { 1, 1, 1, 1 }));

            Calibration read = calibrations.GetByPK(olderPK);
            Assert.True(calibrations.Equal(older, read));
            // Uncertainty and the last X value are compared as float, so a value kept at single
            // precision still matches.
            Assert.Equal((301, Now.AddDays(-2), 0.05f, 40f), (read.SensorPK, read.Creation, (float)read.Uncertainty, (float)read.Xvalues[3]));
            // Calibrations of a sensor come newest-created first: newerPK (now) before olderPK
            // (two days ago).
            Assert.Equal(new[] { newerPK, olderPK }, calibrations.GetBySensorPK(301).Select(c => c.PK));
            Assert.Equal(newerPK, calibrations.GetLastCreatedBySensorPK(301).PK);
            Assert.Null(calibrations.GetLastCreatedBySensorPK(-1));

            // A decimal comma and a dot between hours and minutes in the caller's culture change nothing stored.
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("da-DK");
            // Adds a copy of older and reads it back while the culture is Danish; the finally
            // block puts the culture back for the tests that follow.
            try { Assert.True(calibrations.Equal(older, calibrations.GetByPK(calibrations.Add(older)))); }
            finally { CultureInfo.CurrentCulture = culture; }
        }

        [Fact]
        public void ProjectsRunningAndFinishedAreListedByTheirStop()
        {
            Projects projects = new Projects();
            // The three projects are one running (null Stop), one stopped yesterday and one
            // stopped two months ago.
            int running = projects.Add(Project(401, 40101, Now.AddDays(-3), null));
            int yesterday = projects.Add(Project(401, 40102, Now.AddDays(-9), Now.AddDays(-1)));
            int twoMonthsAgo = projects.Add(Project(401, 40103, Now.AddMonths(-3), Now.AddMonths(-2)));

            Project project = projects.GetByPK(running);
            Assert.Equal((401, Now.AddDays(-3), null, 40101, "P", 1, "S", 2, "Step", "C"),
                         (project.Chamber, project.Start, project.Stop, project.ProjectID, project.ProjectDescription, project.SubProject,
                          project.SubProjectDescription, project.Step, project.StepDescription, project.Customer));
            // GetByMIDS is called with the project number 40102, and exactly one project comes
            // back, the one stopped yesterday.
            Assert.Equal(Now.AddDays(-1), projects.GetByMIDS(40102).Single().Stop);
            Assert.Contains(projects.GetAll(), p => p.PK == twoMonthsAgo);
            Assert.Contains(projects.GetAllActive(), p => p.PK == running);
            Assert.DoesNotContain(projects.GetAllActive(), p => p.PK == yesterday);
            Assert.DoesNotContain(projects.GetAllFinished(), p => p.PK == running);
            Assert.Contains(projects.GetAllFinished(), p => p.PK == twoMonthsAgo);
            // Both the last-week and the last-month lists hold the project stopped a day ago. They
            // leave out the one stopped two months ago and the one still running.
            foreach (List<Project> recent in new[] { projects.GetAllFinishedLastWeek(), projects.GetAllFinishedLastMonth() })
            {
                Assert.Contains(recent, p => p.PK == yesterday);
                Assert.DoesNotContain(recent, p => p.PK == twoMonthsAgo || p.PK == running);
            }

            // Setting Stop on the read object and saving it with Modify takes the project out of
            // GetAllActive.
            project.Stop = Now;
            Assert.True(projects.Modify(project));
            Assert.Equal(Now, projects.GetByPK(running).Stop);
            Assert.DoesNotContain(projects.GetAllActive(), p => p.PK == running);
        }

        [Fact]
        public void ResultsAreStoredAndTheLastOneFoundWithAndWithoutTheLimitedSearch()
        {
            Results results = new Results();
            // Sensor 501 has readings one and two hours old; sensor 502 has readings two and three
            // days old.
            results.Add(new List<Result> { new Result(0, 501, 20.5, Now.AddHours(-2), 9), new Result(0, 501, 21.25, Now.AddHours(-1), 9),
                                           new Result(0, 502, 1, Now.AddDays(-2), 0), new Result(0, 502, 2, Now.AddDays(-3), 0) });

            // With the second argument true, sensor 501's reading of an hour ago is found, but
            // sensor 502's two-day-old one is not (null below). Without the argument, 502's newest
            // reading is found. So the limited search reaches back more than an hour and less than
            // two days.
            Result last = results.GetLastBySensorPK(501, true);
            Assert.Equal((501, 21.25, Now.AddHours(-1), 9), (last.SensorPK, last.Value, last.TimeStamp, last.CalibrationPK));
            Assert.Equal(Now.AddHours(-1), results.GetByPK(last.PK).TimeStamp);
            Assert.True(results.Exists(last));
            Assert.False(results.Exists(new Result(-1, 0, 0, Now, 0)));
            Assert.Null(results.GetLastBySensorPK(502, true));
            Assert.Equal(Now.AddDays(-2), results.GetLastBySensorPK(502).TimeStamp);

            // With the database unreachable, the caller gets the connection's own error.
            ApplicationSettingsBase settings = (ApplicationSettingsBase)typeof(Results).Assembly
                .GetType("Alveren.Feanor.Biz.Properties.Settings").GetProperty("Default").GetValue(null);
            object connection = settings["FeanorConnStr"];
            settings["FeanorConnStr"] = "Data Source=tcp:127.0.0.1,1; timeout=1";
            try
            {
                // The SqlException reaches the caller; it is not turned into null or false.
                Assert.Throws<SqlException>(() => results.GetByPK(last.PK));
                Assert.Throws<SqlException>(() => results.GetLastBySensorPK(501));
            }
            finally { settings["FeanorConnStr"] = connection; }
        }

        [Fact]
        public void ResultsOfAProjectAreThoseOfItsChamberWithinItsWindow()
        {
            Chambers chambers = new Chambers();
            Sensors sensors = new Sensors();
            Results results = new Results();
            int chamber = chambers.Add(new Chamber(0, 601, "In", 60, "", 0, true, false, false));
            int other = chambers.Add(new Chamber(0, 602, "Other", 60, "", 0, true, false, false));
            int a = sensors.Add(new Sensor(0, 1, chamber, "A", 0, true, true));
            int b = sensors.Add(new Sensor(0, 2, chamber, "B", 0, true, true));
            int c = sensors.Add(new Sensor(0, 1, other, "C", 0, true, true));
            int finished = new Projects().Add(Project(601, 60101, Now.AddDays(-10), Now.AddDays(-5)));
            int running = new Projects().Add(Project(601, 60102, Now.AddDays(-2), null));
            // Sensors a, b and c each get five readings, one hour before days -11, -7, -6, -1 and
            // 0, and each reading's value is its day. That makes 15 readings.
            List<Result> readings = new[] { a, b, c }.SelectMany(sensor => new[] { -11, -7, -6, -1, 0 }.Select(day =>
                new Result(0, sensor, day, Now.AddDays(day).AddHours(-1), 0))).ToList();
            results.Add(readings);
            // Only the three readings with value -6, one per sensor, are copied through
            // AddOudeHal.
            results.AddOudeHal(readings.Where(r => r.Value == -6).ToList());

            // The finished project runs from day -10 to day -5, so only the readings of days -7
            // and -6 fall inside it. Sensor c belongs to the other chamber and is left out, which
            // leaves -7, -7, -6, -6 from sensors a and b.
            List<Result> inWindow = results.GetByProject(new Projects().GetByPK(finished));
            Assert.Equal(new[] { -7.0, -7, -6, -6 }, inWindow.Select(r => r.Value));
            // Readings of a and b share timestamps, so the sensor keys are compared after sorting.
            Assert.Equal(new[] { a, b, a, b }.OrderBy(s => s), inWindow.Select(r => r.SensorPK).OrderBy(s => s));
            Assert.Equal(new[] { -7.0, -6 }, results.GetByProjectWindow(finished, a).Select(r => r.Value));
            // The running project starts two days ago and has no stop, so the readings of day -1
            // and of an hour ago both count.
            Assert.Equal(new[] { -1.0, 0 }, results.GetByProjectWindow(running, b).Select(r => r.Value));
            // The old-hall table holds only the -6 readings, so a's window there gives just -6.
            Assert.Equal(new[] { -6.0 }, results.GetByProjectWindowOudeHal(finished, a).Select(r => r.Value));
        }

        [Fact]
        public void DatabaseOnlineIsTrueWhenChambersAnswersAndFalseWithNoTime()
        {
            Assert.True(SQLMethods.DatabaseOnline(10));
            Assert.False(SQLMethods.DatabaseOnline(0));
        }
    }
}
