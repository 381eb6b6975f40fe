/*
 * Client side of the shared chest: static fields mirror what the server last sent (the group, the
 * chest inventory, the roster, any pending invite and the anchor status), and OnMessage applies
 * each server reply to them. Every request starts with the same header from NewMessage. Tick
 * drives all timing. It sends one Hello once the local player has a nonzero id, pings every 3
 * seconds while in a group, polls the anchor status while the UI asks for it, and returns deposits
 * that got no answer. Deposits are optimistic: the item leaves the inventory at once, and a copy
 * waits in Pending under a token. An ack clears the copy; a rejection or the 15-second deadline
 * gives it back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ThorsKist
{
    public static class KistClient
    {
        /// <summary>
        /// Rebuilt by ReadState from id/name pairs on every state message, whether or not the
        /// player is in a group.
        /// </summary>
        public class RosterEntry
        {
            public long PlayerId;
            public string Name = "";
        }

        public static Hird Hird;     // null when this player is not in one
        public static Inventory Kist; // the shared chest, mirrored locally (server is authority)
        /// <summary>
        /// ReadState overwrites this only when a group is present; Reset leaves the last received
        /// value in place.
        /// </summary>
        public static int MinHirdSize = 2; // server-owned, delivered on join
        /// <summary>
        /// Set only from a state message while the player has no group, and cleared whenever a
        /// state with a group arrives.
        /// </summary>
        public static bool HasPendingInvite;
        public static string PendingInviteHird = "";
        public static string PendingInviteFrom = "";

        public static readonly List<RosterEntry> Roster = new List<RosterEntry>();

        public static bool InHird { get { return Hird != null; } }
        /// <summary>
        /// With MinHirdSize 2 and a single member, this is false, so CanDeposit, CanTake and
        /// CanCraft are all false even though Kist is loaded.
        /// </summary>
        public static bool KistUnlocked { get { return Hird != null && Hird.Members.Count >= MinHirdSize; } }
        public static bool IsOwner
        {
            get
            {
                var p = Player.m_localPlayer;
                return Hird != null && p != null && Hird.OwnerId == p.GetPlayerID();
            }
        }

        public static float DistanceToAnchor
        {
            get
            {
                var p = Player.m_localPlayer;
                // float.MaxValue makes every radius check fail, unless UnlimitedRange bypasses the
                // distance.
                if (Hird == null || p == null) return float.MaxValue;
                return Vector3.Distance(p.transform.position, Hird.Anchor);
            }
        }
        /// <summary>
        /// UnlimitedRange short-circuits, so DistanceToAnchor is not evaluated at all.
        /// </summary>
        public static bool InRange(float radius) { return Main.UnlimitedRange.Value || DistanceToAnchor <= radius; }
        public static bool CanDeposit { get { return KistUnlocked && InRange(Main.DepositRadius.Value); } }
        public static bool CanTake { get { return KistUnlocked && InRange(Main.TakeRadius.Value); } }
        /// <summary>
        /// Unlike deposit and take, crafting also needs the CraftFromKist setting on.
        /// </summary>
        public static bool CanCraft { get { return Main.CraftFromKist.Value && KistUnlocked && InRange(Main.CraftRadius.Value); } }

        // ---------------- state ----------------
        public static void Reset()
        {
            // Tick calls this once the session ends after a Hello; clearing _helloSent makes the
            // next session greet the server again. Pending copies are dropped here without being
            // given back.
            Hird = null;
            Kist = null;
            Roster.Clear();
            Pending.Clear();
            HasPendingInvite = false;
            AnchorAllowed = false;
            AnchorReason = "";
            _helloSent = false;
            _nextHello = 0f;
        }

        // the server's last answer on whether the anchor may be set here
        public static bool AnchorAllowed;
        public static string AnchorReason = "";
        /// <summary>
        /// Invoked at the end of every ReadState, after the roster is rebuilt.
        /// </summary>
        public static Action OnStateChanged;

        // ---------------- outgoing ----------------
        private static ZPackage NewMessage(Wire.C2S op)
        {
            // Header order is protocol int, op byte, player id long, name string, position.
            // OnMessage on the server reads it in this order. Without a local player it sends 0,
            // "" and Vector3.zero.
            var p = Player.m_localPlayer;
            var pkg = new ZPackage();
            // The protocol version leads; the server's OnMessage denies any message that does not
            // start with it.
            pkg.Write(Wire.Protocol);
            pkg.Write((byte)op);
            pkg.Write(p != null ? p.GetPlayerID() : 0L);
            // Name and position ride on every packet.
            pkg.Write(p != null ? p.GetPlayerName() : "");
            pkg.Write(p != null ? p.transform.position : Vector3.zero);
            return pkg;
        }

        private static void Send(ZPackage pkg)
        {
            // With no routed RPC layer the packet is dropped silently and nothing is queued.
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(Wire.RpcToServer, pkg);
        }

        public static void RequestState() { Send(NewMessage(Wire.C2S.RequestState)); }

        public static void CreateHird(string name)
        {
            var pkg = NewMessage(Wire.C2S.CreateHird);
            pkg.Write(name ?? "");
            Send(pkg);
        }

        public static void Invite(long playerId, string name)
        {
            var pkg = NewMessage(Wire.C2S.Invite);
            pkg.Write(playerId);
            pkg.Write(name ?? "");
            Send(pkg);
        }
        public static void AcceptInvite() { Send(NewMessage(Wire.C2S.AcceptInvite)); }
        public static void DeclineInvite() { Send(NewMessage(Wire.C2S.DeclineInvite)); }
        public static void Leave() { Send(NewMessage(Wire.C2S.Leave)); }
        public static void Disband() { Send(NewMessage(Wire.C2S.Disband)); }
        public static void SetAnchorHere() { Send(NewMessage(Wire.C2S.SetAnchor)); }

        public static void QueryAnchor() { Send(NewMessage(Wire.C2S.AnchorQuery)); }

        /// <summary>Asks the server to rename the Hird.</summary>
        public static void RenameHird(string name)
        {
            var pkg = NewMessage(Wire.C2S.Rename);
            pkg.Write(name ?? "");
            Send(pkg);
        }
        public static void Kick(long playerId)
        {
            var pkg = NewMessage(Wire.C2S.Kick);
            pkg.Write(playerId);
            Send(pkg);
        }

        /// <summary>
        /// Takes the item out of the inventory and sends it. If the server refuses, or does not
        /// answer in time, the kept copy is given back.
        /// </summary>
        public static bool Deposit(Inventory from, ItemDrop.ItemData item, int amount)
        {
            if (item == null || from == null) return false;
            // Zero, negative or oversized amounts mean the whole stack: with a stack of 20, amount
            // 0 or 25 sends 20, while amount 5 sends 5.
            if (amount <= 0 || amount > item.m_stack) amount = item.m_stack;

            // The clone is taken before removal, so the copy keeps the item's fields while the
            // original stack shrinks or disappears.
            var copy = item.Clone();
            copy.m_stack = amount;
            from.RemoveItem(item, amount);

            // Post-increment, so the first deposit of a session uses token 1; Take draws from the
            // same counter.
            int token = _nextToken++;
            Pending.Add(new PendingDeposit
            {
                Token = token,
                Items = new List<ItemDrop.ItemData> { copy },
                Deadline = Time.realtimeSinceStartup + 15f
            });

            var pkg = NewMessage(Wire.C2S.Deposit);
            pkg.Write(token);
            // The item goes as a nested inventory file, which ReadItems on the other side can load
            // whole.
            var payload = new ZPackage();
            ItemWire.WriteItems(payload, new List<ItemDrop.ItemData> { copy });
            pkg.Write(payload);
            Send(pkg);
            return true;
        }

        /// <summary>
        /// The token is sent but not kept in Pending; nothing leaves the local inventory here, so
        /// there is nothing to roll back.
        /// </summary>
        public static void Take(Vector2i slot, string expectName, int amount)
        {
            var pkg = NewMessage(Wire.C2S.Take);
            pkg.Write(_nextToken++);
            pkg.Write(slot);
            pkg.Write(expectName ?? "");
            pkg.Write(amount);
            Send(pkg);
        }

        /// <summary>
        /// Writes a diagnostic line to the local log and forwards it to the server.
        /// </summary>
        public static void ReportDiag(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            Main.Log.LogInfo("ThorsKist: " + text);
            var pkg = NewMessage(Wire.C2S.Diag);
            pkg.Write(text);
            Send(pkg);
        }

        /// <summary>After a craft, the materials the player actually spent: name, amount, quality.</summary>
        public static void ReportCraftConsume(List<CraftDraw> draws)
        {
            if (draws == null || draws.Count == 0) return;
            var pkg = NewMessage(Wire.C2S.ConsumeForCraft);
            pkg.Write(draws.Count);
            // Three fields per draw in order name, amount, quality; a draw with the default
            // Quality -1 sends -1.
            foreach (var d in draws) { pkg.Write(d.Name); pkg.Write(d.Amount); pkg.Write(d.Quality); }
            Send(pkg);
        }

        private class PendingDeposit
        {
            public int Token;
            public List<ItemDrop.ItemData> Items;
            public float Deadline;
        }
        private static readonly List<PendingDeposit> Pending = new List<PendingDeposit>();
        private static int _nextToken = 1;

        // ---------------- incoming ----------------
        public static void OnMessage(long sender, ZPackage pkg)
        {
            try
            {
                // Mirrors the client header's first two fields. A version mismatch only shows a
                // message, and an op not listed below is ignored.
                int v = pkg.ReadInt();
                if (v != Wire.Protocol) { Message("Thor's Kist: version mismatch with the server."); return; }
                var op = (Wire.S2C)pkg.ReadByte();
                switch (op)
                {
                    case Wire.S2C.State:
                        ReadState(pkg);
                        break;
                    case Wire.S2C.Toast:
                        Message(pkg.ReadString());
                        break;
                    case Wire.S2C.Denied:
                        Message(pkg.ReadString());
                        break;
                    case Wire.S2C.DepositAck:
                        ClearPending(pkg.ReadInt());
                        break;
                    case Wire.S2C.DepositRejected:
                    {
                        int token = pkg.ReadInt();
                        string why = pkg.ReadString();
                        RollBack(token, why);
                        break;
                    }
                    case Wire.S2C.AnchorSet:
                        // C# evaluates arguments left to right, so the vector is read before the
                        // payer id, matching the packet order.
                        OnAnchorSet(pkg.ReadVector3(), pkg.ReadLong());
                        break;
                    case Wire.S2C.DepositFx:
                        KistFx.DepositAt(pkg.ReadVector3());
                        break;
                    case Wire.S2C.AnchorStatus:
                    {
                        bool allowed = pkg.ReadBool();
                        string reason = pkg.ReadString();
                        string material = pkg.ReadString();
                        int amount = pkg.ReadInt();
                        // The UI is marked dirty only when one of the four values differs, so
                        // repeated polls with the same answer cause no redraw.
                        bool changed = allowed != AnchorAllowed || reason != AnchorReason
                            || material != AnchorCostPrefab || amount != AnchorCostAmount;
                        AnchorAllowed = allowed;
                        AnchorReason = reason;
                        AnchorCostPrefab = material;
                        AnchorCostAmount = amount;
                        if (changed) KistUI.MarkDirty();
                        break;
                    }
                    case Wire.S2C.TakeResult:
                        ReceiveTake(pkg.ReadInt(), pkg.ReadPackage());
                        break;
                }
            }
            catch (Exception e)
            {
                // A short or malformed packet throws here. Fields assigned before the throw, in
                // ReadState for example, stay applied.
                Main.Log.LogError("ThorsKist: bad reply from the server: " + e);
            }
        }

        private static void ReadState(ZPackage pkg)
        {
            // Layout: a bool for group membership. With a group, the header, the minimum size and
            // a nested chest package follow; without one, an invite bool and, if set, two strings.
            // The roster count and pairs follow in both cases.
            if (pkg.ReadBool())
            {
                Hird = Hird.ReadHeader(pkg);
                MinHirdSize = pkg.ReadInt();
                ZPackage kist = pkg.ReadPackage();
                // Created once and then reloaded from each state message, so the same Inventory
                // object is kept while the player stays in a group.
                if (Kist == null) Kist = new Inventory("Kist", null, 8, 256);
                Kist.Load(kist);
                HasPendingInvite = false;
            }
            else
            {
                Hird = null;
                Kist = null;
                HasPendingInvite = pkg.ReadBool();
                if (HasPendingInvite)
                {
                    PendingInviteHird = pkg.ReadString();
                    PendingInviteFrom = pkg.ReadString();
                }
            }
            Roster.Clear();
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
                Roster.Add(new RosterEntry { PlayerId = pkg.ReadLong(), Name = pkg.ReadString() });

            if (OnStateChanged != null) OnStateChanged();
        }

        private static void OnAnchorSet(Vector3 pos, long payerPlayerId)
        {
            KistFx.Anchor(pos);
            var p = Player.m_localPlayer;
            // Only the player who paid for the anchor takes the cost from their own inventory.
            if (p == null || payerPlayerId == 0L || payerPlayerId != p.GetPlayerID()) return;
            // The cost comes from the last AnchorStatus; if none has arrived, or it names no cost,
            // nothing is removed.
            if (string.IsNullOrEmpty(AnchorCostPrefab) || AnchorCostAmount <= 0) return;
            string shared = SharedNameOf(AnchorCostPrefab);
            if (shared == null) return;
            p.GetInventory().RemoveItem(shared, AnchorCostAmount, -1, true);
            Message("The Kist took " + AnchorCostLabel() + ".");
        }

        private static void ClearPending(int token)
        {
            // An unknown token does nothing; an acked token's copy is simply forgotten, because
            // the server now holds the item.
            Pending.RemoveAll(p => p.Token == token);
        }

        private static void RollBack(int token, string why)
        {
            // The entry is looked up before removal. If Tick already timed it out and returned the
            // items, pending is null and nothing is given twice; the reason is still shown.
            var pending = Pending.Find(p => p.Token == token);
            Pending.RemoveAll(p => p.Token == token);
            if (pending != null) GiveBack(pending.Items);
            if (!string.IsNullOrEmpty(why)) Message(why);
        }

        /// <summary>The items the server handed out for a Take, put into the player's inventory.</summary>
        private static void ReceiveTake(int token, ZPackage payload)
        {
            var items = ItemWire.ReadItems(payload);
            // An empty result gives nothing and plays no effect.
            if (items.Count == 0) return;

            GiveBack(items);
            KistFx.Take();
        }

        /// <summary>
        /// Puts items back into the player's inventory; what will not fit is dropped at the
        /// player's feet.
        /// </summary>
        private static void GiveBack(List<ItemDrop.ItemData> items)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            var inv = p.GetInventory();
            foreach (var item in items)
            {
                // A stack goes in whole or not at all; one that does not fully fit is dropped
                // entire rather than split.
                if (inv.CanAddItem(item, item.m_stack)) inv.AddItem(item);
                else
                {
                    // never lost
                    DropAtFeet(p, item);
                    // Shown once for each stack that did not fit.
                    Message("$msg_yourinventoryisfull");
                }
            }
        }

        private static void DropAtFeet(Player p, ItemDrop.ItemData item)
        {
            // 1.5 units ahead of the player and 1 unit up.
            Vector3 at = p.transform.position + p.transform.forward * 1.5f + Vector3.up;
            ItemDrop.DropItem(item, item.m_stack, at, Quaternion.identity);
        }

        public static void Message(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Without a HUD, as before a player is spawned, the text goes to the log instead.
            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
            else
                Main.Log.LogInfo("ThorsKist: " + text);
        }

        // ---------------- clock / announce ----------------
        public static void Tick()
        {
            KistServer.Tick(); // no-op on a client
            // offline: a previous world's groups must not follow a newly created character in
            if (ZNet.instance == null || Player.m_localPlayer == null)
            {
                // _helloSent gates this, so Reset runs once per ended session rather than every
                // frame.
                if (_helloSent) Reset();
                return;
            }

            if (!_helloSent && Time.realtimeSinceStartup >= _nextHello)
            {
                // The next attempt is scheduled before the id check, so a player whose id is still
                // 0 is retried every 2 seconds.
                _nextHello = Time.realtimeSinceStartup + 2f;
                // never say hi before the local account is settled
                if (ZRoutedRpc.instance != null && Player.m_localPlayer.GetPlayerID() != 0L)
                {
                    Send(NewMessage(Wire.C2S.Hello));
                    _helloSent = true;
                }
            }

            // pings only mean something once we are in a Hird
            if (InHird && Time.realtimeSinceStartup >= _nextPing)
            {
                _nextPing = Time.realtimeSinceStartup + 3f;
                Send(NewMessage(Wire.C2S.Ping));
            }

            // the anchor status is asked for only while the UI wants it
            if (InHird && KistUI.WantsAnchorStatus && Time.realtimeSinceStartup >= _nextAnchorQuery)
            {
                _nextAnchorQuery = Time.realtimeSinceStartup + 1.5f;
                QueryAnchor();
            }

            // a deposit whose answer never came does not hang in the middle of the game
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                if (Time.realtimeSinceStartup < Pending[i].Deadline) continue;
                var items = Pending[i].Items;
                Pending.RemoveAt(i);
                GiveBack(items);
                Message("The Kist did not answer. Your items were returned.");
            }
        }

        private static float _nextHello;
        private static bool _helloSent;
        private static float _nextPing;
        private static float _nextAnchorQuery;
        /// <summary>
        /// Both are set only by an AnchorStatus reply and are read by OnAnchorSet, AnchorCostHeld
        /// and AnchorCostLabel.
        /// </summary>
        public static string AnchorCostPrefab = "";
        public static int AnchorCostAmount;

        /// <summary>
        /// How much of the anchor cost the local player carries; int.MaxValue when there is
        /// no cost.
        /// </summary>
        public static int AnchorCostHeld()
        {
            // int.MaxValue lets a "held >= cost" check pass when nothing is owed; an unresolvable
            // prefab or no player gives 0 instead.
            if (string.IsNullOrEmpty(AnchorCostPrefab) || AnchorCostAmount <= 0) return int.MaxValue;
            string shared = SharedNameOf(AnchorCostPrefab);
            var p = Player.m_localPlayer;
            if (shared == null || p == null) return 0;
            return p.GetInventory().CountItems(shared, -1, true);
        }

        /// <summary>
        /// The anchor cost as a read-out, e.g. "24 Wood"; empty when there is no cost.
        /// </summary>
        public static string AnchorCostLabel()
        {
            if (string.IsNullOrEmpty(AnchorCostPrefab) || AnchorCostAmount <= 0) return "";
            string shared = SharedNameOf(AnchorCostPrefab);
            // Without a resolved shared name or a Localization instance, the raw prefab name is
            // shown, e.g. "24 " followed by the prefab name.
            string name = shared != null && Localization.instance != null
                ? Localization.instance.Localize(shared) : AnchorCostPrefab;
            return AnchorCostAmount + " " + name;
        }

        /// <summary>
        /// The item's shared name for a prefab name, or null when it cannot be resolved.
        /// </summary>
        private static string SharedNameOf(string prefabName)
        {
            // Null on a missing ObjectDB, an unknown prefab or a prefab without ItemDrop; callers
            // then skip removal or report 0 held.
            if (ObjectDB.instance == null) return null;
            var prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            if (prefab == null) return null;
            var d = prefab.GetComponent<ItemDrop>();
            return d != null ? d.m_itemData.m_shared.m_name : null;
        }
    }
}
