/*
 * Serves a small tuning page for the slot machines over HTTP on the loopback address and hands
 * every change it receives to the thread that calls Pump. Start binds an HttpListener and starts a
 * background thread, where Listen blocks on each request and routes it through Handle. The page
 * and /state are answered straight from the listener thread. /apply, /toggle and /save only queue
 * a closure in s_main and reply at once, so their "ok" means the work was queued, not that it ran.
 * Pump then runs the queued closures in arrival order on its caller's thread, which is where the
 * game state actually changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using UnityEngine;

namespace GoldBiter
{
    internal static class GoldBiterWeb
    {
        /// <summary>
        /// Work posted by the listener thread and drained by Pump; every access is under a lock on
        /// this queue itself.
        /// </summary>
        private static readonly Queue<Action> s_main = new Queue<Action>();

        /// <summary>
        /// Non-null while the listener is running; Start treats it as the "already started" flag.
        /// </summary>
        private static HttpListener s_listener;
        private static Thread s_thread;
        /// <summary>
        /// The page HTML, built once in Start and sent unchanged to every request for the root
        /// page.
        /// </summary>
        private static string s_page;

        public static void Start()
        {
            // The page is skipped only when the setting exists and is false; a missing setting
            // leaves it on.
            if (GoldBiterPlugin.EnableWebGui != null && !GoldBiterPlugin.EnableWebGui.Value)
            {
                return;
            }

            // A second call keeps the running listener instead of binding the port twice.
            if (s_listener != null)
            {
                return;
            }

            // Falls back to this port only when the port setting is absent.
            int port = GoldBiterPlugin.WebPort != null
                ? GoldBiterPlugin.WebPort.Value
                : 8802;

            s_page = Page();
            s_listener = new HttpListener();
            s_listener.Prefixes.Add("http://127.0.0.1:" + port + "/");

            try
            {
                // Can throw, for example when another process already holds the port.
                s_listener.Start();
            }
            catch (Exception e)
            {
                GoldBiterPlugin.Log.LogWarning("Gold-Biter: reel page did not start: " + e.Message);
                // Clearing the field lets a later Start try again.
                s_listener = null;
                return;
            }

            // A background thread does not keep the process alive when the game exits.
            s_thread = new Thread(Listen) { IsBackground = true, Name = "GoldBiterWeb" };
            s_thread.Start();
            GoldBiterPlugin.Log.LogInfo("Gold-Biter: reel page at http://127.0.0.1:" + port + "/");
        }

        /// <summary>
        /// Drains the queue until it is empty, including work that other requests add while this
        /// call is running.
        /// </summary>
        public static void Pump()
        {
            while (true)
            {
                Action work;

                // The lock is held only while dequeuing, so the listener can keep enqueuing while
                // a job runs.
                lock (s_main)
                {
                    if (s_main.Count == 0)
                    {
                        break;
                    }

                    work = s_main.Dequeue();
                }

                // A failing job is logged and the remaining jobs still run.
                try
                {
                    work();
                }
                catch (Exception e)
                {
                    GoldBiterPlugin.Log.LogWarning("Gold-Biter: reel page failed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Runs on the listener thread and handles one request at a time.
        /// </summary>
        private static void Listen()
        {
            // The loop ends once the listener is cleared or stopped.
            while (s_listener != null && s_listener.IsListening)
            {
                HttpListenerContext context;

                try
                {
                    // Blocks until a request arrives, and throws when the listener is stopped or
                    // closed, which ends the loop.
                    context = s_listener.GetContext();
                }
                catch (Exception)
                {
                    break;
                }

                try
                {
                    Handle(context);
                }
                catch (Exception e)
                {
                    // Replies 500 with the exception message. If the response was already sent,
                    // TryText swallows the second failure.
                    TryText(context, 500, e.Message, "text/plain");
                }
            }
        }

        /// <summary>
        /// Matching uses the exact path and, for the write routes, the method. A GET to /apply, for
        /// example, falls through to 404.
        /// </summary>
        private static void Handle(HttpListenerContext context)
        {
            // AbsolutePath drops the query string, so "/state?x=1" still matches "/state".
            string path = context.Request.Url.AbsolutePath;

            if (path == "/" || path == "/index.html")
            {
                TryText(context, 200, s_page, "text/html; charset=utf-8");
                return;
            }

            if (path == "/state")
            {
                // Any method is accepted here, and the JSON text is read on the listener thread,
                // not through the queue.
                TryText(context, 200, GoldBiterTune.Json, "application/json");
                return;
            }

            if (path == "/apply" && context.Request.HttpMethod == "POST")
            {
                // The body is read now on the listener thread, so the closure captures plain text
                // instead of the request object.
                string body = ReadBody(context.Request);

                lock (s_main)
                {
                    // ApplyJson runs later inside Pump. A body it rejects still gets "ok" here,
                    // and its error only reaches the log.
                    s_main.Enqueue(() => GoldBiterTune.ApplyJson(body));
                }

                TryText(context, 200, "{\"ok\":true}", "application/json");
                return;
            }

            if (path == "/toggle" && context.Request.HttpMethod == "POST")
            {
                string body = ReadBody(context.Request);

                lock (s_main)
                {
                    // The page posts a bare action name such as "lever" or "fish". It is trimmed
                    // here, and a null body becomes an empty string.
                    s_main.Enqueue(() => GoldBiterTune.Act(body != null ? body.Trim() : ""));
                }

                TryText(context, 200, "{\"ok\":true}", "application/json");
                return;
            }

            if (path == "/save" && context.Request.HttpMethod == "POST")
            {
                lock (s_main)
                {
                    // No body is read; the save runs in Pump like the other writes.
                    s_main.Enqueue(GoldBiterTune.Save);
                }

                TryText(context, 200, "{\"ok\":true}", "application/json");
                return;
            }

            TryText(context, 404, "not found", "text/plain");
        }

        /// <summary>
        /// Reads the whole request body as text. It uses the declared encoding, or UTF-8 when the
        /// request names none.
        /// </summary>
        private static string ReadBody(HttpListenerRequest request)
        {
            if (request.InputStream == null)
            {
                return "";
            }

            // Disposing the reader also closes the request's input stream.
            using (StreamReader reader = new StreamReader(
                       request.InputStream,
                       request.ContentEncoding ?? Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Writes a complete response in one go. Any failure, such as a client that has already
        /// left, is silently dropped.
        /// </summary>
        private static void TryText(HttpListenerContext context, int status, string body, string type)
        {
            try
            {
                // A null body is sent as an empty response instead of throwing.
                byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
                context.Response.StatusCode = status;
                context.Response.ContentType = type;
                // The length is set from the encoded byte count before writing, so multi-byte
                // characters are counted correctly.
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                // Closing the output stream is what finishes the response and sends it.
                context.Response.OutputStream.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds the page by placing the shared nav style and nav bar around this page's own CSS,
        /// markup and script.
        /// </summary>
        private static string Page()
        {
            // In the script, every slider id in keys is read on input, its label is updated, and a
            // 40 ms debounce posts all values plus the current cabinet to /apply. The nine drum
            // keys are also stored per cabinet in poses. Changing the cabinet before the first
            // load only records the name. After that, the change first flushes the pending send
            // with the old cabinet's values and then shows the new cabinet's stored pose. fill
            // skips the focused slider so a refresh does not fight a drag. load runs once at start
            // and 150 ms after each button. The one-second poll refreshes only the note and button
            // labels, and pauses for 2.5 s after a save so the saved message stays visible.
            return "<!DOCTYPE html><html><head><meta charset='utf-8'><title>Gold-Biter reels</title><style>\n"
                   + MelvoVia.Web.WebNav.Style + "\n"
                   + "body{margin:0;padding:0;background:#12171e;color:#e6edf3;font-family:'Segoe UI',Arial,sans-serif}\n"
                   + ".wrap{padding:18px 22px 40px;max-width:720px}\n"
                   + "h1{font-size:22px;margin:0 0 6px;color:#ffd760}\n"
                   + "p{color:#9fb0c0;line-height:1.45}\n"
                   + ".row{display:flex;gap:8px;align-items:center;margin:12px 0 18px}\n"
                   + "button{background:#3a2b4c;color:#efe0ff;border:1px solid #55406b;border-radius:6px;padding:8px 14px;cursor:pointer}\n"
                   + "button:hover{background:#4a3860}\n"
                   + "#note{min-height:1.2em}\n"
                   + ".card{background:#1a212b;border:1px solid #2b3b4c;border-radius:8px;padding:12px 14px;margin:0 0 12px}\n"
                   + ".card h2{margin:0 0 8px;font-size:16px;color:#ffd760}\n"
                   + "label{display:grid;grid-template-columns:110px 1fr 64px;gap:8px;align-items:center;margin:6px 0;font-size:13px}\n"
                   + "select{width:100%;background:#12171e;color:#e6edf3;border:1px solid #2b3b4c;border-radius:4px;padding:4px}\n"
                   + "input[type=range]{width:100%}\n"
                   + "b{text-align:right;font-weight:600;color:#d5e6f2}\n"
                   + "</style></head><body>\n"
                   + MelvoVia.Web.WebNav.Html("goldbiter")
                   + """

<div class='wrap'>
<h1>Gold-Biter reels</h1>
<p>Dragging moves the machines that are standing. Machine size and width apply to every cabinet. The count above the sliders is how many are in the loaded world. Save keeps the pose for the next launch. Pull is how far the handle drops.</p>
<div class='row'><button id='save' type='button'>Save to config</button><button id='swing' type='button'>Swing lever</button><button id='flip' type='button'>Flip swing</button><button id='chest' type='button'>Show chest</button><button id='grenade' type='button'>Show grenade</button><button id='drop' type='button'>Drop grenade</button><button id='thor' type='button'>Thor</button><button id='odin' type='button'>Odin</button><button id='fish' type='button'>Drop fish</button><button id='fishmark' type='button'>Show fish</button><button id='loot' type='button'>Drop loot</button><button id='fireworks' type='button'>Fireworks</button><span id='note'></span></div>
<section class='card'><h2>The three drums</h2>
<label>Machine<input id='machine' type='range' min='0.4' max='3' step='0.05'><b id='machine-n'>0</b></label>
<label>Width<input id='width' type='range' min='0.5' max='3' step='0.05'><b id='width-n'>0</b></label>
<label>Cabinet<select id='drumtype'>
<option value='moxxi'>Moxxi</option>
<option value='eikthyr'>Eikthyr</option>
<option value='elder'>Elder</option>
<option value='bonemass'>Bonemass</option>
<option value='moder'>Moder</option>
<option value='yagluth'>Yagluth</option>
<option value='queen'>Queen</option>
<option value='fader'>Fader</option>
</select><b id='drumtype-n'></b></label>
<label>Scale<input id='scale' type='range' min='0.05' max='1.2' step='0.01'><b id='scale-n'>0</b></label>
<label>Thickness<input id='thickness' type='range' min='0.05' max='1.5' step='0.01'><b id='thickness-n'>0</b></label>
<label>Gap<input id='gap' type='range' min='0.05' max='0.6' step='0.01'><b id='gap-n'>0</b></label>
<label>X<input id='x' type='range' min='-0.8' max='0.8' step='0.01'><b id='x-n'>0</b></label>
<label>Y<input id='y' type='range' min='-1.2' max='1.2' step='0.01'><b id='y-n'>0</b></label>
<label>Z<input id='z' type='range' min='-0.8' max='0.8' step='0.01'><b id='z-n'>0</b></label>
<label>Pitch<input id='pitch' type='range' min='-180' max='180' step='1'><b id='pitch-n'>0</b></label>
<label>Yaw<input id='yaw' type='range' min='-180' max='180' step='1'><b id='yaw-n'>0</b></label>
<label>Roll<input id='roll' type='range' min='-180' max='180' step='1'><b id='roll-n'>0</b></label>
</section>
<section class='card'><h2>The sign</h2>
<label>X<input id='signx' type='range' min='-1.5' max='1.5' step='0.01'><b id='signx-n'>0</b></label>
<label>Y<input id='signy' type='range' min='-1.5' max='1.5' step='0.01'><b id='signy-n'>0</b></label>
<label>Z<input id='signz' type='range' min='-1.5' max='1.5' step='0.01'><b id='signz-n'>0</b></label>
<label>Pitch<input id='signpitch' type='range' min='-180' max='180' step='1'><b id='signpitch-n'>0</b></label>
<label>Yaw<input id='signyaw' type='range' min='-180' max='180' step='1'><b id='signyaw-n'>0</b></label>
<label>Roll<input id='signroll' type='range' min='-180' max='180' step='1'><b id='signroll-n'>0</b></label>
<label>Scale<input id='signscale' type='range' min='0.3' max='2.5' step='0.05'><b id='signscale-n'>0</b></label>
</section>
<section class='card'><h2>Jackpot text</h2>
<label>Size<input id='textsize' type='range' min='0.3' max='3' step='0.05'><b id='textsize-n'>0</b></label>
<label>X<input id='textx' type='range' min='-0.8' max='0.8' step='0.01'><b id='textx-n'>0</b></label>
<label>Y<input id='texty' type='range' min='-0.8' max='0.8' step='0.01'><b id='texty-n'>0</b></label>
<label>Z<input id='textz' type='range' min='-0.4' max='0.4' step='0.01'><b id='textz-n'>0</b></label>
</section>
<section class='card'><h2>The lever</h2>
<label>X<input id='leverx' type='range' min='-1' max='1' step='0.01'><b id='leverx-n'>0</b></label>
<label>Y<input id='levery' type='range' min='-1.5' max='1.5' step='0.01'><b id='levery-n'>0</b></label>
<label>Z<input id='leverz' type='range' min='-1' max='1' step='0.01'><b id='leverz-n'>0</b></label>
<label>Pitch<input id='leverpitch' type='range' min='-180' max='180' step='1'><b id='leverpitch-n'>0</b></label>
<label>Yaw<input id='leveryaw' type='range' min='-180' max='180' step='1'><b id='leveryaw-n'>0</b></label>
<label>Roll<input id='leverroll' type='range' min='-180' max='180' step='1'><b id='leverroll-n'>0</b></label>
<label>Scale<input id='leverscale' type='range' min='0.3' max='2.5' step='0.05'><b id='leverscale-n'>0</b></label>
<label>Pull<input id='pull' type='range' min='-90' max='90' step='1'><b id='pull-n'>0</b></label>
</section>
<section class='card'><h2>The prize chest</h2>
<p>Size is the loot box on the ground. 1 is about half a metre tall. A box already sitting there follows the slider.</p>
<label>X<input id='chestx' type='range' min='-2' max='2' step='0.01'><b id='chestx-n'>0</b></label>
<label>Y<input id='chesty' type='range' min='-1' max='2' step='0.01'><b id='chesty-n'>0</b></label>
<label>Out<input id='chestout' type='range' min='-0.5' max='1.5' step='0.01'><b id='chestout-n'>0</b></label>
<label>Yaw<input id='chestyaw' type='range' min='-180' max='180' step='1'><b id='chestyaw-n'>0</b></label>
<label>Size<input id='lootscale' type='range' min='0.3' max='3' step='0.05'><b id='lootscale-n'>0</b></label>
</section>
<section class='card'><h2>The grenade</h2>
<p>Show grenade puts a green ball just in front of the nearest machine. Drop grenade is still the bomb out of the window. A triple skulls is Thor's bolt: it hurts and it kicks you back. Chance is how often Odin answers instead and drops that same grenade out of the sky. It bursts when it lands. Thor and Odin fire that strike on you.</p>
<label>Side<input id='grenadex' type='range' min='-1.5' max='1.5' step='0.01'><b id='grenadex-n'>0</b></label>
<label>Up<input id='grenadey' type='range' min='-0.5' max='2' step='0.01'><b id='grenadey-n'>0</b></label>
<label>Forward<input id='grenadeout' type='range' min='-1.5' max='2' step='0.01'><b id='grenadeout-n'>0</b></label>
<label>Chance<input id='odinchance' type='range' min='0' max='1' step='0.05'><b id='odinchance-n'>0</b></label>
</section>
<section class='card'><h2>The match light</h2>
<p>How hard a pair of matching reels glows. 0 turns the lamp off. 1 is the full gold disc.</p>
<label>Glow<input id='glow' type='range' min='0' max='1.5' step='0.05'><b id='glow-n'>0</b></label>
</section>
<section class='card'><h2>The fish</h2>
<p>Show fish puts a pale ball where the fish will hang, measured from the machine. Side, Up, and Forward move that spot, and a fish that is already out follows them. Drop fish sends one there. It talks for two minutes and it is not something you can pick up. After is how many misses in a row before a fish might complain. Sure is when it always does. Chance is the odds on each miss between those two. A win clears the streak. Drop loot rolls out a loot.glb token with 1 gold.</p>
<label>Side<input id='fishx' type='range' min='-2' max='2' step='0.01'><b id='fishx-n'>0</b></label>
<label>Up<input id='fishy' type='range' min='0' max='3' step='0.01'><b id='fishy-n'>0</b></label>
<label>Forward<input id='fishout' type='range' min='-1' max='3' step='0.01'><b id='fishout-n'>0</b></label>
<label>After<input id='fishafter' type='range' min='1' max='30' step='1'><b id='fishafter-n'>0</b></label>
<label>Sure<input id='fishsure' type='range' min='1' max='40' step='1'><b id='fishsure-n'>0</b></label>
<label>Chance<input id='fishchance' type='range' min='0' max='1' step='0.05'><b id='fishchance-n'>0</b></label>
</section>
</div>
<script>
const keys = ['machine','width','scale','thickness','gap','x','y','z','pitch','yaw','roll','signx','signy','signz','signpitch','signyaw','signroll','signscale','textsize','textx','texty','textz','leverx','levery','leverz','leverpitch','leveryaw','leverroll','leverscale','pull','chestx','chesty','chestout','chestyaw','lootscale','grenadex','grenadey','grenadeout','odinchance','glow','fishx','fishy','fishout','fishafter','fishsure','fishchance'];
const drumKeys = ['scale','thickness','gap','x','y','z','pitch','yaw','roll'];
let poses = {};
let drumType = 'moxxi';
let tuned = false;
let timer;
function read() {
  const g = {};
  keys.forEach(function (k) {
    const el = document.getElementById(k);
    g[k] = parseFloat(el.value);
    document.getElementById(k + '-n').textContent = g[k].toFixed(2);
  });
  g.drumtype = drumType;
  if (!poses[drumType]) poses[drumType] = {};
  drumKeys.forEach(function (k) { poses[drumType][k] = g[k]; });
  return g;
}
function showDrums() {
  const pose = poses[drumType] || {};
  drumKeys.forEach(function (k) {
    const el = document.getElementById(k);
    if (document.activeElement === el) return;
    if (pose[k] === undefined) return;
    el.value = pose[k];
    document.getElementById(k + '-n').textContent = Number(pose[k]).toFixed(2);
  });
}
function fill(g) {
  if (g.drums) poses = g.drums;
  keys.forEach(function (k) {
    if (drumKeys.indexOf(k) >= 0) return;
    const el = document.getElementById(k);
    if (document.activeElement === el) return;
    if (g[k] === undefined) return;
    el.value = g[k];
    document.getElementById(k + '-n').textContent = Number(g[k]).toFixed(2);
  });
  showDrums();
}
function send() {
  fetch('/apply', {method:'POST', headers:{'Content-Type':'application/json'}, body: JSON.stringify(read())});
}
keys.forEach(function (k) {
  document.getElementById(k).addEventListener('input', function () {
    read();
    clearTimeout(timer);
    timer = setTimeout(send, 40);
  });
});
document.getElementById('drumtype').addEventListener('change', function () {
  if (!tuned) {
    drumType = this.value;
    return;
  }
  clearTimeout(timer);
  send();
  drumType = this.value;
  showDrums();
});
async function load() {
  const data = await (await fetch('/state')).json();
  document.getElementById('note').textContent = data.loaded
    ? data.loaded + ' machine(s) in the world.'
    : 'No machine is loaded. The numbers still apply to the next one.';
  document.getElementById('swing').textContent = data.leverheld ? 'Lever pulled' : 'Swing lever';
  document.getElementById('chest').textContent = data.chestshown ? 'Hide chest' : 'Show chest';
  document.getElementById('grenade').textContent = data.grenadeshown ? 'Hide grenade' : 'Show grenade';
  document.getElementById('fishmark').textContent = data.fishshown ? 'Hide fish' : 'Show fish';
  fill(data);
  tuned = true;
}
function act(name) {
  fetch('/toggle', {method:'POST', body: name}).then(function () { setTimeout(load, 150); });
}
document.getElementById('swing').addEventListener('click', function () { act('lever'); });
document.getElementById('flip').addEventListener('click', function () { act('flip'); });
document.getElementById('chest').addEventListener('click', function () { act('chest'); });
document.getElementById('grenade').addEventListener('click', function () { act('grenade'); });
document.getElementById('drop').addEventListener('click', function () { act('drop'); });
document.getElementById('thor').addEventListener('click', function () { act('thor'); });
document.getElementById('odin').addEventListener('click', function () { act('odin'); });
document.getElementById('fish').addEventListener('click', function () { act('fish'); });
document.getElementById('fishmark').addEventListener('click', function () { act('fishmark'); });
document.getElementById('loot').addEventListener('click', function () { act('loot'); });
document.getElementById('fireworks').addEventListener('click', function () { act('fireworks'); });
let savedUntil = 0;
document.getElementById('save').addEventListener('click', async function () {
  await fetch('/save', {method:'POST'});
  savedUntil = Date.now() + 2500;
  document.getElementById('note').textContent = 'Saved. The next launch starts here.';
});
load();
setInterval(function () {
  if (Date.now() < savedUntil) return;
  fetch('/state').then(function (r) { return r.json(); }).then(function (data) {
    document.getElementById('note').textContent = data.loaded
      ? data.loaded + ' machine(s) in the world.'
      : 'No machine is loaded. The numbers still apply to the next one.';
    document.getElementById('swing').textContent = data.leverheld ? 'Lever pulled' : 'Swing lever';
    document.getElementById('chest').textContent = data.chestshown ? 'Hide chest' : 'Show chest';
    document.getElementById('grenade').textContent = data.grenadeshown ? 'Hide grenade' : 'Show grenade';
    document.getElementById('fishmark').textContent = data.fishshown ? 'Hide fish' : 'Show fish';
  });
}, 1000);
</script>
</body></html>
"""
        ;
        }
    }
}
