using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace GoldBiter
{
    // The house. Every pull accrues to a shared jackpot for that machine type, and the jackpot pays out in gold when somebody rolls it.
    //
    // The standing is kept per machine type rather than per machine, so that "Moxxi's" means one thing wherever it sits.
    internal static class GoldBiterLedger
    {
        public const int Seed = 100;
        public const int Stake = 5;
        public const int Odds = 200;
        private const int RecentCount = 4;
        private const string KeyPrefix = "GoldBiter_Pot_";

        private sealed class Board
        {
            public bool Loaded;
            public int Pot = Seed;
            public readonly List<string> Recent = new List<string>();
        }

        private static readonly Dictionary<string, Board> s_boards = new Dictionary<string, Board>();

        public static int PotOf(string type)
        {
            return BoardFor(type).Pot;
        }

        // What every sign says: the pot, then the most recent payouts.
        public static string SignText(string type)
        {
            Board board = BoardFor(type);
            string text = "JACKPOT  " + board.Pot.ToString(CultureInfo.InvariantCulture);
            if (board.Recent.Count == 0)
            {
                return text + "\nno payouts yet";
            }
            for (int i = 0; i < board.Recent.Count; i++)
            {
                text = text + "\n" + board.Recent[i];
            }
            return text;
        }

        // Called once per successful pull, on the server. Returns the gold paid out for it (0 almost always). Server-only because the pot itself is a server
        // global key, and two clients accruing separately would each pay the full jackpot out of their own purse.
        public static int Pull(string type, string payout)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return 0; // the caller is a client; Commit() routes it here
            }
            if (string.IsNullOrEmpty(type))
            {
                type = "moxxi"; // legacy callers that did not say
            }
            // Types longer than 24 characters are cut, so the key name stays bounded.
            if (type.Length > 24)
            {
                type = type.Substring(0, 24);
            }
            payout = Clean(payout);
            Board board = BoardFor(type);
            board.Pot += Stake;
            int won = 0;
            // Range with int bounds excludes the max, so this is a 1-in-200 roll over 0..199. The
            // stake is added first, so the winning pull's own 5 is in the payout: three dry pulls
            // take 100 to 115, and a win on the fourth pays 120.
            if (UnityEngine.Random.Range(0, Odds) == 0)
            {
                won = board.Pot;
                board.Pot = Seed;
            }
            if (won > 0)
            {
                Remember(board, "JACKPOT " + won.ToString(CultureInfo.InvariantCulture));
            }
            if (!string.IsNullOrEmpty(payout))
            {
                Remember(board, payout);
            }
            Save(type, board);
            GoldBiterSign.RefreshAll();
            GoldBiterPlugin.Log.LogInfo("Gold-Biter: " + type + " jackpot " + board.Pot + (won > 0 ? ", paid " + won : "") + ".");
            return won;
        }

        // Called from either side. The server runs the resolution itself; a client raises an RPC to the server instead, because a client working
        // the ledger for itself would pay the jackpot out of its own purse.
        public static int Commit(string type, string payout, ZNetView view)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                return Pull(type, payout);
            }
            // With no server peer nothing is sent, and the pull still returns 0.
            ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            if (view != null && view.IsValid() && server != null)
            {
                // Nulls go as empty strings, and Pull turns an empty type back into "moxxi".
                view.InvokeRPC(server.m_uid, "GoldBiter_Ledger", new object[] { type ?? "", payout ?? "" });
            }
            return 0; // the payout is announced by whoever is listening to it, not echoed back here
        }

        private static void Remember(Board board, string line)
        {
            // Newest first, at most four. On a win the payout line is inserted after the jackpot
            // line, so it shows above it.
            board.Recent.Insert(0, line);
            while (board.Recent.Count > RecentCount)
            {
                board.Recent.RemoveAt(board.Recent.Count - 1);
            }
        }

        private static Board BoardFor(string type)
        {
            if (string.IsNullOrEmpty(type))
            {
                type = "moxxi"; // legacy callers that did not say
            }
            Board board;
            if (!s_boards.TryGetValue(type, out board))
            {
                board = new Board();
                s_boards[type] = board;
            }
            if (!board.Loaded)
            {
                // Flagged before reading, so a missing or unreadable key is not retried on the
                // server. There the in-memory board stays authoritative after the first read.
                board.Loaded = true;
                Read(type, board);
            }
            else if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                // Re-read when not the server, or a client would never see the jackpot change from under it.
                Read(type, board);
            }
            return board;
        }

        private static void Read(string type, Board board)
        {
            if (ZoneSystem.instance == null)
            {
                return;
            }
            string raw;
            try
            {
                if (!ZoneSystem.instance.GetGlobalKey(KeyPrefix + type, out raw) || string.IsNullOrEmpty(raw))
                {
                    return;
                }
            }
            catch
            {
                return;
            }
            string[] parts = raw.Split('|');
            int pot;
            // An unparsable pot leaves the board exactly as it was, recent lines included.
            if (parts.Length == 0 || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out pot))
            {
                return;
            }
            // A stored pot below the seed is lifted to it, so a stored 40 reads as 100.
            board.Pot = Mathf.Max(Seed, pot);
            board.Recent.Clear();
            // Keeps the first four non-empty lines; empty fields are skipped.
            for (int i = 1; i < parts.Length && board.Recent.Count < RecentCount; i++)
            {
                if (!string.IsNullOrEmpty(parts[i]))
                {
                    board.Recent.Add(parts[i]);
                }
            }
        }

        private static void Save(string type, Board board)
        {
            if (ZoneSystem.instance == null)
            {
                return;
            }
            string raw = board.Pot.ToString(CultureInfo.InvariantCulture);
            for (int i = 0; i < board.Recent.Count; i++)
            {
                raw = raw + "|" + board.Recent[i];
            }
            try
            {
                // Remove first - SetGlobalKey keeps an existing key rather than replacing it, so the pot would never move off its seed.
                ZoneSystem.instance.RemoveGlobalKey(KeyPrefix + type);
                // The type and the encoded pot share one key string, split by a space. Read asks
                // for the same prefix plus type and parses what comes back as "pot|line|line".
                ZoneSystem.instance.SetGlobalKey(KeyPrefix + type + " " + raw);
            }
            catch (Exception ex)
            {
                GoldBiterPlugin.Log.LogWarning("Gold-Biter: could not store the " + type + " jackpot: " + ex.Message);
            }
        }

        // The payout string goes into both the sign line and a console message - keep it short and free of anything that would split the "|" encoding.
        private static string Clean(string payout)
        {
            if (string.IsNullOrEmpty(payout))
            {
                return "";
            }
            // Strip the separator so Read splits back the same entries. Anything over 40
            // characters is cut.
            payout = payout.Replace("|", " ").Trim();
            if (payout.Length > 40)
            {
                payout = payout.Substring(0, 40);
            }
            return payout;
        }
    }
}
