/*
 * Rebuilds the customerCodes table from recent visits. Distinct visits from the last 60 days are
 * read with raw SQL, reduced to SimpleVisit objects carrying email and customer code fields, and
 * grouped by VisitorRelationContainer. The table is then truncated and refilled by bulk insert
 * with the code-to-visitor pairs of visitors holding several codes. All of this runs in a loop of
 * at most five attempts, after the Azure execution strategy is registered.
 */
using EFVisitorPull;
using EntityFramework.BulkInsert.Extensions;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.SqlServer;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using VisitorRelationContainer;

namespace EFVisitorPull
{
    /// <summary>
    /// Row of the customerCodes table: customerCode1 holds the code text and visitorID the visitor
    /// it maps to.
    /// </summary>
    public class customerCode
    {
        public int ID { get; set; }
        public string customerCode1 { get; set; }
        public string visitorID { get; set; }

    }
    class Program
    {
        static void Main(string[] args)
        {
            // Runs before the first DbContext is created, since EF fixes its configuration once it
            // is first used.
            System.Data.Entity.DbConfiguration.SetConfiguration(new AzureConfig());
            int period = 100000;
            int retry = 0;
            string conn = "data source=warehouse-db.example;initial catalog=DataWarehouse;integrated security=True;MultipleActiveResultSets=True;App=EntityFramework";
            conn = System.Configuration.ConfigurationManager.ConnectionStrings["PhoneWebAttribution"].ConnectionString;

            //  main loop - needed to rerun in case of timeouts
            while (retry < 5)
            {
                // A failed attempt waits 5 seconds and reruns everything; the fifth failure
                // throws, and success leaves through the break.
                try
                {
                    List<DBVisit> visits;
                    using (DbContext db = new DbContext(conn))
                    {
                        // Zero turns off the command timeout, so the slow query is never cut off
                        // by the client.
                        db.Database.CommandTimeout = 0;
                        var start = DateTime.Today.AddDays(-60);
                        //  Takes a few minutes, fetches visits from last 60 days
                        var query = "Select distinct customerCode, ipAddress, customerEmail, siteID from Visits WHERE timeStamp > @start";

                        // SqlQuery results are not IQueryable, so the sort and the cap run in
                        // memory after all rows arrive. The cap shrinks by period on each retry:
                        // 3,200,000 rows on the first attempt, 2,800,000 on the fifth.
                        visits = db.Database.SqlQuery<DBVisit>(query, new SqlParameter("@start", start)).OrderByDescending(i => i.customerCode)
                            .Take(3200000 - period * retry).ToList();
                    }
                    Console.WriteLine(visits.Count + "visits fetched");
                    //  Transforms into simple visits, and the dictionary is the only needed part
                    List<VisitorRelationContainer.SimpleVisit> simpleVisits = visits.Select(i => new VisitorRelationContainer.SimpleVisit() { ipAddress = i.ipAddress, ID = i.ID, fieldVals = i.GetFieldSet(), SiteID = i.siteID }).ToList();

                    // The DBVisit rows are no longer needed once copied, so clearing the list lets
                    // them be collected before the container is built.
                    visits.Clear();
                    // Builds relation container. We only need the fieldMap by customer code
                    VisitorRelationContainer.VisitorRelationContainer relations = new VisitorRelationContainer.VisitorRelationContainer(simpleVisits);

                    Console.WriteLine("relations built");
                    var maxIPs = relations.visitorList.Max(i => i.Value.ipAddresses.Count);
                    using (DbContext db = new DbContext(conn))
                    {
                        db.Database.CommandTimeout = 0;
                        // Emptied before the insert, so a rerun after a later failure starts again
                        // from an empty table.
                        db.Database.ExecuteSqlCommand("truncate table customerCodes");
                    }
                    Console.WriteLine("table truncated");

                    //  Select GroupBy are rather expensive 
                    var exceptions =
                        relations.fieldToVisitorSet["customerCode"].Select(i => new customerCode { customerCode1 = i.Key, visitorID = i.Value }).GroupBy(i => i.visitorID).Where(i => i.Count() != 1);
                    var customerCodes = new List<customerCode>();
                    var singleCodeVisitors = customerCodes.GroupBy(i => i.visitorID).Where(i => i.Count() == 1).Count();
                    // The lazy exceptions query is enumerated here, before fieldToVisitorSet is
                    // cleared. GroupBy never yields an empty group, so "!= 1" keeps visitors with
                    // two or more codes: codes A and B on one visitor add both rows, and a single
                    // code adds none.
                    foreach (var group in exceptions)
                    {
                        customerCodes.AddRange(group);
                    }
                    // Rows reach the bulk insert sorted by code text.
                    customerCodes = customerCodes.OrderBy(i => i.customerCode1).ToList();
                    // memory should be cleared
                    relations.fieldToVisitorSet.Clear();
                    //  Use BulkInsert
                    using (PhoneWebAttributionEntities entity = new PhoneWebAttributionEntities())
                    {
                        // Validation and change detection are turned off so the large insert does
                        // no work per entity.
                        entity.Configuration.ValidateOnSaveEnabled = false;
                        entity.Configuration.AutoDetectChangesEnabled = false;
                        // The underlying ObjectContext is reached through the adapter to set its
                        // own timeout and container name for the bulk insert.
                        IObjectContextAdapter adapter = entity;
                        ObjectContext context = adapter.ObjectContext;
                        context.CommandTimeout = 0;
                        context.DefaultContainerName = "PhoneWebAttributionEntities";
                        BulkInsertOptions options = new BulkInsertOptions();
                        options.EnableStreaming = true;
                        options.BatchSize = 100000;
                        Console.WriteLine("BULK INSERT STARTED");
                        entity.BulkInsert<customerCode>(customerCodes);
                        entity.SaveChanges();

                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    retry++;
                    System.Threading.Thread.Sleep(5000);
                    if (!(retry < 5))
                    {
                        throw new Exception("All Retries Exhaused. Something went wrong.");
                    }
                    continue;
                }
                break;
            }

        }
    }
    class DBVisit
    {
        public int ID { get; set; }
        public string customerCode { get; set; }
        public string ipAddress { get; set; }
        public string customerEmail { get; set; }
        public string siteID { get; set; }

        /// <summary>
        /// Builds the field map for the relation container, copying both values as they are, nulls
        /// included.
        /// </summary>
        public Dictionary<string, string> GetFieldSet()
        {
            Dictionary<string, string> fieldSet = new Dictionary<string, string>();
            fieldSet["email"] = customerEmail;
            fieldSet["customerCode"] = customerCode;
            return fieldSet;
        }
    }
    /// <summary>
    /// Retries transient SqlClient failures up to five times, with each delay capped at 60 seconds.
    /// </summary>
    class AzureConfig : DbConfiguration
    {
        public AzureConfig()
        {
            SetExecutionStrategy("System.Data.SqlClient", () => new SqlAzureExecutionStrategy(5, TimeSpan.FromSeconds(60)));
        }
    }
}
