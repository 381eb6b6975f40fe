/*
 * Holds one hird's record: an id, a name, an owner id, an anchor position, its members and its
 * pending invites, and converts that record to and from a package. Membership, invite and name
 * lookups each scan their list in order by player id, so on a duplicate id the first entry wins.
 * ReadHeader must read fields in exactly the order WriteHeader writes them, and each list goes out
 * as an int count followed by its entries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ThorsKist
{
    public enum SortMode { Name, Quantity, Progression, Category }

    public class Hird
    {
        public string Id = "";
        public string Name = "";
        public long OwnerId;
        public Vector3 Anchor = Vector3.zero;
        public List<HirdMember> Members = new List<HirdMember>();
        public List<HirdInvite> Invites = new List<HirdInvite>();

        public bool IsMember(long playerId)
        {
            for (int i = 0; i < Members.Count; i++)
                if (Members[i].PlayerId == playerId)
                    return true;
            return false;
        }

        public bool IsInvited(long playerId)
        {
            for (int i = 0; i < Invites.Count; i++)
                if (Invites[i].PlayerId == playerId)
                    return true;
            return false;
        }

        /// <summary>
        /// Returns the name stored on the first member whose id matches, or "?" when the id belongs
        /// to no member, so callers always get a string back.
        /// </summary>
        public string MemberName(long playerId)
        {
            for (int i = 0; i < Members.Count; i++)
                if (Members[i].PlayerId == playerId)
                    return Members[i].Name;
            return "?";
        }

        // Writes id, name, owner, anchor, members and invites.
        public void WriteHeader(ZPackage pkg)
        {
            pkg.Write(Id);
            pkg.Write(Name);
            pkg.Write(OwnerId);
            pkg.Write(Anchor);
            // The count goes first so ReadHeader knows how many id-and-name pairs follow; with two
            // members this writes 2, id, name, id, name.
            pkg.Write(Members.Count);
            foreach (HirdMember m in Members)
            {
                pkg.Write(m.PlayerId);
                pkg.Write(m.Name);
            }
            // Each invite takes four fields in this order: invitee id, invitee name, inviter id,
            // inviter name; ReadHeader expects the same order.
            pkg.Write(Invites.Count);
            foreach (HirdInvite i in Invites)
            {
                pkg.Write(i.PlayerId);
                pkg.Write(i.Name);
                pkg.Write(i.FromPlayerId);
                pkg.Write(i.FromName);
            }
        }

        // The inverse of WriteHeader.
        public static Hird ReadHeader(ZPackage pkg)
        {
            Hird h = new Hird();
            h.Id = pkg.ReadString();
            h.Name = pkg.ReadString();
            h.OwnerId = pkg.ReadLong();
            h.Anchor = pkg.ReadVector3();
            // A count of zero, or a negative one, leaves the list empty because the loop body
            // never runs.
            int memberCount = pkg.ReadInt();
            for (int i = 0; i < memberCount; i++)
            {
                long memberId = pkg.ReadLong();
                string memberName = pkg.ReadString();
                // The member name comes from the package as written, not from any lookup.
                h.Members.Add(new HirdMember(memberId, memberName));
            }
            int inviteCount = pkg.ReadInt();
            for (int i = 0; i < inviteCount; i++)
            {
                HirdInvite inv = new HirdInvite();
                inv.PlayerId = pkg.ReadLong();
                inv.Name = pkg.ReadString();
                inv.FromPlayerId = pkg.ReadLong();
                inv.FromName = pkg.ReadString();
                h.Invites.Add(inv);
            }
            return h;
        }
    }
}
