/*
 * Holds four counts of application instances, all instances and active ones, each both in total
 * and for the last period, as plain settable long properties that callers fill and read.
 */
using APICommon.Common;

namespace APICommon
{
    /// <summary>
    /// Summary counts used for the admin front end summary page.
    /// </summary>
    public class ApplicationSummaryStats
    {
        public long TotalNoOfAppInstances { get; set; }
        public long TotalNoOfActiveAppInstances { get; set; }
        public long NoOfAppInstancesLastPeriod { get; set; }
        public long NoOfActiveAppInstancesLastPeriod { get; set; }

        public ApplicationSummaryStats()
        {
            TotalNoOfAppInstances = 0;
            TotalNoOfActiveAppInstances = 0;
            NoOfAppInstancesLastPeriod = 0;
            NoOfActiveAppInstancesLastPeriod = 0;
        }

        /// <summary>
        /// Takes int arguments that widen to the long properties, so this constructor can only seed
        /// counts up to int.MaxValue; larger totals must be set through the properties.
        /// </summary>
        public ApplicationSummaryStats(int totalNoOfAppInstances, int totalNoOfActiveAppInstances, int noOfAppInstancesLastPeriod, int noOfActiveAppInstancesLastPeriod)
        {
            TotalNoOfAppInstances = totalNoOfAppInstances;
            TotalNoOfActiveAppInstances = totalNoOfActiveAppInstances;
            NoOfAppInstancesLastPeriod = noOfAppInstancesLastPeriod;
            NoOfActiveAppInstancesLastPeriod = noOfActiveAppInstancesLastPeriod;
        }
    }
}
