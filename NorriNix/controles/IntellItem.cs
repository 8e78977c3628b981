/*
 * Holds one completion entry's name, kind and extra text, and turns the kind string into an icon
 * path. COLUMNS, USER_TABLE, SQL_STORED_PROCEDURE and VIEW each get their own image, and any other
 * kind, including a null TypeDesc, falls back to the default image.
 */
namespace NorriNix.controles
{
    public class IntellItem
    {
        public IntellItem()
        {
            
        }
        public string Name { get; set; }
        public string TypeDesc { get; set; }
        public string MoreInfo { get; set; }

        public string ImageSrc
        {
            get
            {
                string imageSrc = string.Empty;
                // Matching is exact and case-sensitive, so a kind of "view" or "Column" gets the
                // default icon.
                switch (TypeDesc)
                {
                    case "COLUMNS":
                        // Pack URIs resolve against the NorriNix assembly, so renaming the
                        // assembly or a resource file breaks these paths.
                        imageSrc = @"/NorriNix;component/Resources/intelli_columns.png";
                        break;
                    case "USER_TABLE":
                        imageSrc = @"/NorriNix;component/Resources/intelli_table.png";
                        break;
                    case "SQL_STORED_PROCEDURE":
                        imageSrc = @"/NorriNix;component/Resources/intelli_proc.png";
                        break;
                    case "VIEW":
                        imageSrc = @"/NorriNix;component/Resources/intelli_view.png";
                        break;
                    default:
                        imageSrc = @"/NorriNix;component/Resources/intelli_default.png";
                        break;
                }
                return imageSrc;
            }
        }
        

    }
}
