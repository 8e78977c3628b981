/*
 * Timestamp and integer value pair. The two-argument constructor sets datemaj from p1 and valeur
 * from p2.
 */
using System;

namespace KankuruChart
{
    public class TempsEntier
    {
        public DateTime datemaj;
        public int valeur;

        public TempsEntier() { }
        public TempsEntier( DateTime p1, int p2 )
        {
            this.datemaj = p1;
            this.valeur = p2;
        }     
    }
}
