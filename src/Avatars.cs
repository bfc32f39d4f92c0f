/*
 * Keeps one decoded bitmap per user number in memory and one PNG per number on disk, named
 * number_version. Ensure compares the requested version with the cached one, reads the matching
 * disk file or fetches it from the server, deletes that user's older files, swaps the bitmap and
 * then calls the callback so the UI can read it again through Get. Prepare makes the 64×64 PNG
 * used for upload, and LastText formats a last-seen time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace GGMessenger;

// Awatary: mała kwadratowa miniatura PNG (≤40 KB) pobrana z serwera raz na wersję i trzymana na dysku;
// wersja 0 = brak awatara.
public static class Avatars
{
    /// <summary>
    /// Owns its bitmaps: an entry that is replaced or removed is disposed here, so a bitmap
    /// returned by Get may be disposed by a later Ensure.
    /// </summary>
    static readonly Dictionary<long, ( long ver, Bitmap img )> Cache = [];
    /// <summary>
    /// Numbers with a load in progress; a second Ensure for the same number returns at once and is
    /// dropped, not queued, even if it asks for a newer version.
    /// </summary>
    static readonly HashSet<long> Busy = [];
    /// <summary>
    /// Created on every access, so writes never hit a missing folder.
    /// </summary>
    static string Dir { get { string d = Path.Combine( PinStore.Dir, "avatars" ); Directory.CreateDirectory( d ); return d; } }
    static string PathFor( long num, long ver ) => Path.Combine( Dir, num + "_" + ver + ".png" );

    public static Bitmap? Get( long num ) => Cache.TryGetValue( num, out var t ) ? t.img : null;

    // Pobiera awatar, gdy wersja się zmieniła; po zmianie w pamięci woła odświeżenie.
    public static async Task Ensure( Conn conn, long num, long ver, Action changed )
    {
        if( ver == 0 )
        {
            // The callback runs only if something was actually removed.
            if( Cache.Remove( num, out var removed ) ) { removed.img.Dispose(); changed(); }
            return;
        }
        if( Cache.TryGetValue( num, out var have ) && have.ver == ver ) return;
        if( !Busy.Add( num ) ) return;
        try
        {
            string file = PathFor( num, ver );
            // A file for this exact version skips the network call.
            byte[]? png = File.Exists( file ) ? File.ReadAllBytes( file ) : null;
            if( png == null )
            {
                JsonElement r = await conn.CallAsync( new() { [ "cmd" ] = "avatar_get", [ "num" ] = num } );
                // A failed reply leaves the cache unchanged; finally still clears Busy.
                if( !J.Ok( r ) || !r.TryGetProperty( "data", out var d ) || d.ValueKind != JsonValueKind.String ) return;
                png = Convert.FromBase64String( d.GetString() ?? "" );
                // An empty or oversized payload is discarded before anything is written to disk.
                if( png.Length is > 40_000 or 0 ) return;    // serwer to pilnuje; jeśli i tak przyszło za dużo
                File.WriteAllBytes( file, png );
                // The pattern for 12 is "12_*.png", so it never matches files for 123; deletion
                // errors are ignored.
                foreach( string old in Directory.GetFiles( Dir, num + "_*.png" ) )
                    if( old != file ) try { File.Delete( old ); } catch { }
            }
            using MemoryStream ms = new( png );
            using var img = Image.FromStream( ms );
            // The copy lets ms and img be disposed at the end of scope. Any failure (network, bad
            // base64, an image that cannot be decoded) lands in the empty catch and keeps the
            // previous bitmap.
            Bitmap bmp = new( img );    // z kopią wolny od strumienia
            if( Cache.Remove( num, out var prev ) ) prev.img.Dispose();
            Cache[ num ] = ( ver, bmp );
            changed();
        }
        catch { /* brak awatara to brak awatara */ }
        finally { Busy.Remove( num ); }
    }

    // Plik wybrany w ustawieniach: przycięcie do środkowego kwadratu, 64x64, PNG.
    public static byte[] Prepare( string path )
    {
        // Files over 20 MiB are rejected before decoding.
        if( new FileInfo( path ).Length > 20 * 1024 * 1024 ) throw new InvalidOperationException( "Plik jest za duży na awatar." );
        using Image src = Image.FromFile( path );
        int side = Math.Min( src.Width, src.Height );
        using Bitmap bmp = new( 64, 64 );
        using( Graphics g = Graphics.FromImage( bmp ) )
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // Takes the centre square: a 300×200 source gives side 200, read from x 50, y 0, then
            // scaled to 64×64.
            g.DrawImage( src, new Rectangle( 0, 0, 64, 64 ), ( src.Width - side ) / 2, ( src.Height - side ) / 2, side, side, GraphicsUnit.Pixel );
        }
        using MemoryStream ms = new();
        bmp.Save( ms, ImageFormat.Png );
        return ms.ToArray();
    }

    // "ostatnio dziś/wczoraj/data" względem zegara tego komputera; 0 = serwer jeszcze nie wie.
    public static string LastText( long unix )
    {
        if( unix <= 0 ) return "";
        DateTime d = DateTimeOffset.FromUnixTimeSeconds( unix ).LocalDateTime;
        // The difference is in calendar days of local time: 23:59 yesterday seen at 00:01 gives 1,
        // so "wczoraj". A future time gives days ≤ 0 and is shown as a time of day.
        int days = ( DateTime.Now.Date - d.Date ).Days;
        return days <= 0 ? "ostatnio " + d.ToString( "H:mm" ) : days == 1 ? "wczoraj " + d.ToString( "H:mm" ) : "ostatnio " + d.ToString( "d.MM.yyyy" );
    }
}
