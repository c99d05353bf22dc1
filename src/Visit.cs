/*
 * Entity for one row of the Visits table: campaign, channel, click and analytics tracking strings,
 * site, timestamp, referrer, IP address, customer code and email. The program's raw query reads
 * only four of these columns, filtered on timeStamp.
 */
namespace EFVisitorPull
{
    using System;
    
    public partial class Visit
    {
        public int ID { get; set; }
        public string customerCode { get; set; }
        public string omnitureTrackingCode { get; set; }
        public string marketingChannel { get; set; }
        public string kenshooProductID { get; set; }
        public string googleClickID { get; set; }
        public string googleAnalyticsSource { get; set; }
        public string googleAnalyticsCampaign { get; set; }
        public string googleAnalyticsMedium { get; set; }
        public string googleAnalyticsTerm { get; set; }
        public string siteID { get; set; }
        public System.DateTime timeStamp { get; set; }
        public string refererUrl { get; set; }
        public string kenshooID { get; set; }
        public string ipAddress { get; set; }
        public string breakpoint { get; set; }
        /// <summary>
        /// A nullable integer here, while IP and VisitToVisitor hold visitor IDs as strings.
        /// </summary>
        public Nullable<int> visitorID { get; set; }
        public string customerEmail { get; set; }
    }
}
