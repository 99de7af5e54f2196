/*
 * Holds fixed English message texts: errors for failing to create a table or keyword, and labels
 * for choosing any color or all colors.
 */
using System.Windows.Forms;

namespace BRIMEVEL.IDRF_Libs
{
   public class IDRFLibrariesConstMessage
   {
      public const string CanNotCreateTableText =
         "Can not create table by these parameters.";

      public const string CanNotCreateKeywordText =
        "Can not create keyword by these parameters.";

      public const string AnyColorText =
        "Any color";

      public const string AllColorsText =
        "All colors";
     }
}
