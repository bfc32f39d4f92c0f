/*
 * Reads and writes a file attachment carried as plain text at the end of a chat message. Build
 * writes an optional caption line, a readable "[plik]" line and then the token, with the name
 * percent-escaped and an optional key. Parse finds the last token, allows only whitespace after
 * it, checks it against the regex and splits off the caption. The token always holds the stored
 * size. When a key is present, both sides subtract the same 16 bytes for display.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.RegularExpressions;

namespace GGMessenger;

// Załącznik zapisany w treści wiadomości: opcjonalny opis, linia "[plik] nazwa (rozmiar)" i token
// "ggm://file/<fid>/<rozmiar>/<image|file>/<nazwa>[/k/<klucz>]" na końcu wiadomości.
public sealed record Attach( string Fid, long Size, string Kind, string Name, string Caption, string Key = "" )
{
    const string Prefix = "ggm://file/";
    /// <summary>
    /// Groups: 1 is a 32-char lowercase hex id, 2 is a size of at most 10 digits, 3 is the kind, 4
    /// is the escaped name without slashes or whitespace, and 5 is an optional 43-char key;
    /// anchoring both ends makes any extra path segment fail.
    /// </summary>
    static readonly Regex Tok = new( @"^([0-9a-f]{32})/([0-9]{1,10})/(image|file)/([^\s/]+)(?:/k/([A-Za-z0-9_-]{43}))?$" );

    // Rozmiar bez 16 bajtów narzutu szyfrowania, gdy załącznik ma klucz.
    public long PlainSize => Key.Length > 0 ? Size - 16 : Size;

    public bool IsImage => Kind == "image";

    public static Attach? Parse( string body )
    {
        // Only the last token counts, so a link quoted earlier in the text does not become the
        // attachment.
        int k = body.LastIndexOf( Prefix, StringComparison.Ordinal );
        if( k < 0 ) return null;
        string rest = body[ ( k + Prefix.Length ).. ];
        int end = 0;
        while( end < rest.Length && rest[ end ] > ' ' ) end++;   // do spacji/końca linii; pełne "\s" bierze też NBSP
        // A tail that is only whitespace, such as a trailing newline, is still accepted.
        if( end != rest.Length && rest[ end.. ].Trim().Length > 0 ) return null;   // po tokenie śmieć = cudza sprawa
        Match m = Tok.Match( rest[ ..end ] );
        // The size must lie in 1..67,108,864; zero or anything larger gives null.
        if( !m.Success || !long.TryParse( m.Groups[ 2 ].Value, out long sz ) || sz < 1 || sz > 67_108_864 ) return null;
        // Reverses Encode, so "a%20b.txt" becomes "a b.txt".
        string name = Uri.UnescapeDataString( m.Groups[ 4 ].Value );
        if( name.Length == 0 ) return null;
        string pre = body[ ..k ];
        int cut = pre.LastIndexOf( '\n' );          // opis to wszystko przed linią z tokenem
        string cap = cut >= 0 ? pre[ ..cut ] : pre.StartsWith( "[plik]" ) ? "" : pre;
        return new Attach( m.Groups[ 1 ].Value, sz, m.Groups[ 3 ].Value, name, cap.Trim(), m.Groups[ 5 ].Success ? m.Groups[ 5 ].Value : "" );
    }

    public static string Build( string caption, string fid, long size, bool image, string name, string key = "" )
    {
        long plain = key.Length > 0 ? size - 16 : size;
        StringBuilder sb = new();
        if( !string.IsNullOrWhiteSpace( caption ) ) sb.Append( caption.Trim() ).Append( '\n' );
        sb.Append( "[plik] " ).Append( name ).Append( " (" ).Append( Human( plain ) ).Append( ") " );
        // The full size is written, so Parse returns the same Size that was passed here.
        sb.Append( Prefix ).Append( fid ).Append( '/' ).Append( size ).Append( '/' ).Append( image ? "image" : "file" ).Append( '/' ).Append( Encode( name ) );
        if( key.Length > 0 ) sb.Append( "/k/" ).Append( key );
        return sb.ToString();
    }

    /// <summary>
    /// Truncates and never rounds: 1536 gives "1 KB"; 1,572,864 gives 15728640/1048576 = 15, so
    /// "1.5 MB".
    /// </summary>
    public static string Human( long n ) =>
        n < 1024 ? n + " B" : n < 1048576 ? ( n / 1024 ) + " KB" : ( n * 10 / 1048576 / 10 ) + "." + ( n * 10 / 1048576 % 10 ) + " MB";

    /// <summary>
    /// Escapes every UTF-8 byte except unreserved ASCII. A space becomes %20, a slash becomes %2F
    /// and "ł" becomes two %XX pairs, which keeps the name inside regex group 4.
    /// </summary>
    static string Encode( string s )
    {
        StringBuilder sb = new();
        foreach( byte b in Encoding.UTF8.GetBytes( s ) )
        {
            char c = ( char )b;
            bool keep = ( c >= 'a' && c <= 'z' ) || ( c >= 'A' && c <= 'Z' ) || ( c >= '0' && c <= '9' )
                     || c is '-' or '_' or '.' or '~';
            if( keep ) sb.Append( c ); else sb.Append( '%' ).Append( b.ToString( "X2" ) );
        }
        return sb.ToString();
    }

}
