using System.Data.SqlClient;

namespace KankuruChart
{
    /// <summary>
    /// Latch statistics; Time and MaxTime are in ms.
    /// </summary>
    public class LatchProfiler
    {
        //nom du latch
        public string Latch { get; set; }

        //Categorie
        public string Category { get; set; }

        //Temps total en ms
        public long Time { get; set; }

        //nombre de séances bloqué
        public long Count { get; set; }

        //temps d'attente max en ms
        public long MaxTime { get; set; }


        //description
        public string Description { get; set; }
    }
}
