/*
 * Plain data records for a hird member and a hird invite; an invite pairs the invited player's id
 * and name with the sender's.
 */
using UnityEngine;

namespace ThorsKist
{
    public class HirdMember
    {
        public long PlayerId;
        public string Name = "";
        public HirdMember() { }
        /// <summary>
        /// A null name becomes empty, the same as the field's default.
        /// </summary>
        public HirdMember(long id, string name) { PlayerId = id; Name = name ?? ""; }
    }

    public class HirdInvite
    {
        public long PlayerId;
        public long FromPlayerId;
        public string Name = "";
        public string FromName = "";
        public HirdInvite() { }
    }
}
