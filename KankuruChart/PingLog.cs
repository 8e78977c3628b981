using System.Data.SqlClient;


namespace KankuruChart
{
    /// <summary>
    /// Ping error message for one instance.
    /// </summary>
    public class PingLog
    {
        //Id instance
        public int Instance { get; set; }

        //message d'erreur
        public string Message { get; set; }
    }
}
