/*
 * Names the two RPC channels, one for each direction, the protocol and save format numbers, and
 * the byte codes for the messages each side sends.
 */
using UnityEngine;

namespace ThorsKist
{
    // Shared wire contract between client and server halves.
    public static class Wire
    {
        public const string RpcToServer = "ThorsKist_C2S";
        public const string RpcToClient = "ThorsKist_S2C";
        public const int Protocol = 4;
        public const int SaveFormat = 1;

        /// <summary>
        /// Each value is pinned to an explicit byte, so renumbering or reordering one changes what
        /// the receiving side decodes.
        /// </summary>
        public enum C2S : byte
        {
            Hello = 0,
            CreateHird = 1,
            Invite = 2,
            AcceptInvite = 3,
            DeclineInvite = 4,
            Kick = 5,
            Leave = 6,
            SetAnchor = 7,
            Deposit = 8,
            Take = 9,
            RequestState = 10,
            ConsumeForCraft = 11,
            Disband = 12,
            Ping = 13,
            AnchorQuery = 14,
            Rename = 15,
            Diag = 16,
        }

        /// <summary>
        /// These codes reuse the numbers of C2S, so a code has meaning only together with the
        /// direction it travels.
        /// </summary>
        public enum S2C : byte
        {
            State = 0,
            Toast = 1,
            DepositAck = 2,
            DepositRejected = 3,
            TakeResult = 4,
            Denied = 5,
            AnchorSet = 6,
            DepositFx = 7,
            AnchorStatus = 8,
        }
    }
}
