/*
 * Holds the outcome of comparing two objects: their texts, the scripts, counts of elements and
 * differences, and flags for title rows, exceptions, warnings and existence. Two read-only
 * properties turn these flags into display values, a comment message and a status image path. Both
 * check the flags in a fixed order, so the first matching flag wins.
 */
using System;
using System.Data.SqlClient;

namespace KankuruChart
{
    public class ObjetCompare
    {
        public bool HasDifference { get; set; }
        public bool HasException { get; set; }
        public bool IsExists { get; set; }
        public bool IsTitre { get; set; }
        public string MessageErreur { get; set; }
        public string Objet1 { get; set; }
        public string Objet2 { get; set; }
        public string MessageCommentaire
        {
            // A title row shows MessageErreur, then a warning shows MessageAvertissement, then no
            // difference gives an empty string. Otherwise MessageErreur is shown. HasException is
            // not consulted here.
            get
            {
                if (this.IsTitre) return this.MessageErreur;
                if (this.HasAvertissement) return this.MessageAvertissement;
                if (!this.HasDifference) return "";
                return this.MessageErreur;

            }
        }
        public string ImageStatus
        {
            // Exception is tested before difference, so HasException and HasDifference both true
            // yields the first "ko" path. Title rows get no image.
            get
            {
                if (this.IsTitre) return "";
                if (this.HasException) return "/NorriNix;component/Resources/ko.png";
                if (this.HasDifference) return "/NorriNix;component/Resources/ko2.png";
                return "/NorriNix;component/Resources/ok.png";
            }
        }
        public string MessageAvertissement { get; set; }
        public bool HasAvertissement { get; set; }
        public string Type { get; set; }
        public int NbElement { get; set; }
        public int NbDifference { get; set; }
        public System.Collections.Specialized.StringCollection Script1 { get; set; }
        public System.Collections.Specialized.StringCollection Script2 { get; set; }

    }
}
