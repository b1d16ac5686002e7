// Uses Alveren.Feanor.Biz against the FEANOR database that App.config names: writes a chamber with
// two sensors, a calibration, a running project and a few readings, and prints what it reads back.
using System;
using System.Collections.Generic;
using Alveren.Feanor.Biz;
using Alveren.Feanor.Model;

// The argument 30 is passed as is; the tests show that 10 gives true and 0 gives false against a
// running database. Exit code 1 means nothing below was written.
if (!SQLMethods.DatabaseOnline(30))
{
    Console.WriteLine("The FEANOR database is not online.");
    return 1;
}
Chambers chambers = new Chambers();
Sensors sensors = new Sensors();
Calibrations calibrations = new Calibrations();
Projects projects = new Projects();
Results results = new Results();
DateTime now = DateTime.Now;

// The chamber number is drawn from 100 to 999 (Next(900) gives 0 to 899), so repeated runs usually
// write a chamber of their own.
int mids = 100 + new Random().Next(900);
// Add returns the new primary key, which the sensors below take as their ChamberPK.
int chamberPK = chambers.Add(new Chamber(0, mids, "Climate chamber", 60, "10.0.0.0/24", (ServerType)1, true, true, true));
int temperaturePK = sensors.Add(new Sensor(0, 1, chamberPK, "Temperature", (SensorType)1, true, true));
int humidityPK = sensors.Add(new Sensor(0, 2, chamberPK, "Humidity", (SensorType)2, true, false));
int calibrationPK = calibrations.Add(new Calibration(0, temperaturePK, now.AddDays(-1), now.AddYears(1), now,
    new double[] { 0.1, 1.001, 0, 0 }, 0.05, new double[] { -20, 0, 20, 40 }));
// Chamber holds the MIDS number, not chamberPK, and a null Stop keeps the project listed by
// GetAllActive below.
int projectPK = projects.Add(new Project { Chamber = mids, Start = now.AddHours(-1), Stop = null, ProjectID = 4711,
    ProjectDescription = "Ageing test", SubProject = 1, SubProjectDescription = "Cycle", Step = 1,
    StepDescription = "25 degrees", Customer = "Example customer" });
List<Result> readings = new List<Result>();
// The loop runs for minute 30, 20 and 10, so it writes three pairs. For example, at minute 30 the
// temperature is 25 - 0.3 = 24.70 and the humidity is 60 + 3 = 63.
for (int minute = 30; minute > 0; minute -= 10)
{
    readings.Add(new Result(0, temperaturePK, 25 - minute / 100.0, now.AddMinutes(-minute), calibrationPK));
    // The humidity sensor was added with ApplyCalibration false, so its readings carry calibration
    // PK 0.
    readings.Add(new Result(0, humidityPK, 60 + minute / 10.0, now.AddMinutes(-minute), 0));
}
results.Add(readings);
// The first two readings, the temperature and humidity from 30 minutes ago, are also written
// through AddOudeHal.
results.AddOudeHal(readings.GetRange(0, 2));

foreach (Chamber c in chambers.GetAllActive())
    Console.WriteLine("Active chamber {0}: {1}", c.MIDS, c.Description);
foreach (Sensor s in sensors.GetActiveByChamber(chamberPK))
    Console.WriteLine("Active sensor {0}: {1}", s.ID, s.Description);
// This calibration was added just above; the tests show that a sensor without one gives null here.
Calibration last = calibrations.GetLastCreatedBySensorPK(temperaturePK);
Console.WriteLine("Last calibration of the temperature sensor: c0={0} c1={1}, expires {2:yyyy-MM-dd}", last.Coefficients[0], last.Coefficients[1], last.Expiry);
foreach (Project p in projects.GetAllActive())
    Console.WriteLine("Active project {0}: {1}, chamber {2}, started {3:HH:mm}", p.ProjectID, p.ProjectDescription, p.Chamber, p.Start);
Print("Readings of the project", results.GetByProject(projects.GetByPK(projectPK)));
Print("Temperature in the project's window", results.GetByProjectWindow(projectPK, temperaturePK));
Print("Temperature in the old hall", results.GetByProjectWindowOudeHal(projectPK, temperaturePK));
// The single reading is wrapped in a list so that Print can show it.
Print("Last humidity reading", new List<Result> { results.GetLastBySensorPK(humidityPK) });
return 0;

// Prints one line per reading, with the time to the second and the value to two decimals.
static void Print(string title, List<Result> list)
{
    Console.WriteLine(title + ":");
    foreach (Result r in list)
        Console.WriteLine("  {0:HH:mm:ss} sensor {1}: {2:0.00}", r.TimeStamp, r.SensorPK, r.Value);
}
