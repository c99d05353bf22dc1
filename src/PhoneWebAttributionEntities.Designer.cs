namespace EFVisitorPull
{
    using System.Data.Entity;
    using System.Data.Entity.Infrastructure;
    
    public partial class PhoneWebAttributionEntities : DbContext
    {
        public PhoneWebAttributionEntities()
            : base("name=PhoneWebAttributionEntities")
        {
        }
    
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            throw new UnintentionalCodeFirstException();
        }
    
        public DbSet<IP> IPs { get; set; }
        public DbSet<VisitToVisitor> VisitToVisitors { get; set; }
        public DbSet<customerCode> customerCodes { get; set; }
        public DbSet<Visit> Visits { get; set; }
    }
}
