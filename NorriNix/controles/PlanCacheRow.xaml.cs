/*
 * Holds one cached plan entry and derives its cost figures from the plan's XML showplan.
 * CalculateCost must run after Plan is set, and it reads every RelOp element in document order.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using KankuruLL;

namespace NorriNix.controles
{
    public class PlanCacheRow
    {
        public string Query { get; set; }
        public string PlanType { get; set; }
        public string QueryType { get; set; }
        public long UseCount { get; set; }
        public decimal cpuCost { get; set; }
        public decimal ioCost { get; set; }
        public decimal EstimatedTotalSubtreeCost { get; set; }
        public string Plan { get; set; }
        public PlanCacheRow()
        {

        }

        public void CalculateCost()
        {
            XmlDocument xdPlan = new XmlDocument();
            // A null resolver keeps LoadXml from fetching external resources referenced in the
            // plan XML.
            xdPlan.XmlResolver = null;
            xdPlan.LoadXml(Plan);
            XmlNodeList xnlPlan = xdPlan.GetElementsByTagName("RelOp");
            foreach (XmlNode xn in xnlPlan)
            {
                // Only the RelOp whose NodeId is "0" supplies the total subtree cost.
                if (xn.Attributes["NodeId"].Value == "0" && xn.Attributes["EstimatedTotalSubtreeCost"] != null)
                {
                    // Float style with the invariant culture accepts values such as "1.5E-05"
                    // whatever the machine's decimal separator.
                    EstimatedTotalSubtreeCost = decimal.Parse(xn.Attributes["EstimatedTotalSubtreeCost"].Value, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture);
                }
                // Each RelOp that has the attribute overwrites the value, so EstimateCPU 0.0001
                // followed by 0.0005 leaves 0.0005.
                if (xn.Attributes["EstimateCPU"] != null)
                {
                    cpuCost = decimal.Parse(xn.Attributes["EstimateCPU"].Value, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture);
                }
                if (xn.Attributes["EstimateIO"] != null)
                {
                    ioCost = decimal.Parse(xn.Attributes["EstimateIO"].Value, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture);
                }
            }
        }
    }
}
