/*
 * Hosts the voice-call page in an embedded browser and bridges it to the chat server. The first
 * EnsureAsync creates the hidden window, copies the page files from embedded resources into the
 * user data folder, maps them to a virtual host and navigates there. Post queues messages until
 * the page reports "loaded", then sends init followed by the queue. OnPage dispatches page
 * messages: ICE requests and outgoing signals go to the server and come back as "reply" carrying
 * the page's rid. Server signals arrive through OnServerSignal, are unsealed and posted to the
 * page. CallForm hides instead of closing, so the browser survives between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace GGMessenger;

// Rozmowy głosowe: okno z przeglądarką WebView2, w której strona calls/ prowadzi połączenie.
// Sygnalizacja idzie przez serwer poleceniem "call", a jej treść jest szyfrowana przez E2ESession.
public sealed class CallHost : IDisposable
{
    readonly Conn _conn;
    readonly long _me;
    /// <summary>
    /// Maps a user number to the display name that is posted to the page before each incoming
    /// signal or outgoing call.
    /// </summary>
    readonly Func<long, string> _name;
    readonly Action<long, string> _ended;   // (rozmówca, opis zakończonej rozmowy)
    readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    CallForm? _form;
    /// <summary>
    /// The single initialization task shared by every caller; a failed init stays cached as well.
    /// </summary>
    Task? _init;
    /// <summary>
    /// _ready is set only by the page's "loaded" message. Once _unavailable is set, Post drops
    /// everything and EnsureAsync returns false for good.
    /// </summary>
    bool _ready, _unavailable;
    readonly bool _fakeMic;                 // GGM_CALL_FAKEMIC=1: przekazywane stronie jako fakemic
    /// <summary>
    /// Messages posted before _ready, kept in order.
    /// </summary>
    readonly List<object> _queue = [];
    /// <summary>
    /// Only the latest stats request; a new StatsAsync replaces it, and an older waiter just times
    /// out.
    /// </summary>
    TaskCompletionSource<JsonElement>? _stats;

    public CallHost( Conn conn, long me, Func<long, string> name, Action<long, string> ended )
    { _conn = conn; _me = me; _name = name; _ended = ended; _fakeMic = Environment.GetEnvironmentVariable( "GGM_CALL_FAKEMIC" ) == "1"; }

    /// <summary>
    /// Created lazily. A user close of the form posts "hangup" to the page.
    /// </summary>
    public Form Window => _form ??= new CallForm( _web, () => Post( new { t = "hangup" } ) );

    // Inicjuje okienko przeglądarki (potrzebuje Microsoft Edge WebView2 Runtime).
    // Bez niego rozmowy nie działają, ale reszta programu tak.
    public async Task<bool> EnsureAsync()
    {
        if( _unavailable ) return false;
        _init ??= InitAsync();    // jedno miejsce: inaczej dwa wejścia naraz by dwa razy tworzyły WebView2
        await _init;
        return !_unavailable;
    }

    async Task InitAsync()
    {
        try
        {
            // Zapytanie o uchwyt wymusza powstanie HWND okna bez pokazywania formy.
            Window.CreateControl();
            _ = Window.Handle;
            // Profil WebView2 i pliki strony w katalogu danych użytkownika, nie obok pliku exe.
            string data = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ), "GGMessenger" );
            string calldir = Path.Combine( data, "callui" );
            // The page files are overwritten with the embedded copies on every initialization.
            Directory.CreateDirectory( calldir );
            // Strona i skrypty z zasobów programu do katalogu, na który wskazuje host gawedka.call.
            foreach( string f in new[] { "call.html", "calls.js", "calls.css" } )
            {
                using Stream s = typeof( CallHost ).Assembly.GetManifestResourceStream( "calls/" + f )
                    ?? throw new InvalidOperationException( "brak zasobu " + f );
                using FileStream fs = File.Create( Path.Combine( calldir, f ) );
                s.CopyTo( fs );
            }
            // The flag lets the page play audio without a click or key press first.
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync( null, Path.Combine( data, "webview" ),
                new CoreWebView2EnvironmentOptions( "--autoplay-policy=no-user-gesture-required" ) );
            await _web.EnsureCoreWebView2Async( env );
            CoreWebView2 c = _web.CoreWebView2;
            c.Settings.AreDefaultContextMenusEnabled = false;
            c.Settings.AreDevToolsEnabled = false;
            c.Settings.IsStatusBarEnabled = false;
            c.SetVirtualHostNameToFolderMapping( "gawedka.call", calldir, CoreWebView2HostResourceAccessKind.Allow );
            c.PermissionRequested += ( _, e ) =>
            {
                // Only the microphone is allowed, and only for the page's own origin; every other
                // permission is denied.
                bool allow = e.PermissionKind == CoreWebView2PermissionKind.Microphone
                    && e.Uri.StartsWith( "https://gawedka.call/" );
                e.State = allow ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            };
            // Navigation away from the virtual host is cancelled, and new windows are swallowed.
            c.NavigationStarting += ( _, e ) => { if( !e.Uri.StartsWith( "https://gawedka.call/" ) ) e.Cancel = true; };
            c.NewWindowRequested += ( _, e ) => e.Handled = true;
            c.WebMessageReceived += ( _, e ) => OnPage( e.WebMessageAsJson );
            c.Navigate( "https://gawedka.call/call.html" );
        }
        catch( Exception e )
        {
            // Any failure marks calls unavailable; because _init is cached, the message box
            // appears only once.
            _unavailable = true;
            MessageBox.Show( "Połączenia głosowe wymagają Microsoft Edge WebView2 Runtime (jest w Windows 11 i w aktualnym Windows 10)." +
                "\nPobierz go ze strony https://developer.microsoft.com/microsoft-edge/webview2/ i uruchom program ponownie." +
                "\n\n" + e.Message, "Gawędka", MessageBoxButtons.OK, MessageBoxIcon.Information );
        }
    }

    void Post( object msg )
    {
        if( _unavailable ) return;
        if( !_ready ) { _queue.Add( msg ); return; }    // do gotowości strony wiadomości czekają w kolejce
        // Send errors are ignored.
        try { _web.CoreWebView2.PostWebMessageAsJson( JsonSerializer.Serialize( msg ) ); } catch { }
    }

    void OnPage( string json )
    {
        using JsonDocument doc = JsonDocument.Parse( json );
        // Cloned so m stays valid after doc is disposed.
        JsonElement m = doc.RootElement.Clone();
        switch( J.Str( m, "t" ) )
        {
            case "loaded":    // strona ma już nasłuch wiadomości: init i zaległa kolejka
                _ready = true;
                Post( new { t = "init", me = _me, prefs = new Dictionary<string, string>(), fakemic = _fakeMic } );
                // Since _ready is now true these go straight out, after init; ToList copies the
                // queue before it is cleared.
                foreach( object o in _queue.ToList() ) Post( o );
                _queue.Clear();
                break;
            case "visible":    // strona chce pokazać albo schować okno rozmowy
                // Anything other than v = true hides the window.
                if( m.TryGetProperty( "v", out JsonElement v ) && v.ValueKind == JsonValueKind.True ) _form?.ShowCall(); else _form?.HideCall();
                break;
            case "ice":    // strona pyta o serwery ICE
                // Not awaited; the answer arrives later with the same rid.
                ReplyIce( J.Num( m, "rid" ) );
                break;
            case "send":    // sygnalizacja do rozmówcy, treść szyfrowana przez E2ESession
                SendSignal( m );
                break;
            case "ended":    // koniec rozmowy: opis dla rozmówcy
                if( m.TryGetProperty( "info", out JsonElement info ) )
                {
                    long peer = J.Num( info, "peer" );
                    bool ans = info.TryGetProperty( "answered", out var a1 ) && a1.ValueKind == JsonValueKind.True;
                    bool miss = info.TryGetProperty( "missed", out var a2 ) && a2.ValueKind == JsonValueKind.True;
                    bool outgoing = J.Str( info, "dir" ) == "out";
                    long dur = J.Num( info, "duration" );
                    // A duration of 125 gives "Rozmowa głosowa, 2:05". Otherwise missed,
                    // unanswered outgoing and rejected are told apart by the flags.
                    string txt = ans ? $"Rozmowa głosowa, {dur / 60}:{dur % 60:00}"
                        : miss ? "Nieodebrane połączenie" : outgoing ? "Połączenie bez odpowiedzi" : "Odrzucone połączenie";
                    _ended( peer, txt );
                }
                break;
            case "stats":
                // TrySetResult ignores a late or duplicate answer instead of throwing.
                if( m.TryGetProperty( "stats", out JsonElement st ) ) _stats?.TrySetResult( st.Clone() );
                break;
        }
    }

    async Task ReplyIce( long rid )
    {
        JsonElement? ice = null;
        try
        {
            JsonElement r = await _conn.CallAsync( new() { [ "cmd" ] = "ice_servers" } );
            if( J.Ok( r ) && r.TryGetProperty( "ice", out var i ) ) ice = i.Clone();
        }
        catch { }
        // If the fetch fails, ice stays null but ok is still true, so the page always gets an
        // answer for rid.
        Post( new { t = "reply", rid, ok = true, ice });
    }

    async Task SendSignal( JsonElement m )
    {
        long rid = J.Num( m, "rid" ), to = J.Num( m, "to" ), cid = J.Num( m, "cid" );
        string kind = J.Str( m, "kind" );
        try
        {
            string body = "";
            // Only an object payload is sealed; otherwise an empty body is sent.
            if( m.TryGetProperty( "obj", out JsonElement o ) && o.ValueKind == JsonValueKind.Object )
            {
                ( string pkg, bool secure ) = await E2ESession.SealFor( _conn, [ to ], o.GetRawText() );
                body = pkg;
                // Forwards the flag returned by SealFor.
                Post( new { t = "secure", peer = to, on = secure });    // pasek bezpieczeństwa w oknie rozmowy
            }
            JsonElement r = await _conn.CallAsync( new()
            {
                [ "cmd" ] = "call", [ "to" ] = to, [ "ck" ] = kind, [ "cid" ] = cid,
                [ "body" ] = body
            });
            // Echoes rid so the page can match this answer to its request; exceptions also answer
            // with ok false.
            Post( new { t = "reply", rid, ok = J.Ok( r ), err = J.Str( r, "err" ) });
        }
        catch( Exception e ) { Post( new { t = "reply", rid, ok = false, err = e.Message } ); }
    }

    // Sygnał rozmowy od serwera: treść odszyfrowana i podana stronie.
    public async Task OnServerSignal( JsonElement e )
    {
        long from = J.Num( e, "from" ), cid = J.Num( e, "cid" );
        string kind = J.Str( e, "ck" );
        // Nie można gadać: strona i tak by "offer" odrzuciła, ale trzeba powiedzieć o tym dzwoniącemu.
        if( kind == "offer" && !await EnsureAsync() )
        {
            // Uses the caller's cid, so the rejection refers to the same call.
            try { await _conn.CallAsync( new() { [ "cmd" ] = "call", [ "to" ] = from, [ "ck" ] = "reject", [ "cid" ] = cid } ); }
            catch { }
            return;
        }
        // Signals other than an offer are simply dropped when the browser is unavailable.
        if( !await EnsureAsync() ) return;
        JsonElement? obj = null;
        string body = J.Str( e, "body" );
        if( body != "" )
        {
            ( string json, bool secure ) = await E2ESession.Unseal( _conn, from, body );
            // An unparseable body leaves obj null, but the signal is still posted.
            try { using var doc = JsonDocument.Parse( json ); obj = doc.RootElement.Clone(); } catch { }
            Post( new { t = "secure", peer = from, on = secure });    // pasek bezpieczeństwa w oknie rozmowy
        }
        // The name goes before the signal so the page already knows who is calling.
        Post( new { t = "name", peer = from, name = _name( from ) });
        Post( new { t = "signal", from, kind, cid, obj });
    }

    // Wychodząca rozmowa do numeru to.
    public async Task Start( long to )
    {
        if( !await EnsureAsync() ) return;
        Post( new { t = "name", peer = to, name = _name( to ) });
        Post( new { t = "start", peer = to });
    }

    // Statystyki połączenia od strony; null, gdy nie odpowie w 3 s.
    public async Task<JsonElement?> StatsAsync()
    {
        // Continuations run asynchronously, not inline inside the page-message handler that
        // completes the task.
        _stats = new TaskCompletionSource<JsonElement>( TaskCreationOptions.RunContinuationsAsynchronously );
        Post( new { t = "stats" } );
        // The page's answer within 3000 ms wins; otherwise the result is null.
        return await Task.WhenAny( _stats.Task, Task.Delay( 3000 ) ) == _stats.Task ? _stats.Task.Result : null;
    }

    // Zrzut strony do pliku PNG.
    public async Task CaptureAsync( string path )
    {
        using FileStream fs = File.Create( path );
        // The file is created or truncated first, then filled with a PNG of the current page.
        await _web.CoreWebView2.CapturePreviewAsync( CoreWebView2CapturePreviewImageFormat.Png, fs );
    }

    // Wykonuje skrypt w stronie; null, gdy przeglądarki jeszcze nie ma.
    public async Task<string?> RunScriptAsync( string js )
        => _web.CoreWebView2 is { } c ? await c.ExecuteScriptAsync( js ) : null;

    public void Dispose()
    {
        // Each step has its own try, so one failure does not skip the rest; the hangup is posted
        // before the form closes and the browser is disposed.
        try { Post( new { t = "hangup" } ); } catch { }
        try { _form?.ForceClose(); } catch { }
        try { _web.Dispose(); } catch { }
    }
}

// Okno rozmowy: zamknięcie przez użytkownika rozłącza i chowa okno zamiast je niszczyć.
sealed class CallForm : XpForm
{
    readonly Action _hangup;
    /// <summary>
    /// Set only by ForceClose, so that close is not cancelled.
    /// </summary>
    bool _force;

    public CallForm( WebView2 web, Action hangup )
    {
        _hangup = hangup;
        Resizable = false;
        Text = "Rozmowa głosowa";
        StartPosition = FormStartPosition.CenterScreen;
        int u = U;
        // The body is 27 by 19 multiples of U from XpForm.
        SetBodySize( u * 27, u * 19 );
        Body.Controls.Add( web );
        ShowInTaskbar = true;
    }

    public void ShowCall()
    {
        if( !Visible ) Show();
        if( WindowState == FormWindowState.Minimized ) WindowState = FormWindowState.Normal;
        // Topmost for 1.5 s to come to the front; the timer then drops it and disposes itself.
        TopMost = true;
        Activate();
        Flash.Window( this );
        Timer t = new() { Interval = 1500 };
        t.Tick += ( _, _ ) => { t.Stop(); t.Dispose(); if( !IsDisposed ) TopMost = false; };
        t.Start();
    }

    public void HideCall() { if( Visible ) Hide(); }

    public void ForceClose() { _force = true; Close(); }

    protected override void OnFormClosing( FormClosingEventArgs e )
    {
        // A user close only hangs up and hides the window. ForceClose and other close reasons,
        // such as a system shutdown, close it for real.
        if( !_force && e.CloseReason == CloseReason.UserClosing )
        {
            e.Cancel = true;
            _hangup();
            Hide();
        }
        else base.OnFormClosing( e );
    }
}
