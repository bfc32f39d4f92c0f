/* Rozmowa głosowa przez WebRTC (jeden na jeden, tylko dźwięk). Z programem (CallHost) strona
 * rozmawia wyłącznie przez window.chrome.webview: dostaje init/name/start/signal/secure/reply/
 * hangup/stats, a wysyła loaded/visible/ice/send/ended/stats. Każde ice i send niesie rid, na
 * który program odpowiada komunikatem reply. */
"use strict";
const wv = window.chrome.webview;
const $ = id => document.getElementById(id);
let fakemic = false;
const names = {}, secure = {};
let call = null;          // bieżąca rozmowa: {peer, cid, dir, pc, stream, ctx, cands, offer, answered, t0, tick}
let rid = 0, hideTimer = 0;
const waiting = {};       // rid -> resolve

const post = o => wv.postMessage(o);
const ask = o => new Promise(res => { o.rid = ++rid; waiting[o.rid] = res; post(o); });
const send = (c, kind, obj) => ask({ t: "send", to: c.peer, cid: c.cid, kind, obj });
const nameOf = p => names[p] || String(p);
const clock = s => Math.floor(s / 60) + ":" + String(s % 60).padStart(2, "0");

// Widok: kto, stan, licznik i zestaw przycisków (nazwy id z call.html).
function view(state, buttons) {
    clearTimeout(hideTimer);
    if (call) { $("who").textContent = nameOf(call.peer); bar(); }
    $("state").textContent = state;
    for (const b of ["ok", "no", "end"]) $(b).hidden = !buttons.includes(b);
}

// Pasek szyfrowania dla rozmówcy bieżącej rozmowy.
function bar() {
    const s = secure[call.peer];
    $("sec").hidden = s === undefined;
    $("sec").className = s ? "on" : "off";
    $("sec").textContent = s ? "Połączenie szyfrowane end-to-end" : "Połączenie bez szyfrowania end-to-end";
}

function showTime() { $("time").textContent = call && call.t0 ? clock(Math.floor((Date.now() - call.t0) / 1000)) : ""; }

// Mikrofon albo, przy fakemic, ton z oscylatora.
async function mic(c) {
    if (!fakemic) return navigator.mediaDevices.getUserMedia({ audio: true, video: false });
    c.ctx = new AudioContext();
    const osc = c.ctx.createOscillator(), gain = c.ctx.createGain(), dst = c.ctx.createMediaStreamDestination();
    osc.frequency.value = 440;
    gain.gain.value = 0.1;
    osc.connect(gain).connect(dst);
    osc.start();
    c.ctx.resume();
    return dst.stream;
}

// Serwery ICE, mikrofon i RTCPeerConnection; false, gdy rozmowa w międzyczasie się skończyła.
async function setup(c) {
    const r = await ask({ t: "ice" });
    if (call !== c) return false;
    let stream;
    try { stream = await mic(c); }
    catch (e) { c.answered = false; end(c, "Brak dostępu do mikrofonu", "hangup"); return false; }
    if (call !== c) { stream.getTracks().forEach(t => t.stop()); if (c.ctx) c.ctx.close(); return false; }
    c.stream = stream;
    const pc = c.pc = new RTCPeerConnection({ iceServers: (r && r.ice) || [] });
    stream.getTracks().forEach(t => pc.addTrack(t, stream));
    pc.onicecandidate = e => { if (e.candidate && call === c) send(c, "cand", e.candidate.toJSON()); };
    pc.ontrack = e => { $("remote").srcObject = e.streams[0] || new MediaStream([e.track]); };
    pc.onconnectionstatechange = () => {
        if (call !== c) return;
        if (pc.connectionState === "connected" && !c.t0) {
            c.t0 = Date.now();
            c.tick = setInterval(showTime, 1000);
            showTime();
            view("Połączono", ["end"]);
        } else if (pc.connectionState === "failed") end(c, "Połączenie zostało przerwane", "hangup");
    };
    return true;
}

// Kandydaci ICE przychodzą też przed opisem drugiej strony: czekają wtedy w c.cands.
async function remote(c, desc) {
    await c.pc.setRemoteDescription(desc);
    for (const x of c.cands.splice(0)) await c.pc.addIceCandidate(x).catch(() => {});
}

async function start(peer) {
    if (call) return;
    const c = call = { peer, cid: Date.now(), dir: "out", cands: [] };
    $("time").textContent = "";
    view("Dzwonię do " + nameOf(peer) + "…", ["end"]);
    post({ t: "visible", v: true });
    if (!await setup(c)) return;
    try {
        const offer = await c.pc.createOffer();
        await c.pc.setLocalDescription(offer);
        if (call !== c) return;
        const r = await send(c, "offer", { sdp: offer.sdp, type: offer.type });
        if (call === c && !r.ok) end(c, "Błąd: " + (r.err || "nie udało się zadzwonić"), null);
    } catch (e) { end(c, "Błąd: " + e.message, "hangup"); }
}

async function accept() {
    const c = call;
    if (!c || c.dir !== "in" || c.answered) return;
    c.answered = true;
    view("Łączenie…", ["end"]);
    if (!await setup(c)) return;
    try {
        await remote(c, c.offer);
        const ans = await c.pc.createAnswer();
        await c.pc.setLocalDescription(ans);
        if (call === c) send(c, "answer", { sdp: ans.sdp, type: ans.type });
    } catch (e) { end(c, "Błąd: " + e.message, "hangup"); }
}

// Koniec rozmowy c: opcjonalny sygnał do rozmówcy, sprzątanie, "ended" dla programu,
// wynik na ekranie i schowanie okna po 2 s.
function end(c, text, tell, missed) {
    if (!c || call !== c) return;
    call = null;
    if (tell) send(c, tell);
    clearInterval(c.tick);
    if (c.pc) c.pc.close();
    if (c.stream) c.stream.getTracks().forEach(t => t.stop());
    if (c.ctx) c.ctx.close();
    $("remote").srcObject = null;
    const duration = c.t0 ? Math.floor((Date.now() - c.t0) / 1000) : 0;
    post({ t: "ended", info: { peer: c.peer, answered: !!c.answered, missed: !!missed, dir: c.dir, duration } });
    view(text, []);
    hideTimer = setTimeout(() => { if (!call) post({ t: "visible", v: false }); }, 2000);
}

async function signal(m) {
    const c = call;
    if (m.kind === "offer") {
        if (c) { ask({ t: "send", to: m.from, cid: m.cid, kind: "reject" }); return; }   // zajęte
        call = { peer: m.from, cid: m.cid, dir: "in", cands: [], offer: m.obj };
        $("time").textContent = "";
        view("Połączenie przychodzące…", ["ok", "no"]);
        post({ t: "visible", v: true });
        return;
    }
    if (!c || c.peer !== m.from || c.cid !== m.cid) return;   // nie ta rozmowa
    switch (m.kind) {
        case "answer":
            if (c.dir !== "out" || !c.pc || c.answered) return;
            c.answered = true;
            view("Łączenie…", ["end"]);
            try { await remote(c, m.obj); } catch (e) { end(c, "Błąd: " + e.message, "hangup"); }
            break;
        case "cand":
            if (!m.obj) return;
            if (c.pc && c.pc.remoteDescription) c.pc.addIceCandidate(m.obj).catch(() => {});
            else c.cands.push(m.obj);
            break;
        case "reject":
            if (c.dir === "out") end(c, "Połączenie odrzucone", null);
            break;
        case "hangup":
            if (c.dir === "in" && !c.answered) end(c, "Nieodebrane połączenie", null, true);
            else end(c, c.answered ? "Rozmowa zakończona" : "Brak odpowiedzi", null);
            break;
    }
}

// Rozłączenie z tej strony (przycisk albo hangup od programu).
function hang() {
    const c = call;
    if (c) end(c, c.answered ? "Rozmowa zakończona" : c.dir === "in" ? "Połączenie odrzucone" : "Połączenie anulowane", "hangup");
}

// Statystyki połączenia jako zwykły obiekt: id raportu -> pola raportu.
async function stats() {
    const out = {};
    if (call && call.pc) (await call.pc.getStats()).forEach((r, id) => { out[id] = Object.assign({}, r); });
    post({ t: "stats", stats: out });
}

wv.addEventListener("message", e => {
    const m = e.data || {};
    switch (m.t) {
        case "init": fakemic = !!m.fakemic; break;
        case "name": names[m.peer] = m.name; if (call && call.peer === m.peer) $("who").textContent = m.name; break;
        case "secure": secure[m.peer] = !!m.on; if (call && call.peer === m.peer) bar(); break;
        case "start": start(m.peer); break;
        case "signal": signal(m); break;
        case "reply": if (waiting[m.rid]) { waiting[m.rid](m); delete waiting[m.rid]; } break;
        case "hangup": hang(); break;
        case "stats": stats(); break;
    }
});

$("ok").onclick = accept;
$("no").onclick = () => end(call, "Połączenie odrzucone", "reject");
$("end").onclick = hang;
post({ t: "loaded" });
