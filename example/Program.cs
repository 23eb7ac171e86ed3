// The host example: plays the game with BepInEx loading the plug-in into a running world, and the player's keys.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using GoldBiter;
using UnityEngine;

internal static class Program
{
    /// <summary>
    /// Length of one frame in seconds; each loop pass hands this to Engine.Frame, then sleeps until
    /// wall-clock time catches up, so the loop aims at 30 frames a second.
    /// </summary>
    private const float Step = 1f / 30f;
    private static Player s_player;

    private static void Main()
    {
        s_player = World.Boot();
        // BepInEx's side: one manager object, the plug-in added to it; settings in BepInEx/config/.
        new GameObject("BepInEx_Manager").AddComponent<GoldBiterPlugin>();
        Console.WriteLine("Commands: build, look, e, pack, use N, wait S, quit");

        // Console.ReadLine blocks, so a background thread reads input and passes lines to the
        // frame loop through this thread-safe queue. IsBackground lets the process exit after a
        // typed quit while that thread still waits in ReadLine.
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) lines.Add(line);
            // At end of input a quit is queued, so the loop stops instead of running on with no
            // more commands.
            lines.Add("quit");
        }) { IsBackground = true }.Start();

        var clock = Stopwatch.StartNew();
        // Wall-clock time, in seconds since the stopwatch started, when the next frame is due. It
        // grows by Step each pass and is never reset from the clock, so a slow frame is made up by
        // shorter sleeps afterwards.
        double next = 0;
        // Game time before which queued commands are held back: after "wait 2" at a Time.time of
        // 5, nothing more is taken until Time.time reaches 7.
        float waitUntil = 0f;
        while (true)
        {
            Engine.Frame(Step);
            // At most one command is taken per frame. During a wait, commands stay queued rather
            // than being dropped.
            if (Time.time >= waitUntil && lines.TryTake(out string command))
            {
                Console.WriteLine("> " + command);
                // RemoveEmptyEntries stops runs of spaces from producing empty words. A blank line
                // gives no words and does nothing.
                string[] words = command.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 0 && words[0] == "quit") break;
                // A "wait" with no number has only one word, so it falls through to Run and is
                // reported as unknown.
                if (words.Length > 1 && words[0] == "wait")
                    waitUntil = Time.time + float.Parse(words[1], CultureInfo.InvariantCulture);
                else if (words.Length > 0) Run(words);
            }
            next += Step;
            // Milliseconds left until the next frame is due. After 3 frames next is 0.1 s; with
            // 0.08 s elapsed, the loop sleeps 20 ms. A negative value means the loop is behind,
            // and the sleep is skipped.
            int sleep = (int)((next - clock.Elapsed.TotalSeconds) * 1000);
            if (sleep > 0) Thread.Sleep(sleep);
        }
    }

    private static void Run(string[] words)
    {
        switch (words[0])
        {
            case "build": Build(); break;
            case "look": Look(); break;
            case "e": Use(); break;
            case "pack": Pack(); break;
            // A bare "use" passes an empty slot, which UseSlot reports as missing.
            case "use": UseSlot(words.Length > 1 ? words[1] : ""); break;
            default: Console.WriteLine("Unknown command. Commands: build, look, e, pack, use N, wait S, quit"); break;
        }
    }

    /// The machine's piece from the Hammer, placed 3 m ahead with its face toward the player.
    private static void Build()
    {
        GameObject hammer = ObjectDB.instance.GetItemPrefab("Hammer");
        PieceTable table = hammer != null ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
        Piece piece = null;
        // The piece is matched by display name in the Hammer's piece table. The loop does not stop
        // at the first match, so the last matching entry wins.
        if (table != null)
            foreach (GameObject go in table.m_pieces)
                if (go.GetComponent<Piece>() is Piece p && p.m_name == GoldBiterMachine.DisplayName) piece = p;
        if (piece == null)
        {
            Console.WriteLine("The Hammer has no " + GoldBiterMachine.DisplayName + " yet.");
            return;
        }
        // The spot is 3 m along the player's facing direction, and the piece takes the player's
        // own rotation.
        Vector3 pos = s_player.transform.position + s_player.transform.forward * 3f;
        bool placed = s_player.PlacePiece(piece, pos, s_player.transform.rotation);
        Console.WriteLine(placed ? "Placed " + piece.m_name + " at " + pos + "." : "Nothing was placed.");
    }

    private static GameObject Hover()
    {
        // Only the hovered object is used; the character out value is discarded.
        s_player.FindHoverObject(out GameObject hover, out Character _);
        return hover;
    }

    private static void Look()
    {
        // GetComponentInParent finds the component whether it sits on the hovered object itself or
        // on one of its parents.
        Hoverable h = Hover()?.GetComponentInParent<Hoverable>();
        Console.WriteLine(h == null ? "Nothing to look at." : h.GetHoverName() + "\n" + h.GetHoverText());
    }

    private static void Use()
    {
        Interactable i = Hover()?.GetComponentInParent<Interactable>();
        if (i == null) Console.WriteLine("Nothing to use.");
        else i.Interact(s_player, false, false);
    }

    private static void Pack()
    {
        // The "0.#" format drops a zero decimal: 25 prints as 25 and 24.5 as 24.5.
        Console.WriteLine("Health " + s_player.GetHealth().ToString("0.#", CultureInfo.InvariantCulture));
        List<ItemDrop.ItemData> items = s_player.GetInventory().GetAllItems();
        // Slots are numbered from 1 so they match what "use N" takes. Each tooltip line is
        // indented under its item by replacing its newlines.
        for (int i = 0; i < items.Count; i++)
            Console.WriteLine((i + 1) + ". " + Localization.instance.Localize(items[i].m_shared.m_name) + " x" + items[i].m_stack
                + "\n   " + items[i].GetTooltip(-1).Replace("\n", "\n   "));
    }

    private static void UseSlot(string slot)
    {
        List<ItemDrop.ItemData> items = s_player.GetInventory().GetAllItems();
        // N counts from 1, so slot 1 is items[0]. A missing or non-numeric slot, or one outside 1
        // to Count, is rejected.
        if (!int.TryParse(slot, out int n) || n < 1 || n > items.Count)
        {
            Console.WriteLine("No slot " + slot + ".");
            return;
        }
        s_player.UseItem(s_player.GetInventory(), items[n - 1], true);
    }
}
