/*
 * Holds a location's identifiers, name, Pos connection settings (port, IP, password, host name)
 * and two integer flags, and lets locations sort by Name.
 */
using System;


namespace IxleLix
{
    public class Location : IComparable<Location>
    {
        public string remoteId { get; set; }
        public string Name { get; set; }
        public string localId { get; set; }
        public string PosPort { get; set; }
        public string PosIp { get; set; }
        public string PosPassword { get; set; }
        public string PosHostName { get; set; }
        public int Flag { get; set; }
        public int IsPrimary { get; set; }

        /// <summary>
        /// Uses culture-sensitive string order; a null Name on this instance throws.
        /// </summary>
        public int CompareTo(Location that)
        {
            return Name.CompareTo(that.Name);

        }



    }
}
