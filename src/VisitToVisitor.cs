/*
 * Entity row linking an integer visit ID to a visitor ID.
 */
namespace EFVisitorPull
{
    public partial class VisitToVisitor
    {
        public int VisitID { get; set; }
        public string VisitorID { get; set; }
    }
}
