/*
 * Data holder pairing a query text with its database name and a count.
 */
using System.Data.SqlClient;

namespace KankuruChart
{
    public class BlockingQuery
    {
        //Nb fois
        public int Count { get; set; }
        //Db blocage
        public string Database { get; set; }
        //Query
        public string Query { get; set; }
    }
}
