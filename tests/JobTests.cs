using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// Both tests run the built program against the SQL Server stand-in on port 1433, so they share a class and never run at once.
public class JobTests
{
    static void Execute(SqlConnection connection, string sql, params object[] values)
    {
        var command = new SqlCommand(sql, connection);
        for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i]);
        command.ExecuteNonQuery();
    }

    // Fills a fresh database with the visits (code, address, email, days old) and an old customerCodes row, runs
    // the program and returns its output and the customerCodes rows (code, visitor ID) in insert order.
    static (string output, List<string[]> rows) Pull(params (string, string, string, int)[] visits)
    {
        // Only the unused temporary path is kept; deleting the file lets the server script create
        // its database there.
        var file = Path.GetTempFileName();
        File.Delete(file);
        // Four levels up from the test build output is taken as the repository root that holds
        // stubs/.
        var root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        using var server = Process.Start("python3", $"{root}/stubs/sqlserver.py {file}");
        try
        {
            var connection = new SqlConnection("data source=127.0.0.1;user id=test;password=test;Pooling=false");
            // Retries every 200 ms while the server starts; once i reaches 50 the filter fails and
            // the SqlException propagates.
            for (int i = 0; ; i++)
                try { connection.Open(); break; } catch (SqlException) when (i < 50) { Thread.Sleep(200); }
            // The OLD row shows whether the program replaced the table or left it alone.
            Execute(connection, "insert into customerCodes(customerCode1, visitorID) values (@p0, @p1)", "OLD", "9");
            foreach (var (code, ip, email, age) in visits)
                Execute(connection, "insert into Visits(customerCode, ipAddress, customerEmail, siteID, timeStamp) values (@p0, @p1, @p2, @p3, @p4)",
                    code, ip, email, "1", DateTime.Now.AddDays(-age));
            var program = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "EFVisitorPull.dll")) { RedirectStandardOutput = true, RedirectStandardError = true });
            // Standard error is read only after standard output closes, so the two streams are
            // joined in that order.
            var output = program.StandardOutput.ReadToEnd() + program.StandardError.ReadToEnd();
            program.WaitForExit();
            var rows = new List<string[]>();
            using (var reader = new SqlCommand("select customerCode1, visitorID from customerCodes order by ID", connection).ExecuteReader())
                while (reader.Read()) rows.Add(new[] { reader.GetString(0), reader.GetString(1) });
            return (output, rows);
        }
        finally { server.Kill(); server.WaitForExit(); }
    }

    [Fact]
    public void ReplacesCustomerCodesWithTheCodesOfVisitorsOwningMoreThanOne()
    {
        // C1 and C2 share an address and C3 and C4 share an email. C5 is alone, and C6 is 61 days
        // old.
        var (output, rows) = Pull(("C2", "192.0.2.1", "b@example.com", 1), ("C1", "192.0.2.1", "a@example.com", 2),
            ("C3", "192.0.2.2", "s@example.com", 1), ("C4", "192.0.2.3", "s@example.com", 1),
            ("C5", "192.0.2.4", "c@example.com", 1), ("C6", "192.0.2.1", "a@example.com", 61));
        Assert.Contains("BULK INSERT STARTED", output);
        // C5 is absent because its visitor owns one code, and C6 because it is too old. The old
        // row is also gone.
        Assert.Equal(new[] { "C1", "C2", "C3", "C4" }, rows.Select(r => r[0]));
        Assert.Equal(rows[0][1], rows[1][1]);
        Assert.Equal(rows[2][1], rows[3][1]);
        Assert.NotEqual(rows[0][1], rows[2][1]);
    }

    [Fact]
    public void FailsAfterFiveTriesWithoutVisitsAndKeepsTheTable()
    {
        // The only visit is 61 days old, so the program reads none.
        var (output, rows) = Pull(("C1", "192.0.2.1", "a@example.com", 61));
        Assert.Contains("All Retries Exhaused", output);
        // Splitting on the message and subtracting one counts its occurrences, one per try.
        Assert.Equal(5, output.Split("Sequence contains no elements").Length - 1);
        Assert.Equal("OLD", Assert.Single(rows)[0]);
    }
}
