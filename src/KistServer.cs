/*
 * Holds every hird's shared inventory on the server, persists all of them to one file per world,
 * and answers the client messages that arrive through OnMessage. Each message is version-checked,
 * its player id is matched against the sending peer, and that player's peer, name and position are
 * recorded before the message is sent by opcode to a handler. Handlers change Vaults, call
 * MarkDirty and push fresh state back through NewReply and SendToPeer/SendToPlayer. Tick has to be
 * called regularly: it loads the file once the world is ready and saves a short while after the
 * last change. Reset flushes and clears all static state between worlds.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace ThorsKist
{
    /// <summary>
    /// The server owns every vault and talks to clients over ZRoutedRpc.
    /// </summary>
    public static class KistServer
    {
        // ---- vaults ----------------------------------------------------
        private class Vault
        {
            /// <summary>
            /// Lookups scan for the first vault that lists a player, so CreateHird, Invite and
            /// AcceptInvite each refuse a player who already belongs to a hird.
            /// </summary>
            public Hird     Hird;
            /// <summary>
            /// Built by NewInventory, so it is 8 columns wide with the configured row count,
            /// clamped to 4..256.
            /// </summary>
            public Inventory Inventory;
        }

        /// <summary>
        /// Scanned front to back by every lookup; the list order is also the order hirds are
        /// written to the vault file.
        /// </summary>
        private static readonly List<Vault> Vaults = new List<Vault>();

        // player id -> who is online right now
        private static readonly Dictionary<long, long>    PeerByPlayer = new Dictionary<long, long>();
        /// <summary>
        /// Set only from messages that carry a non-empty name, and cleared only by Reset, so the
        /// roster checks IsConnected before listing anyone.
        /// </summary>
        private static readonly Dictionary<long, string>  NameByPlayer = new Dictionary<long, string>();
        // …and where they are standing, so we can tell when the whole
        // hird has gathered to re-anchor the Kist.
        private static readonly Dictionary<long, Vector3> PosByPlayer  = new Dictionary<long, Vector3>();
        /// <summary>
        /// Time.realtimeSinceStartup of each player's last verified message; MayReanchor treats a
        /// position older than 20 seconds as unknown.
        /// </summary>
        private static readonly Dictionary<long, float>   PosSeenAt    = new Dictionary<long, float>();

        /// <summary>
        /// Set before the file is read, so a load that fails is not retried every Tick and a retry
        /// can never append the same hirds twice.
        /// </summary>
        private static bool _loaded;
        // A vault file that could not be loaded is kept aside before the
        // first save writes over it.
        private static bool _keepAside;

        /// <summary>
        /// True from MarkDirty until a Save succeeds; a failed save leaves it set, so Tick tries
        /// again.
        /// </summary>
        private static bool  _dirty;
        /// <summary>
        /// Realtime moment when a pending save may run; every MarkDirty pushes it further out.
        /// </summary>
        private static float _nextSave;

        /// <summary>
        /// False on clients and before networking is up; every public entry point checks it before
        /// touching vault state.
        /// </summary>
        public static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        // ---- persistence ----------------------------------------------
        // The vault lives in its own folder, NOT in BepInEx/config: server
        // managers wipe the whole config directory on update, which would
        // delete the Kist alongside the mod's .cfg.
        private const string VaultFolder = "ThorsKist";

        /// <summary>
        /// Rebuilt on every access, so a save-data path that appears later is picked up without a
        /// restart.
        /// </summary>
        private static string SaveDir
        {
            get
            {
                string root = Utils.GetSaveDataPath(FileHelpers.FileSource.Legacy);
                if (string.IsNullOrEmpty(root))
                {
                    // never write under a null/empty root, that would land the
                    // folder at the filesystem's own root.
                    root = Paths.ConfigPath;
                }
                // Example: a root of "<saves>" gives "<saves>/ThorsKist".
                return System.IO.Path.Combine(root, VaultFolder);
            }
        }

        /// <summary>Where the vault used to live. Kept only so we can find it.</summary>
        private static string LegacySaveDir => System.IO.Path.Combine(Paths.ConfigPath, VaultFolder);

        /// <summary>
        /// One file per world, keyed by the world uid that ZNet reports at the moment of the call.
        /// </summary>
        private static string VaultFileName
        {
            get
            {
                // With no ZNet instance every world maps to the same file name.
                long uid = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
                return "kist_" + uid + ".dat";
            }
        }

        /// <summary>
        /// Read at the time of each load or save, so it follows whichever world ZNet reports then.
        /// </summary>
        private static string SavePath => System.IO.Path.Combine(SaveDir, VaultFileName);

        /// <summary>
        /// Pick up a vault that was written to the old BepInEx/config folder,
        /// before the save directory was fixed. Runs once, on first load.
        /// </summary>
        private static void MigrateLegacyVault()
        {
            // The move happens only when the new location has no file and the legacy one does, so
            // an existing vault at the new path is never replaced.
            try
            {
                string dest = SavePath;
                if (System.IO.File.Exists(dest)) return;

                string old = System.IO.Path.Combine(LegacySaveDir, VaultFileName);
                if (!System.IO.File.Exists(old)) return;

                System.IO.Directory.CreateDirectory(SaveDir);
                // Copy refuses to overwrite; the old file is deleted only after the copy succeeds,
                // so a failure leaves it where it was.
                System.IO.File.Copy(old, dest, false);
                System.IO.File.Delete(old);

                Main.Log.LogWarning("ThorsKist: moved the vault out of BepInEx/config, which server managers wipe on update.\n" +
                                    "  from: " + old + "\n  to:   " + dest);
            }
            catch (Exception e)
            {
                Main.Log.LogError("ThorsKist: could not move the old vault file: " + e);
            }
        }

        /// <summary>
        /// Returns early until this is the server and ObjectDB exists, because loading an inventory
        /// needs the item prefabs; Tick and OnMessage keep calling it until it gets through.
        /// </summary>
        public static void EnsureLoaded()
        {
            if (_loaded) return;
            if (!IsServer) return;
            if (ObjectDB.instance == null) return; // item prefabs not yet known

            // The flag is set first: whether the read succeeds, finds no file or throws, this
            // world is never loaded a second time.
            _loaded = true;

            try
            {
                // The migration runs before the existence check so a vault moved out of the legacy
                // folder is loaded straight away.
                MigrateLegacyVault();

                string path = SavePath;
                if (!System.IO.File.Exists(path))
                {
                    Main.Log.LogInfo("ThorsKist: no vault file yet at " + path);
                    return;
                }

                // File layout: save-format int, hird count int, then for each hird its header
                // followed by a nested package holding the inventory.
                var pkg  = new ZPackage(System.IO.File.ReadAllBytes(path));
                int ver  = pkg.ReadInt();
                // A format mismatch loads nothing and marks the file to be copied aside before the
                // next save writes over it.
                if (ver != Wire.SaveFormat)
                {
                    Main.Log.LogError("ThorsKist: vault file is protocol " + ver + ", this build speaks " + Wire.SaveFormat + ". Refusing to load it.");
                    _keepAside = true;
                    return;
                }

                int count = pkg.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    var hird = Hird.ReadHeader(pkg);
                    var body = pkg.ReadPackage();
                    // The inventory is sized from the current row setting before the saved items
                    // are loaded into it.
                    var vault = new Vault { Hird = hird, Inventory = NewInventory(hird) };
                    vault.Inventory.Load(body);
                    Vaults.Add(vault);
                }

                Main.Log.LogInfo("ThorsKist: loaded " + Vaults.Count + " hird(s) from " + path);
            }
            catch (Exception e)
            {
                // Hirds read before the exception stay in Vaults and will be saved; keeping the
                // file aside preserves the full original beside it as ".refused".
                Main.Log.LogError("ThorsKist: could not load the vault file: " + e);
                _keepAside = true;
            }
        }

        private static Inventory NewInventory(Hird hird)
        {
            // Example: KistRows 2 gives 8x4 slots, and KistRows 300 gives 8x256.
            return new Inventory("Kist_" + hird.Id, null, 8, Mathf.Clamp(Main.KistRows.Value, 4, 256));
        }

        /// <summary>
        /// The whole file image is built in memory first, so a failure while serializing leaves the
        /// file on disk untouched.
        /// </summary>
        private static void Save()
        {
            if (!IsServer) return;
            try
            {
                System.IO.Directory.CreateDirectory(SaveDir);

                var pkg = new ZPackage();
                pkg.Write(Wire.SaveFormat);
                pkg.Write(Vaults.Count);
                foreach (var v in Vaults)
                {
                    v.Hird.WriteHeader(pkg);
                    var body = new ZPackage();
                    v.Inventory.Save(body);
                    pkg.Write(body);
                }

                string path = SavePath;
                // This copy runs on the first save after a refused or failed load only, before the
                // new data replaces the file.
                if (_keepAside && System.IO.File.Exists(path))
                {
                    System.IO.File.Copy(path, path + ".refused", true);
                    Main.Log.LogWarning("ThorsKist: kept the vault file that could not be loaded as " + path + ".refused");
                }
                // Cleared whether or not a file was there to copy, so later saves overwrite
                // normally.
                _keepAside = false;
                // The data is written to a temporary file first, so a failed write leaves the
                // existing vault intact.
                string tmp  = path + ".tmp";
                System.IO.File.WriteAllBytes(tmp, pkg.GetArray());
                // The old file is deleted first because File.Move will not replace an existing
                // destination.
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
                System.IO.File.Move(tmp, path);

                // Cleared only after the move succeeds; any exception above skips this line.
                _dirty = false;
            }
            catch (Exception e)
            {
                Main.Log.LogError("ThorsKist: could not save the vault file: " + e);
            }
        }

        private static void MarkDirty()
        {
            _dirty = true;
            // Example: deposits at 10.0s and 11.5s push the save to 13.5s, so the burst costs one
            // write.
            _nextSave = Time.realtimeSinceStartup + 2f; // coalesce bursts of deposits
        }

        /// <summary>
        /// Meant to be called often: it retries EnsureLoaded until it succeeds and runs the delayed
        /// save once _nextSave has passed.
        /// </summary>
        public static void Tick()
        {
            if (!IsServer) return;
            EnsureLoaded();
            if (_dirty && Time.realtimeSinceStartup >= _nextSave) Save();
        }

        /// <summary>
        /// Skips the delay; Save itself still does nothing when this is not the server.
        /// </summary>
        public static void FlushNow()
        {
            if (_dirty) Save();
        }

        /// <summary>
        /// World going away (exit to the main menu, or the next world loading).
        /// Keeping this static state across worlds is exactly what gets one
        /// player's kist contents into another player's kist.
        /// </summary>
        public static void Reset()
        {
            // Pending changes are flushed first so they reach the file of the world that is still
            // current; clearing afterwards keeps the next world from inheriting any hird or player
            // data.
            FlushNow();
            Vaults.Clear();
            PeerByPlayer.Clear();
            NameByPlayer.Clear();
            PosByPlayer.Clear();
            PosSeenAt.Clear();
            // With the flag cleared, the next world's own file is loaded by EnsureLoaded.
            _loaded = false;
            _dirty  = false;
            _keepAside = false;
        }

        // ---- queries ---------------------------------------------------
        private static Vault VaultOf(long playerId)
        {
            // Returns the first vault listing the player as a member, or null when there is none.
            foreach (var v in Vaults)
                if (v.Hird.IsMember(playerId)) return v;
            return null;
        }

        /// <summary>
        /// Exact, case-sensitive match on the hird's Id string.
        /// </summary>
        private static Vault VaultById(string hirdId)
        {
            foreach (var v in Vaults)
                if (v.Hird.Id == hirdId) return v;
            return null;
        }

        /// <summary>
        /// A player invited by several hirds gets the first one in list order; AcceptInvite and
        /// DeclineInvite both act on that one.
        /// </summary>
        private static Vault VaultWithInviteFor(long playerId)
        {
            foreach (var v in Vaults)
                if (v.Hird.IsInvited(playerId)) return v;
            return null;
        }

        // ---- incoming --------------------------------------------------
        public static void OnMessage(long senderPeer, ZPackage pkg)
        {
            // Message layout: protocol int, opcode byte, player id, player name, position, then
            // opcode-specific fields read inline below in the order the sender wrote them.
            if (!IsServer) return;
            EnsureLoaded();

            try
            {
                int ver = pkg.ReadInt();
                if (ver != Wire.Protocol)
                {
                    Deny(senderPeer, "Your Thor's Kist version does not match the server's.");
                    return;
                }

                // The opcode byte is cast without a range check; a value that matches no case
                // falls through the switch and does nothing beyond the bookkeeping above.
                var op     = (Wire.C2S)pkg.ReadByte();
                long who   = pkg.ReadLong();
                string name = pkg.ReadString();
                Vector3 at = pkg.ReadVector3();

                // A player id of 0 skips both the ownership check and the bookkeeping, yet the
                // message is still dispatched with that id.
                if (who != 0L && !SenderIs(senderPeer, who))
                {
                    Main.Log.LogWarning("ThorsKist: peer " + senderPeer + " sent a message for player " + who + " that is not its own; ignored.");
                    return;
                }

                if (who != 0L)
                {
                    // Every verified message refreshes the peer, name and position that
                    // IsConnected, the roster and MayReanchor rely on.
                    PeerByPlayer[who] = senderPeer;
                    if (!string.IsNullOrEmpty(name)) NameByPlayer[who] = name;
                    PosByPlayer[who]  = at;
                    PosSeenAt[who]    = Time.realtimeSinceStartup;
                }

                switch (op)
                {
                    case Wire.C2S.Hello:
                        // BroadcastRoster already sends state to every connected player, this one
                        // included once recorded; SendState then sends this player theirs again.
                        BroadcastRoster(); // everybody learns this arrival, not just the new player
                        SendState(who);
                        break;
                    case Wire.C2S.RequestState:
                        SendState(who);
                        break;
                    case Wire.C2S.CreateHird:
                        // The trailing fields are read as call arguments, which C# evaluates left
                        // to right, so they must match the sender's write order.
                        CreateHird(senderPeer, who, name, at, pkg.ReadString());
                        break;
                    case Wire.C2S.Invite:
                        Invite(senderPeer, who, name, pkg.ReadLong(), pkg.ReadString());
                        break;
                    case Wire.C2S.AcceptInvite:
                        AcceptInvite(senderPeer, who, name);
                        break;
                    case Wire.C2S.DeclineInvite:
                        DeclineInvite(who);
                        break;
                    case Wire.C2S.Kick:
                        Kick(senderPeer, who, pkg.ReadLong());
                        break;
                    case Wire.C2S.Leave:
                        Leave(senderPeer, who);
                        break;
                    case Wire.C2S.Rename:
                        Rename(senderPeer, who, pkg.ReadString());
                        break;
                    case Wire.C2S.Disband:
                        Disband(senderPeer, who);
                        break;
                    case Wire.C2S.AnchorQuery:
                        SendAnchorStatus(senderPeer, who, at);
                        break;
                    case Wire.C2S.SetAnchor:
                        SetAnchor(senderPeer, who, at);
                        break;
                    case Wire.C2S.Deposit:
                        Deposit(senderPeer, who, name, at, pkg.ReadInt(), pkg.ReadPackage());
                        break;
                    case Wire.C2S.Take:
                        // Trailing fields for Take: token, slot, expected item name, amount.
                        Take(senderPeer, who, at, pkg.ReadInt(), pkg.ReadVector2i(), pkg.ReadString(), pkg.ReadInt());
                        break;
                    case Wire.C2S.Diag:
                        Main.Log.LogWarning("ThorsKist DIAG [" + name + "] " + pkg.ReadString());
                        break;
                    case Wire.C2S.ConsumeForCraft:
                        // no reply is sent for a craft consume
                        ConsumeForCraft(senderPeer, who, at, pkg);
                        break;
                }
            }
            catch (Exception e)
            {
                // A malformed message or failing handler is only logged; changes a handler made
                // before the exception remain in memory.
                Main.Log.LogError("ThorsKist: bad message from peer " + senderPeer + ": " + e);
            }
        }

        /// <summary>
        /// Does the player id in a message belong to the character that the
        /// sending peer is playing?
        /// </summary>
        private static bool SenderIs(long senderPeer, long playerId)
        {
            // The host's own messages come from its own uid and are checked against the local
            // player; a remote peer is checked against the playerID stored on its character's ZDO.
            if (ZNet.instance == null) return false;
            if (senderPeer == ZNet.GetUID())
                return Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == playerId;

            var peer = ZNet.instance.GetPeer(senderPeer);
            if (peer == null || ZDOMan.instance == null) return false;
            var zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            return zdo != null && zdo.GetLong("playerID", 0L) == playerId;
        }

        /// <summary>
        /// A missing name becomes the player's name plus "'s hird", and any name is cut to 40
        /// characters; the new hird is anchored where the founder stands.
        /// </summary>
        private static void CreateHird(long peer, long playerId, string playerName, Vector3 pos, string name)
        {
            if (VaultOf(playerId) != null) { Deny(peer, "You already belong to a hird."); return; }
            if (string.IsNullOrEmpty(name)) name = playerName + "'s hird";
            if (name.Length > 40) name = name.Substring(0, 40);

            var h = new Hird
            {
                Id      = Guid.NewGuid().ToString("N"),
                Name    = name,
                OwnerId = playerId,
                Anchor  = pos,
            };
            // The founder is the first member, so at founding Members[0] is the owner.
            h.Members.Add(new HirdMember(playerId, playerName));

            var vault = new Vault { Hird = h, Inventory = NewInventory(h) };
            Vaults.Add(vault);
            MarkDirty();

            // Founding passes 0 as the payer id, whereas SetAnchor passes the founder's id.
            AnnounceAnchor(vault, 0L);
            // Example: with MinHirdSize 3 the toast asks for at least 2 more members.
            Toast(peer, "Hird \"" + name + "\" founded. Invite at least " + (Main.MinHirdSize.Value - 1) + " more to unlock the Kist.");
            SendState(playerId);
        }

        /// <summary>
        /// Checks run in order: the inviter must own a hird, the target must be in no hird and hold
        /// no invite from this one.
        /// </summary>
        private static void Invite(long peer, long playerId, string playerName, long targetId, string targetName)
        {
            var v = VaultOf(playerId);
            if (v == null) { Deny(peer, "You are not in a hird."); return; }
            if (v.Hird.OwnerId != playerId) { Deny(peer, "Only the hird's founder may invite."); return; }
            if (v.Hird.IsMember(targetId)) { Deny(peer, targetName + " is already in your hird."); return; }
            if (VaultOf(targetId) != null) { Deny(peer, targetName + " already belongs to another hird."); return; }
            if (v.Hird.IsInvited(targetId)) { Deny(peer, targetName + " has already been invited."); return; }

            // The inviter's name is stored with the invite so SendState can show who made the
            // offer.
            v.Hird.Invites.Add(new HirdInvite { PlayerId = targetId, Name = targetName, FromPlayerId = playerId, FromName = playerName });
            MarkDirty();

            Toast(peer, "Invited " + targetName + ".");
            // SendStateToHird also reaches invitees, so an online target sees the new offer.
            SendStateToHird(v);
        }

        private static void AcceptInvite(long peer, long playerId, string playerName)
        {
            // The invite is looked up before membership is checked; only this hird's invites for
            // the player are removed below.
            var v = VaultWithInviteFor(playerId);
            if (v == null) { Deny(peer, "That invitation is no longer open."); return; }
            if (VaultOf(playerId) != null) { Deny(peer, "You already belong to a hird."); return; }

            v.Hird.Invites.RemoveAll(i => i.PlayerId == playerId);
            v.Hird.Members.Add(new HirdMember(playerId, playerName));
            MarkDirty();

            SendStateToHird(v);
            ToastHird(v, playerName + " has joined the hird.");
        }

        /// <summary>
        /// Acts only on the first hird holding an invite for the player and does nothing when there
        /// is none.
        /// </summary>
        private static void DeclineInvite(long playerId)
        {
            var v = VaultWithInviteFor(playerId);
            if (v == null) return;
            v.Hird.Invites.RemoveAll(i => i.PlayerId == playerId);
            MarkDirty();
            SendStateToHird(v);
            // The hird's state went to members and remaining invitees; the decliner is no longer
            // among them.
            SendState(playerId); // so their own panel clears the offer
        }

        private static void Kick(long peer, long playerId, long targetId)
        {
            var v = VaultOf(playerId);
            if (v == null) { Deny(peer, "You are not in a hird."); return; }
            if (v.Hird.OwnerId != playerId) { Deny(peer, "Only the hird's founder may remove members."); return; }
            // Only the founder may kick, and the founder cannot kick themselves.
            if (targetId == playerId) { Deny(peer, "Disband the hird instead."); return; }

            // The name is taken before removal, since MemberName looks it up among the members.
            string gone = v.Hird.MemberName(targetId);
            v.Hird.Members.RemoveAll(m => m.PlayerId == targetId);
            // The target's pending invite to this hird is dropped as well.
            v.Hird.Invites.RemoveAll(i => i.PlayerId == targetId);
            MarkDirty();

            ToastHird(v, gone + " was removed from the hird.");
            SendStateToHird(v);
            // Sent after removal, so the target receives the "not in a hird" form of the state.
            SendState(targetId); // so their own panel clears
        }

        /// <summary>
        /// A founder who is the only member goes through Disband, which keeps them in the hird if
        /// the Kist still holds items; a founder with others hands ownership to the first remaining
        /// member in list order.
        /// </summary>
        private static void Leave(long peer, long playerId)
        {
            var v = VaultOf(playerId);
            if (v == null) return;

            if (v.Hird.OwnerId == playerId)
            {
                // The last member leaving disbands the hird, so the Kist must be empty.
                if (v.Hird.Members.Count == 1) { Disband(peer, playerId); return; }

                // Founder leaving hands the hird on to the next member.
                v.Hird.Members.RemoveAll(m => m.PlayerId == playerId);

                if (v.Hird.Members.Count > 0)
                {
                    v.Hird.OwnerId = v.Hird.Members[0].PlayerId;
                }
            }
            else
            {
                v.Hird.Members.RemoveAll(m => m.PlayerId == playerId);
            }

            MarkDirty();
            SendStateToHird(v);
            // Sent after removal so the leaver's panel shows no hird.
            SendState(playerId);
        }

        /// <summary>
        /// Only the founder may rename; the name is trimmed, a null name counts as empty, and the
        /// result is cut to 40 characters.
        /// </summary>
        private static void Rename(long peer, long playerId, string name)
        {
            var v = VaultOf(playerId);
            if (v == null) { Deny(peer, "You are not in a hird."); return; }
            if (v.Hird.OwnerId != playerId) { Deny(peer, "Only the hird's founder may rename it."); return; }

            name = (name ?? "").Trim();
            if (name.Length == 0) { Deny(peer, "A hird needs a name."); return; }
            if (name.Length > 40) name = name.Substring(0, 40);
            // An unchanged name returns before MarkDirty, so nothing is saved or announced.
            if (name == v.Hird.Name) return;

            string was = v.Hird.Name;
            v.Hird.Name = name;
            MarkDirty();

            ToastHird(v, "\"" + was + "\" is now \"" + name + "\".");
            SendStateToHird(v);
        }

        /// <summary>
        /// Only the founder may disband, and only when the Kist holds no stacks.
        /// </summary>
        private static void Disband(long peer, long playerId)
        {
            var v = VaultOf(playerId);
            if (v == null) return;
            if (v.Hird.OwnerId != playerId) { Deny(peer, "Only the hird's founder may disband it."); return; }

            // The Kist must be empty before the hird can go, so no item
            // is destroyed with it.
            if (v.Inventory.NrOfItems() > 0)
            {
                Deny(peer, "Empty the Kist before disbanding -- " + v.Inventory.NrOfItems() + " stack(s) would be destroyed.");
                return;
            }

            // Members are copied before the vault is removed, because SendState afterwards must
            // find each of them in no hird.
            var wasMembers = new List<HirdMember>(v.Hird.Members);
            Vaults.Remove(v);
            MarkDirty();

            foreach (var m in wasMembers)
            {
                // every former member learns the hird is gone
                SendState(m.PlayerId);
            }
        }

        /// <summary>
        /// May the Kist stand here? Every member who is online must be close,
        /// and enough of them must be online.
        /// </summary>
        private static bool MayReanchor(Vault v, Vector3 at, out string why)
        {
            // Offline members are skipped entirely and online ones must each be fresh and within
            // AnchorRadius of the proposed spot. Example: MinHirdSize 3, four members, two online
            // and close gives "2 of 3 online".
            why = null;

            int online = 0;
            foreach (var m in v.Hird.Members)
            {
                if (!IsConnected(m.PlayerId)) continue; // offline members are not counted
                online++;

                // A missing or stale position refuses the move, so the check never relies on an
                // old location.
                if (!PosByPlayer.TryGetValue(m.PlayerId, out var p)
                    || !PosSeenAt.TryGetValue(m.PlayerId, out var seenAt)
                    || Time.realtimeSinceStartup - seenAt > 20f)
                {
                    why = "Still waiting to hear where " + m.Name + " is.";
                    return false;
                }

                float d = Vector3.Distance(p, at);
                if (d > Main.AnchorRadius.Value)
                {
                    why = m.Name + " is " + Mathf.RoundToInt(d) + "m away. Everyone must be within " + Mathf.RoundToInt(Main.AnchorRadius.Value) + "m.";
                    return false;
                }
            }

            // Counted after the loop, so a distant or unknown member is reported before a shortage
            // of online members.
            if (online < Main.MinHirdSize.Value)
            {
                why = "The hird must be gathered: " + online + " of " + Main.MinHirdSize.Value + " online.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reply layout: allowed flag, reason (empty when allowed), anchor cost prefab name, cost
        /// amount; the cost fields follow in every case.
        /// </summary>
        private static void SendAnchorStatus(long peer, long playerId, Vector3 at)
        {
            var v = VaultOf(playerId);
            var pkg = NewReply(Wire.S2C.AnchorStatus);

            if (v == null || v.Hird.OwnerId != playerId)
            {
                pkg.Write(false);
                pkg.Write(v == null ? "You are not in a hird." : "Only the hird's founder may move the Kist.");
            }
            else
            {
                bool can = MayReanchor(v, at, out string why);
                pkg.Write(can);
                pkg.Write(can ? "" : why);
            }

            pkg.Write(Main.AnchorCostPrefab.Value ?? "");
            pkg.Write(Main.AnchorCostAmount.Value);
            SendToPeer(peer, pkg);
        }

        /// <summary>
        /// The founder's reported position becomes the anchor; MayReanchor is run again here
        /// because members may have moved since the last query.
        /// </summary>
        private static void SetAnchor(long peer, long playerId, Vector3 pos)
        {
            var v = VaultOf(playerId);
            if (v == null) { Deny(peer, "You are not in a hird."); return; }
            if (v.Hird.OwnerId != playerId) { Deny(peer, "Only the hird's founder may move the Kist."); return; }

            if (!MayReanchor(v, pos, out string why)) { Deny(peer, why); return; }

            v.Hird.Anchor = pos;
            MarkDirty();

            ToastHird(v, "The Kist has been anchored to a new location.");
            AnnounceAnchor(v, playerId);
            SendStateToHird(v);
        }

        /// <summary>
        /// Every vault operation -- deposit, take and craft -- routes through
        /// here: the hird must be big enough and the player near the anchor.
        /// </summary>
        private static bool Usable(Vault v, Vector3 pos, float radius, out string why)
        {
            // Members.Count counts every member, online or not. Example: a radius of 10 with the
            // player 12.4m away is refused as "12m of 10m".
            why = null;
            // Below the minimum size the Kist is shut.
            if (v.Hird.Members.Count < Main.MinHirdSize.Value)
            {
                why = "The Kist stays shut until the hird has " + Main.MinHirdSize.Value + " members.";
                return false;
            }

            // With unlimited range the distance check is skipped, but the size rule above still
            // applies.
            if (Main.UnlimitedRange.Value) return true;

            float d = Vector3.Distance(pos, v.Hird.Anchor);
            if (d > radius)
            {
                why = "Too far from the Kist (" + Mathf.RoundToInt(d) + "m of " + Mathf.RoundToInt(radius) + "m).";
                return false;
            }
            return true;
        }

        /// <summary>
        /// The token is echoed in Ack or Reject so the client can match the reply to its request.
        /// </summary>
        private static void Deposit(long peer, long playerId, string playerName, Vector3 pos, int token, ZPackage items)
        {
            var v = VaultOf(playerId);
            if (v == null) { Reject(peer, token, "You are not in a hird."); return; }
            if (!Usable(v, pos, Main.DepositRadius.Value, out var why)) { Reject(peer, token, why); return; }

            var stacks = ItemWire.ReadItems(items);
            if (stacks.Count == 0) { Reject(peer, token, "Nothing to store."); return; }

            // Check the whole batch fits before moving any of it, so a full
            // kist does not end with half the pile missing. The stacks are tried
            // together on a copy of the kist, as each may fit alone but not all.
            var copy = new ZPackage();
            // The vault is round-tripped into a fresh inventory of the same size, which takes the
            // trial adds while the real inventory stays untouched.
            v.Inventory.Save(copy);
            var trial = NewInventory(v.Hird);
            trial.Load(new ZPackage(copy.GetArray()));
            foreach (var s in stacks)
            {
                // Example: two stacks that each fit one free slot pass alone, but the second fails
                // once the first fills that slot, so the whole deposit is refused.
                if (!trial.CanAddItem(s, s.m_stack)) { Reject(peer, token, "The Kist is full."); return; }
                trial.AddItem(s.Clone());
            }
            // The real add runs only after every stack fitted on the trial copy.
            foreach (var s in stacks) v.Inventory.AddItem(s);

            MarkDirty();
            Ack(peer, token);
            // Other members get the deposit effect at the depositor's position, then everyone's
            // state is refreshed.
            AnnounceDeposit(v, playerId, pos);
            SendStateToHird(v);
        }

        /// <summary>
        /// Refusals go out through Reject with the token; a success sends a TakeResult carrying the
        /// token and the taken item.
        /// </summary>
        private static void Take(long peer, long playerId, Vector3 pos, int token, Vector2i slot, string expectName, int amount)
        {
            var v = VaultOf(playerId);
            if (v == null) { Reject(peer, token, "You are not in a hird."); return; }
            if (!Usable(v, pos, Main.TakeRadius.Value, out var why)) { Reject(peer, token, why); return; }

            var it = v.Inventory.GetItemAt(slot.x, slot.y);
            if (it == null)
            {
                Reject(peer, token, "That item is already gone.");
                return;
            }
            // Authority lives here: the client only offers slots it last saw,
            // and that list can be seconds old by the time the click lands.
            if (it.m_shared.m_name != expectName)
            {
                // A slot now holding a different item is treated as gone, so the player never
                // takes something they did not click.
                Reject(peer, token, "That item is already gone.");
                return;
            }

            // Zero, negative or oversized amounts mean the whole stack. Example: stack 50 and
            // amount 20 leaves 30; amount 80 takes all 50 and empties the slot.
            if (amount <= 0 || amount > it.m_stack) amount = it.m_stack;

            // The clone is taken before the stored stack shrinks, so the reply carries the taken
            // count and the vault keeps the rest.
            var taken = it.Clone();
            taken.m_stack = amount;

            if (amount >= it.m_stack)
            {
                v.Inventory.RemoveItem(it);
            }
            else
            {
                it.m_stack -= amount;
            }

            MarkDirty();

            var ok = NewReply(Wire.S2C.TakeResult);
            ok.Write(token);
            var blob = new ZPackage();
            ItemWire.WriteItem(blob, taken);
            ok.Write(blob);
            SendToPeer(peer, ok);

            SendStateToHird(v);
        }

        /// <summary>
        /// The craft drew on the Kist. Check once more where it happened
        /// before taking the materials.
        /// </summary>
        private static void ConsumeForCraft(long peer, long playerId, Vector3 pos, ZPackage pkg)
        {
            // Never replies to the client. Payload: a count, then a name, wanted amount and
            // quality for each entry.
            var v = VaultOf(playerId);
            if (v == null) return;
            if (!Usable(v, pos, Main.CraftRadius.Value, out var why))
            {
                Main.Log.LogWarning("ThorsKist: refused a craft consume from player " + playerId + " -- " + why);
                return;
            }

            // Every entry is read in full before any skip, so later entries stay aligned in the
            // package.
            int n = pkg.ReadInt();
            bool took = false;
            for (int i = 0; i < n; i++)
            {
                string name = pkg.ReadString();
                int want  = pkg.ReadInt();
                int qual  = pkg.ReadInt();
                if (want <= 0) continue;

                // Take what is there rather than refusing outright.
                int have = KistStock.Count(v.Inventory, name, qual);
                // Example: want 5 with 3 in stock logs a shortfall of 2 and takes 3.
                if (have < want)
                {
                    Main.Log.LogWarning("ThorsKist: craft consume short by " + (want - have) + " x " + name);
                    want = have;
                }
                if (want <= 0) continue;

                KistStock.Take(v.Inventory, name, want, qual);
                took = true;
            }

            // State is saved and sent only when something was actually removed.
            if (took)
            {
                MarkDirty();
                SendStateToHird(v);
            }
        }

        // ---- replies ---------------------------------------------------
        private static ZPackage NewReply(Wire.S2C op)
        {
            // Replies start with the same protocol int and opcode byte as incoming messages.
            var pkg = new ZPackage();
            pkg.Write(Wire.Protocol);
            pkg.Write((byte)op);
            return pkg;
        }

        private static void SendToPeer(long peer, ZPackage pkg)
        {
            // With no ZRoutedRpc instance the message is dropped without notice.
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, Wire.RpcToClient, pkg);
        }

        private static void SendToPlayer(long playerId, ZPackage pkg)
        {
            // A player who has never sent a verified message has no known peer, and the message is
            // dropped.
            if (PeerByPlayer.TryGetValue(playerId, out var peer)) SendToPeer(peer, pkg);
        }

        private static void Deny(long peer, string message)
        {
            var pkg = NewReply(Wire.S2C.Denied);
            pkg.Write(message);
            SendToPeer(peer, pkg);
        }

        private static void Toast(long peer, string message)
        {
            var pkg = NewReply(Wire.S2C.Toast);
            pkg.Write(message);
            SendToPeer(peer, pkg);
        }

        private static void ToastHird(Vault v, string message)
        {
            // A fresh package is built for each member.
            foreach (var m in v.Hird.Members)
            {
                var pkg = NewReply(Wire.S2C.Toast);
                pkg.Write(message);
                SendToPlayer(m.PlayerId, pkg);
            }
        }

        private static void AnnounceAnchor(Vault v, long payerPlayerId)
        {
            foreach (var m in v.Hird.Members)
            {
                var pkg = NewReply(Wire.S2C.AnchorSet);
                pkg.Write(v.Hird.Anchor);
                pkg.Write(payerPlayerId);
                SendToPlayer(m.PlayerId, pkg);
            }
        }

        private static void AnnounceDeposit(Vault v, long byPlayerId, Vector3 at)
        {
            // Not back to the one who deposited.
            foreach (var m in v.Hird.Members)
            {
                // The depositor is skipped; every other member gets the effect, wherever they are.
                if (m.PlayerId == byPlayerId) continue;
                var pkg = NewReply(Wire.S2C.DepositFx);
                pkg.Write(at);
                SendToPlayer(m.PlayerId, pkg);
            }
        }

        private static void Ack(long peer, int token)
        {
            // Used only by Deposit to confirm success.
            var pkg = NewReply(Wire.S2C.DepositAck);
            pkg.Write(token);
            SendToPeer(peer, pkg);
        }

        private static void Reject(long peer, int token, string why)
        {
            var pkg = NewReply(Wire.S2C.DepositRejected);
            pkg.Write(token);
            // A null reason is written as an empty string.
            pkg.Write(why ?? "");
            SendToPeer(peer, pkg);
        }

        private static void SendState(long playerId)
        {
            // Layout outside a hird: false, invite flag, then hird name and inviter name if
            // invited. Inside: true, hird header, minimum size and the inventory package. Both end
            // with the roster.
            var v = VaultOf(playerId);
            var pkg = NewReply(Wire.S2C.State);

            if (v == null)
            {
                pkg.Write(false);

                // Not in a hird: tell them about an open invitation, if any.
                var invitedTo = VaultWithInviteFor(playerId);
                if (invitedTo != null)
                {
                    pkg.Write(true);
                    pkg.Write(invitedTo.Hird.Name);
                    // When no invite entry is found, an empty inviter name is written.
                    var inv = invitedTo.Hird.Invites.Find(i => i.PlayerId == playerId);
                    pkg.Write(inv != null ? inv.FromName : "");
                }
                else
                {
                    pkg.Write(false);
                }
            }
            else
            {
                pkg.Write(true);
                v.Hird.WriteHeader(pkg);
                pkg.Write(Main.MinHirdSize.Value);

                var body = new ZPackage();
                v.Inventory.Save(body);
                pkg.Write(body);
            }

            // The roster is written for the recipient, so it leaves them out.
            WriteRoster(pkg, playerId);
            SendToPlayer(playerId, pkg);
        }

        private static void WriteRoster(ZPackage pkg, long forPlayer)
        {
            // Lists connected, named players other than the recipient who are in no hird, as a
            // count followed by id and name pairs.
            var rows = new List<KeyValuePair<long, string>>();
            foreach (var kv in NameByPlayer)
            {
                if (kv.Key == forPlayer) continue;
                if (!IsConnected(kv.Key)) continue;
                // Each check scans all vaults, so the cost grows with players times hirds.
                if (VaultOf(kv.Key) != null) continue; // already in a hird, not invitable
                rows.Add(kv);
            }
            pkg.Write(rows.Count);
            foreach (var kv in rows)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value);
            }
        }

        private static bool IsConnected(long playerId)
        {
            // Only players who have sent at least one verified message can count as connected.
            if (!PeerByPlayer.TryGetValue(playerId, out var peer)) return false;
            if (ZNet.instance == null) return false;
            // The host never appears in their own server's peer list, so its
            // uid is "connected" without a peer object to back it up:
            if (peer == ZNet.GetUID()) return true;
            // Remote players count only while the network still has their peer.
            return ZNet.instance.GetPeer(peer) != null;
        }

        private static void SendStateToHird(Vault v)
        {
            foreach (var m in v.Hird.Members) SendState(m.PlayerId);
            // Invitees get the hird's state too, so their open offer appears or clears.
            foreach (var i in v.Hird.Invites)  SendState(i.PlayerId);
        }

        public static void BroadcastRoster()
        {
            // Works from a snapshot of the keys; every connected known player receives full state,
            // members with their Kist inventory included.
            foreach (var pid in new List<long>(NameByPlayer.Keys))
            {
                if (IsConnected(pid)) SendState(pid);
            }
        }
    }
}
