/*
 * Entity row pairing an IP address with a visitor ID.
 */
namespace EFVisitorPull
{
    public partial class IP
    {
        public string IPAddress { get; set; }
        public string VisitorID { get; set; }
    }
}
