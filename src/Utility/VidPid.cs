/*
 * Pairs a vendor ID and a product ID as strings with value equality. Two instances are equal when
 * both strings match exactly, by ordinal, case-sensitive comparison, so "05a2" and "05A2" differ.
 */
namespace VelleNia.Utility
{
    public class VidPid
    {
        public string strVID { get; set; }
        public string strPID { get; set; }

        public VidPid(string vid, string pid)
        {
            strVID = vid;
            strPID = pid;
        }

        public static bool operator ==(VidPid vidPid1, VidPid vidPid2)
        {
            return vidPid1.strVID == vidPid2.strVID && vidPid1.strPID == vidPid2.strPID;
        }

        public static bool operator !=(VidPid vidPid1, VidPid vidPid2)
        {
            return !(vidPid1 == vidPid2);
        }
        /// <summary>
        /// A null or non-VidPid argument returns false before the operator is reached.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is VidPid))
                return false;

            return this == (VidPid)obj;
        }

        /// <summary>
        /// Every instance gets the same hash, which stays consistent with Equals, so hashed
        /// collections fall back to Equals for every key.
        /// </summary>
        public override int GetHashCode()
        {
            return 0;
        }


    }
}
