/*
 * Checks against a live database that eRICmodule's result properties and the my_SQL calls change
 * the eric4_module table as expected. Each test first deletes and recreates the rows it uses, by
 * SN from 9001 to 9104, so reruns start from the same state. It then reads columns back with Query
 * and GetValue(column, row).
 */
using System;
using System.Configuration;
using System.Globalization;
using System.IO.Ports;
using System.Threading;
using Xunit;

// Against the MariaDB that start-db.sh starts, with the schema src/er_programmer.sql.
public class DatabaseJobTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test opens its own connection with the
    /// DatabaseUser and DatabasePassword app settings, and Dispose releases it.
    /// </summary>
    private readonly my_SQL.my_SQL Logger = new my_SQL.my_SQL("db.example", "3307", ConfigurationManager.AppSettings["DatabaseUser"],
        ConfigurationManager.AppSettings["DatabasePassword"], "er_programmer");

    public void Dispose()
    {
        Logger.Dispose();
    }

    private eRICmodule ModuleWithRow(uint serialNumber)
    {
        Logger.Delete("eric4_module", "SN = " + serialNumber);
        Logger.Insert("eric4_module", "SN", serialNumber.ToString(), false);
        // The port is never opened, since these tests use the database side alone.
        return new eRICmodule(new SerialPort(), 0) { SerialNumber = serialNumber };
    }

    private object Column(string column, uint serialNumber)
    {
        Logger.Query(column, "eric4_module", "SN = " + serialNumber, "");
        return Logger.GetValue(0, 0);
    }

    [Fact]
    public void UncalibratedFrequencySetsTheModulesRowAndTestDate()
    {
        eRICmodule module = ModuleWithRow(9001);
        module.UncalibratedFrequency = 868012345;
        Assert.Equal(868012345u, Convert.ToUInt32(Column("F_UNCAL", 9001)));
        // Only the date is compared, because the stored value also carries the time of day.
        Assert.Equal(DateTime.Today, ((DateTime)Column("Date_Last_Test", 9001)).Date);
    }

    // The figures reach the database as the same numbers where the decimal mark is a comma.
    [Theory]
    [InlineData("en-US")]
    [InlineData("de-DE")]
    public void PowerResultSetsThePower(string culture)
    {
        CultureInfo Before = Thread.CurrentThread.CurrentCulture;
        // Restored in finally so that the culture set here does not stay on the thread for later
        // tests.
        Thread.CurrentThread.CurrentCulture = new CultureInfo(culture);
        try
        {
            eRICmodule module = ModuleWithRow(9002);
            module.PowerResult = 10.5;
            Assert.Equal(10.5, Column("Power", 9002));
        }
        finally
        {
            Thread.CurrentThread.CurrentCulture = Before;
        }
    }

    [Fact]
    public void StorePowerResultsSetsTheFiguresAndLicenseKey()
    {
        eRICmodule module = ModuleWithRow(9003);
        module.LicenseKey = 987654;
        module.StorePowerResults(11.25, -40.5, -50.75);
        Logger.Query("Power, Harmonic2, Harmonic3, License", "eric4_module", "SN = 9003", "");
        // 987654u, not 987654: the value comes back boxed as uint, and a boxed int would not
        // compare equal to it.
        Assert.Equal(new object[] { 11.25, -40.5, -50.75, 987654u },
            new[] { Logger.GetValue(0, 0), Logger.GetValue(1, 0), Logger.GetValue(2, 0), Logger.GetValue(3, 0) });
    }

    [Fact]
    public void MySqlCallsChangeAndReadTheTable()
    {
        Logger.Delete("eric4_module", "SN >= 9101 AND SN <= 9104");
        Logger.Insert("eric4_module", "SN, Power", new[] { "9101", "1.5" }, false);
        Logger.Insert("eric4_module", "SN,Power", "9102,2.5", false);
        Logger.Update("eric4_module", "Power,Harmonic2", "3.5,-30", "SN = 9102");
        // 1 when 9103 is first added. The second Write with the same SN reports 2 and leaves Power
        // at 5.5, as the query below shows.
        Assert.Equal(1, Logger.Write(true, "eric4_module", "SN, Power", "9103, 4.5", ""));
        Assert.Equal(2, Logger.Write(false, "eric4_module", "SN, Power", "9103, 5.5", ""));
        Assert.Equal(1, Logger.Write(true, "eric4_module", "SN, Date_Last_Test", "9104," + Logger.DateTime(), ""));
        Logger.Delete("eric4_module", "SN = 9101");

        // With 9101 deleted, 9102, 9103 and 9104 remain, ordered by SN. Harmonic2 of 9103 was
        // never set, so it reads as DBNull.
        Logger.Query("SN, Power, Harmonic2", "eric4_module", "SN >= 9101 AND SN <= 9104", "SN");
        Assert.Equal(3, Logger.RowCount);
        Assert.Equal(new object[] { 9102u, 3.5, -30.0, 9103u, 5.5, DBNull.Value },
            new[] { Logger.GetValue(0, 0), Logger.GetValue(1, 0), Logger.GetValue(2, 0),
                Logger.GetValue(0, 1), Logger.GetValue(1, 1), Logger.GetValue(2, 1) });
        Assert.StartsWith(DateTime.Now.ToString("yyyy/MM/dd "), Logger.DateTime());
    }
}
