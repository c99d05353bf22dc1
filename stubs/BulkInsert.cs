// Stand-in for the EntityFramework.BulkInsert-ef6 package, which the registry does not serve: it hands the rows to EF itself.
using System.Collections.Generic;
using System.Data.Entity;

namespace EntityFramework.BulkInsert.Extensions
{
    public class BulkInsertOptions
    {
        public bool EnableStreaming { get; set; }
        public int BatchSize { get; set; }
    }
    public static class BulkInsertExtension
    {
        public static void BulkInsert<T>(this DbContext context, IEnumerable<T> entities) where T : class
        {
            context.Set<T>().AddRange(entities);
            context.SaveChanges();
        }
    }
}
