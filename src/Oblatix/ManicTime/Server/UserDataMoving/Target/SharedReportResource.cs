/*
 * Copies a SharedReport's ID, hash, name, tag combinations and billable filter type into a plain
 * settable resource through Create. TagCombinations is assigned by reference, so both objects
 * share one array.
 */
using Oblatix.ManicTime.Server.SharedReports;

namespace Oblatix.ManicTime.Server.UserDataMoving.Target
{
    public class SharedReportResource
    {
        public int Id { get; set; }

        public string Hash { get; set; }

        public string Name { get; set; }

        public string[] TagCombinations { get; set; }

        public int BillableFilterType { get; set; }

        public static SharedReportResource Create(SharedReport sharedReport)
        {
            return new SharedReportResource
                   {
                       Id = sharedReport.Id,
                       Hash = sharedReport.Hash,
                       Name = sharedReport.Name,
                       TagCombinations = sharedReport.TagCombinations,
                       BillableFilterType = sharedReport.BillableFilterType
                   };
        }
    }
}
