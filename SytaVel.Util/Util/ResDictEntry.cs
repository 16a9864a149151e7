/*
 * Carries one resource: its key, its value in Icon, and the dictionary's Source.
 */
namespace SytaVel.Util.Util
{
    public class ResDictEntry
    {
        public object Icon { get; set; }
        public object Key { get; set; }
        public object Source { get; set; }
    }
}
