/*
 * Pairs an integer merchant ID with one string, both publicly settable.
 */
namespace elriDor
{
    public class MapToTrans
    {
        public int merchantID { get; set; }
        public string allMapToTrans { get; set; }

        /// <summary>
        /// Properties stay 0 and null until assigned.
        /// </summary>
        public MapToTrans()
        {
        }
    }
}
