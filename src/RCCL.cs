/*
 * RCCL keeps a serialized CKBL store. Its record at position 0 is a header with name, type, note
 * and label text, and its b field holds a nested crypt tree. Records typed "T" are themes, and
 * each one holds a byte-keyed prefix tree whose nodes keep group id lists in l. SearchGroupContent
 * looks keys up in one theme, either exactly or by prefix ("mask"), and either through CKBL
 * position reads or on ACL trees made with ToAC ("ACL"); it then turns each group id into the
 * bytes it names in the crypt tree, using one of two sorted id indexes that are built on first use
 * and kept in fields. Every public member except Dispose runs between SetBusy and ResetBusy, so
 * only one runs at a time, and rethrows any failure as a new exception whose message starts with a
 * short code.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Linq;

#endregion


namespace PRIVANO.Space
{
/// <summary>
/// Das RCCL ist der Ablageort zum Verschlüsseln von Daten
/// </summary>
/// z.B. Passwörter für die Datenbank
/// <b>N</b> ist die Anzahl an Zeichen im Byte-Array.<br></br>
/// n.. hängt vom vorherigen Byte ab:<br></br>
/// Ist dabei das höherwertige Bit gesetzt wird das nächste Byte noch angehängt.
/// Das Byte davor wird vorher mal 128 und zu den hinteren 7 Bit addiert.<br></br>
/// Siehe Beispiel:<br></br>
/// 1. Byte = 10000110 ; 2. Byte = 01000010 => zu verwendende 14 Bit = 00000110 1000010 = 13 + 64 = 77 Zeichen
/// <a href="#Top">...</a> to top<br></br>
/// ---------------------------------------<b><br></br><br></br>n..</b>
public sealed class RCCL : IDisposable
{
    // K
    private const byte modeRepository = 254;
    /// <summary>
    /// modeCrypt is the mode of the nested CKBL stored in the header's b field, and modeRepository
    /// is the mode of the outer store; both are set in the name constructor.
    /// </summary>
    private const byte modeCrypt = 194;
    private const int maxLenCrypt = 8 * 1024;
    // I
    private const byte modeAssociate = 10;
    private const int maxLenAssociate = 64;
    /// <summary>
    /// Liste mit den Zeichen und Zusammenhang
    /// </summary>
    /// <b>C hängt an ID</b>
    /// <a href="#Top">...</a> to top<br></br>
    /// ---------------------------------------<b><br></br><br></br>C hängt an ID</b>
    private CKBL ckbRCC;
    /// <summary>
    /// Index of the stored crypt tree, built by the CKBL overload of _SearchByGroupId: one entry
    /// per node that has an id, with the id in l and the node position in p, sorted ascending by id
    /// so _SearchInLstId can stop early.
    /// </summary>
    private ACL CLstIdCrypt;
    /// <summary>
    /// Index used by the ACL overload of _SearchByGroupId: one entry per node that has an id, with
    /// the id in l and the node's full key bytes in b, sorted by id. Once built, each index stays
    /// in its field for the object's lifetime.
    /// </summary>
    private ACL CLstContentCrypt;
    /// <summary>
    /// Set while a public member runs. SetBusy tests and sets it under locker, and ResetBusy clears
    /// it.
    /// </summary>
    private bool fBusy;
    private Object locker = new Object();

    /// <summary>
    /// Init Construktor
    /// </summary>
    /// <param name="name"></param>
    /// <param name="note"></param>
    public RCCL( string name, string note )
    {
        // Builds a fresh store whose position-0 record is the header. For name "db" and note "x",
        // the accessors later return Name "db", Type "RCCL", Note "x" and Label "000001". k holds
        // the mode bytes as lowercase hex, "c2,a,fe". b is the serialized form of a crypt-mode
        // CKBL made from a single zero byte, and the search methods read it back as the crypt
        // tree.
        ckbRCC = new CKBL( new ACL { text = name, t = "RCCL", n = note, k = Convert.ToString( modeCrypt, 16 ) + "," + Convert.ToString( modeAssociate, 16 ) + "," + Convert.ToString( modeRepository, 16 ), l = "000001", b = new CKBL( new ACL { b = new byte[1] }, modeCrypt ).ToCKB() }, modeRepository );
    }

    /// <summary>
    /// Construktor - no byte[] allowed
    /// </summary>
    /// <param name="ba"></param>
    public RCCL( byte[] ba )
    {
        // Wraps an already serialized store, such as the bytes of one made by the other
        // constructor. The bytes aren't checked here, so a bad array only shows up when CKBL reads
        // it.
        ckbRCC = new CKBL( ba );
    }

    #region info

    /// <summary>
    /// The getter only claims the busy flag and wraps errors, and _Name does the work. Code already
    /// holding the flag has to call the helper, because the property would wait on the flag
    /// forever.
    /// </summary>
    public string Name
    {
        get
        {
            try
            {
                SetBusy();
                return _Name();
            }

            catch ( Exception e )
            {
                // Only the message text is carried over, and the code "E7e" comes before it on its
                // own line. The inner exception isn't attached.
                throw new Exception( "E7e\n" + e.Message );
            }

            finally
            {
                // Runs after success and after failure, so a thrown exception still frees the
                // object for the next caller.
                ResetBusy();
            }
        }
    }

    private string _Name()
    {
        // Reads the header record at position 0, which the name constructor writes.
        return ckbRCC.Read_text( 0 );
    }

    public string Type
    {
        get
        {
            try
            {
                SetBusy();
                return _Type();
            }

            catch ( Exception e )
            {
                throw new Exception( "E7f\n" + e.Message );
            }

            finally
            {
                ResetBusy();
            }
        }
    }

    private string _Type()
    {
        // The as cast gives null instead of throwing when the stored value isn't a string; Note
        // and Label read the same way.
        return ckbRCC.Read_t( 0 ) as string;
    }

    public string Note
    {
        get
        {
            try
            {
                SetBusy();
                return _Note();
            }

            catch ( Exception e )
            {
                throw new Exception( "E80\n" + e.Message );
            }

            finally
            {
                ResetBusy();
            }
        }
    }

    private string _Note()
    {
        return ckbRCC.Read_n( 0 ) as string;
    }

    public string Label
    {
        get
        {
            try
            {
                SetBusy();
                return _Label();
            }

            catch ( Exception e )
            {
                throw new Exception( "E81\n" + e.Message );
            }

            finally
            {
                ResetBusy();
            }
        }
    }

    private string _Label()
    {
        return ckbRCC.Read_l( 0 ) as string;
    }

    public string Length
    {
        get
        {
            try
            {
                SetBusy();
                return _Length();
            }

            catch ( Exception e )
            {
                throw new Exception( "E82\n" + e.Message );
            }

            finally
            {
                ResetBusy();
            }
        }
    }

    private string _Length()
    {
        // Returns the size CKBL reports as decimal text, not as a number.
        return ckbRCC.Length().ToString();
    }

    #endregion

    #region Theme

    /// <summary>
    /// Hole das Theme
    /// </summary>
    /// <returns></returns>
    /// Es gibt noch die übergeordnete Methode <a href="#Search"> 'SearchGroupContent(ACL CLst)'</a>
    public ACL LstTheme()
    {
        try
        {
            SetBusy();
            return _LstTheme();
        }

        catch ( Exception e )
        {
            throw new Exception( "E85\n" + e.Message );
        }

        finally
        {
            ResetBusy();
        }
    }

    private ACL _LstTheme()
    {
        return ckbRCC.GetLstCwithout_b( 0 );
    }

    /// <summary>
    /// Prüft das übergebene Theme
    /// </summary>
    /// <param name="theme"></param>
    /// <returns></returns>
    private long _GetPosTheme( string theme )
    {
        // Looks under position 0 for a record with the theme name as text and type "T". Callers
        // treat -1 as not found and throw.
        return ckbRCC.GetPosByTextType( 0, theme, "T" );
    }

    #endregion

    #region SearchGroup

    /// <summary>
    /// Suche nach Inhalt auf das richtige Thema
    /// </summary>
    /// <param name="CLst"> In text = das Theme und in C liegt die groupId</param>
    /// <returns>gibt die Liste mit den geholten Zeichen</returns>
    public ACL SearchGroupContent( ACL CLst )
    {
        try
        {
            SetBusy();
            // Checked before dispatch because both search paths look the theme up by this text.
            if ( CLst.text == null )
                throw new Exception( "Ea1" ); // CLst.text = null
            // note picks the path. "mask" searches by prefix; "ACL" and "maskACL" do the exact and
            // prefix searches on in-memory ACL trees; any other note, null included, does an exact
            // search through CKBL positions. String == compares by value, so a null note is fine
            // here.
            if ( CLst.note == "mask" )
                return _SearchGroupContent( CLst, true );
            if ( CLst.note == "ACL" )
                return _SearchGroupContent_ACL( CLst, false );
            if ( CLst.note == "maskACL" )
                return _SearchGroupContent_ACL( CLst, true );
            else
                return _SearchGroupContent( CLst, false );
        }

        catch ( Exception e )
        {
            // E8e wraps the inner codes Ea1 to Ea3 and any failure inside the helpers.
            throw new Exception( "E8e\n" + e.Message );
        }

        finally
        {
            ResetBusy();
        }
    }

    /// <summary>
    /// Works on the stored form. Each key in CLst.LstC is searched in the theme tree from position
    /// 0, and every group id list found is resolved against the crypt tree. The result has one
    /// child per hit, with the key bytes in b and one "GC" child per id list.
    /// </summary>
    private ACL _SearchGroupContent( ACL CLst, bool fMask )
    {
        long posTheme = _GetPosTheme( CLst.text );
        if ( posTheme == -1 )
            throw new Exception( "Ea2" ); // takes the wrong theme

        // The theme record's b is its prefix tree, and the header's b at position 0 is the crypt
        // tree from the constructor. Both are opened once per call, not once per key.
        CKBL ckbTheme = ckbRCC.Read_b_asCKBL( posTheme );
        CKBL ckbCrypt = ckbRCC.Read_b_asCKBL( 0 );

        ACL CLstReturn = new ACL();

        foreach ( ACL C in CLst.LstC )
        {
            if ( fMask )
            {
                // Each key gets a fresh byte list that collects the edges walked. The returned n
                // therefore holds the full text of the node reached, which can be longer than the
                // key.
                ACL CposAssociate = _GetPosByMaskAssociate( 0, C.b, ckbTheme, new List<byte>() );
                if ( CposAssociate != null )
                {
                    ACL tmpC = new ACL();
                    // The reached node goes in first, so a key that ends exactly on a stored word
                    // is reported too. The call below is then given tmpC to add further entries,
                    // and every entry in tmpC.LstC becomes a result.
                    tmpC.C = new ACL { l = CposAssociate.l, b = ( CposAssociate.n as List<byte> ).ToArray() }; // ok weil wir schon beim l-Eintrag angelangt sind.
                    ckbTheme.GetAllLst_l( CposAssociate.p, tmpC /* nur LstMask. hier werden keine l-Einträge gesucht!*/, CposAssociate.n as List<byte> );
                    foreach ( ACL Cx in tmpC.LstC )
                    {
                        ACL CAdd = new ACL { b = Cx.b }; // korrekt müssten beide gleich sein
                        // Each group id list becomes one child of CAdd, keeping the order in which
                        // the ids are stored; a node where no word ends gives an entry with none.
                        if ( Cx.l != null )
                        {
                            foreach ( List<uint> GroupId in Cx.LstGroupId )
                                CAdd.C = _SearchByGroupId( GroupId, ckbCrypt );
                        }
                        CLstReturn.C = CAdd;
                    }
                }
            }
            else
            {
                // Exact search: pos is the node whose full key equals C.b, or -1.
                long pos = _GetPosByAssociate( 0, C.b, ckbTheme );
                if ( pos != -1 )
                {
                    // Anything other than a list of id lists, including a node without ids, gives
                    // null through the as cast, and that key is left out of the result.
                    List<List<uint>> lst = ckbTheme.Read_l( pos ) as List<List<uint>>;
                    if ( lst != null )
                    {
                        ACL Cid = new ACL { b = C.b };
                        foreach ( List<uint> id in lst )
                        {
                            Cid.C = _SearchByGroupId( id, ckbCrypt );
                        }
                        CLstReturn.C = Cid;
                    }
                }
            }
        }

        return CLstReturn;
    }

    /// <summary>
    /// Gives the same result shape as _SearchGroupContent, but both trees are first turned into ACL
    /// trees with ToAC and walked in memory. Ids are resolved through CLstContentCrypt, which
    /// stores each id's bytes directly.
    /// </summary>
    private ACL _SearchGroupContent_ACL( ACL CLst, bool fMask )
    {
        long posTheme = _GetPosTheme( CLst.text );
        if ( posTheme == -1 )
            throw new Exception( "Ea3" ); // takes the wrong theme
        // Both trees are converted on every call; only the crypt tree's id index is kept across
        // calls.
        ACL Ctheme = ckbRCC.Read_b_asCKBL( posTheme ).ToAC();
        ACL Ccrypt = ckbRCC.Read_b_asCKBL( 0 ).ToAC();

        ACL CLstReturn = new ACL();

        foreach ( ACL C in CLst.LstC )
        {
            if ( fMask )
            {
                // On a hit, the returned node has n set to the full bytes of the path leading to
                // it.
                ACL CposAssociate = _GetByMaskAssociate( Ctheme, C.b, new List<byte>() );
                if ( CposAssociate != null )
                {
                    ACL tmpC = new ACL();
                    tmpC.C = new ACL { l = CposAssociate.l, b = ( CposAssociate.n as List<byte> ).ToArray() }; // ok weil wir schon beim l-Eintrag angelangt sind.
                    // Appends every node below the hit that carries l, each with its full key
                    // bytes, after the hit node added just above.
                    _GetAllLst_l( CposAssociate, tmpC /* nur LstMask. hier werden keine l-Einträge gesucht!*/, CposAssociate.n as List<byte> );
                    foreach ( ACL Cx in tmpC.LstC )
                    {
                        ACL CAdd = new ACL { b = Cx.b }; // korrekt müssten beide gleich sein
                        if ( Cx.l != null )
                        {
                            foreach ( List<uint> GroupId in Cx.LstGroupId )
                                CAdd.C = _SearchByGroupId( GroupId, Ccrypt );
                        }
                        CLstReturn.C = CAdd;
                    }
                }
            }
            else
            {
                // Receives the bytes matched along the walk; they serve both as the hit test and
                // as the result key.
                List<byte> LstByte = new List<byte>();

                ACL Cret = _GetByAssociate( Ctheme, C.b, LstByte );
                // On a miss _GetByAssociate returns the last node it reached, so a hit is a walk
                // that matched every byte of the key.
                if ( Cret.l != null && LstByte.Count == C.b.Length )
                {
                    // On a hit these are exactly the bytes of C.b.
                    ACL CAdd = new ACL { b = LstByte.ToArray() };
                    foreach ( List<uint> GroupId in Cret.LstGroupId )
                    {
                        CAdd.C = _SearchByGroupId( GroupId, Ccrypt );
                    }
                    CLstReturn.C = CAdd;
                }
            }
        }

        return CLstReturn;
    }

    /// <summary>
    /// Sorts children ascending by id so the index searches can stop at the first larger id. Each l
    /// must be a boxed uint or the cast throws, and Convert.ToInt32 throws OverflowException for
    /// ids above int.MaxValue.
    /// </summary>
    private static ACL SortLstClAsInt( ACL C )
    {
        if ( C.LstC.Count > 1 )
            C.LstC.Sort( (C1, C2) => { return Convert.ToInt32( ((uint)C1.l)).CompareTo( (Convert.ToInt32( ((uint)C2.l) )) ); } );
        return C;
    }

    /// <summary>
    /// sucht alle übereinstimmenden Zeichen
    /// </summary>
    /// <param name="p"></param>
    /// <param name="associate"></param>
    /// <param name="ckb"></param>
    /// <returns></returns>
    private static long _GetPosByAssociate( long p, byte[] associate, CKBL ckb )
    {
        // Exact lookup in the stored prefix tree. A child's first byte selects the edge, the full
        // edge read at its position must match the start of the key, and the rest is searched
        // below that child. An empty key stops here and returns p. Example: with edges "ab" then
        // "cd", key "abcd" matches "ab", leaves "cd", and the recursion returns the position of
        // "cd". Key "abc" leaves "c" against the longer edge "cd", which fits neither branch, so
        // the result is -1.
        if ( associate == null || associate.Length == 0 )
            return p;

        // Only the first byte of each child's b is compared, so every b must be non-empty.
        foreach ( ACL C in ckb.GetLstCbshort( p ).LstC )
        {
            if ( C.b[0] == associate[0] )
            {
                byte[] ba = ckb.Read_b( C.p );
                if ( ba.Length == associate.Length )
                {
                    for ( int i = 0; i < ba.Length; i++ )
                    {
                        // A mismatch after a matching first byte returns -1 at once without trying
                        // siblings. The tree therefore must not hold two siblings that start with
                        // the same byte.
                        if ( associate[i] != ba[i] )
                            return -1;
                    }
                    return C.p;
                }
                else
                if ( ba.Length < associate.Length )
                {
                    for ( int i = 0; i < ba.Length; i++ )
                    {
                        if ( associate[i] != ba[i] )
                            return -1;
                    }
                    byte[] rest = new byte[associate.Length - ba.Length];
                    for ( int i = 0; i < rest.Length; i++ )
                        rest[i] = associate[i + ba.Length];
                    return _GetPosByAssociate( C.p, rest, ckb );
                }
            }
        }
        return -1;
    }

    /// <summary>
    /// Sucht den ersten treffenden Eintrag und gibt diesen mit Position zurück.
    /// </summary>
    /// <param name="p"></param>
    /// <param name="associate"></param>
    /// <param name="ckb"></param>
    /// <param name="LstByte"></param>
    /// <returns></returns>
    private static ACL _GetPosByMaskAssociate( long p, byte[] associate, CKBL ckb, List<byte> LstByte )
    {
        // Prefix lookup: works like _GetPosByAssociate, but the walk may end inside an edge. If
        // the remaining key is no longer than the next edge and matches its start, that child is
        // the hit. Example: key "ab" under edge "abc" gives n = "abc", the l read at that child,
        // and its position. An empty key returns the start node with n and p set and l null; no
        // match gives null.
        if ( associate == null || associate.Length == 0 )
            { return new ACL { n = LstByte, p = p }; }

        foreach ( ACL C in ckb.GetLstCbshort( p ).LstC )
        {
            if ( C.b[0] == associate[0] )
            {
                byte[] ba = ckb.Read_b( C.p );
                if ( ba.Length >= associate.Length )
                {
                    for ( int i = 0; i < associate.Length; i++ )
                    {
                        if ( associate[i] != ba[i] )
                            return null;
                    }
                    // The whole edge is appended, so the keys below it keep their full text.
                    LstByte.AddRange( ba );
                    return new ACL { n = LstByte, l = ckb.Read_l( C.p ), p = C.p };
                }
                else
                if ( ba.Length < associate.Length )
                {
                    for ( int i = 0; i < ba.Length; i++ )
                    {
                        if ( associate[i] != ba[i] )
                            return null;
                    }
                    byte[] rest = new byte[associate.Length - ba.Length];
                    for ( int i = 0; i < rest.Length; i++ )
                        rest[i] = associate[i + ba.Length];
                    LstByte.AddRange( ba ); // ok weil diese Länge passt zusammen
                    return _GetPosByMaskAssociate( C.p, rest, ckb, LstByte );
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Sucht den ersten treffenden Eintrag - aber schon in der ACL
    /// </summary>
    /// <param name="C"></param>
    /// <param name="associate"></param>
    /// <returns></returns>
    private static ACL _GetByAssociate( ACL C, byte[] associate, List<byte> RetAssociate )
    {
        // In-memory exact lookup that never returns null. It returns the matching node on success,
        // otherwise the node where matching stopped, and RetAssociate gains each matched byte in
        // order. Example: key "abx" against edges "ab" then "cd" records "ab"; the rest "x" finds
        // no child, so node "ab" comes back with 2 of 3 bytes recorded.
        if ( associate == null || associate.Length == 0 )
            return C;

        foreach ( ACL Cx in C.LstC )
        {
            if ( Cx.b[0] == associate[0] )
            {
                if ( Cx.b.Length == associate.Length )
                {
                    for ( int i = 0; i < Cx.b.Length; i++ )
                    {
                        // Returning the parent on a partial edge mismatch leaves the bytes matched
                        // so far in RetAssociate.
                        if ( associate[i] != Cx.b[i] )
                            return C;
                        RetAssociate.Add( associate[i] );
                    }
                    return Cx;
                }
                else
                if ( Cx.b.Length < associate.Length )
                {
                    for ( int i = 0; i < Cx.b.Length; i++ )
                    {
                        if ( associate[i] != Cx.b[i] )
                            return C;
                        RetAssociate.Add( associate[i] );
                    }
                    byte[] rest = new byte[associate.Length - Cx.b.Length];
                    for ( int i = 0; i < rest.Length; i++ )
                        rest[i] = associate[i + Cx.b.Length];
                    return _GetByAssociate( Cx, rest, RetAssociate );
                }
            }
        }
        return C;
    }

    /// <summary>
    /// Prefix lookup on the ACL tree with the same rules as _GetPosByMaskAssociate. It returns the
    /// tree node itself and writes the collected bytes into that node's n; no match returns null.
    /// </summary>
    private static ACL _GetByMaskAssociate( ACL C, byte[] associate, List<byte> LstByte )
    {
        // Empty key: the current node is the hit and receives the collected bytes in n.
        if ( associate == null || associate.Length == 0 )
        {
            C.n = LstByte;
            return C;
        }

        foreach ( ACL Cx in C.LstC )
        {
            if ( Cx.b[0] == associate[0] )
            {
                if ( Cx.b.Length >= associate.Length )
                {
                    for ( int i = 0; i < associate.Length; i++ )
                    {
                        if ( associate[i] != Cx.b[i] )
                            return null;
                    }
                    LstByte.AddRange( Cx.b );
                    // The caller reads n back to get the hit's full text.
                    Cx.n = LstByte;
                    return Cx;
                }
                else
                if ( Cx.b.Length < associate.Length )
                {
                    for ( int i = 0; i < Cx.b.Length; i++ )
                    {
                        if ( associate[i] != Cx.b[i] )
                            return null;
                    }
                    byte[] rest = new byte[associate.Length - Cx.b.Length];
                    for ( int i = 0; i < rest.Length; i++ )
                        rest[i] = associate[i + Cx.b.Length];
                    LstByte.AddRange( Cx.b ); // ok weil diese Länge passt zusammen
                    return _GetByMaskAssociate( Cx, rest, LstByte );
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Extrahiert alle Einträge die auf p stehen - rekursiv
    /// </summary>
    /// <param name="Croot"></param>
    /// <param name="CLstRet"></param>
    /// <param name="LstByte"></param>
    private static void _GetAllLst_l( ACL Croot, ACL CLstRet, List<byte> LstByte )
    {
        // Depth-first walk, parent before children. Each node with a non-null l is appended to
        // CLstRet with its full key: the incoming prefix plus every edge down to it. Each child
        // gets its own copy of the prefix, so siblings don't add to each other's bytes. Example:
        // prefix "ab", child "c" with l and grandchild "d" with l give entries "abc" then "abcd".
        foreach ( ACL C in Croot.LstC )
        {
            List<byte> tmpLstByte = new List<byte>( LstByte );
            tmpLstByte.AddRange( C.b );
            if ( C.l != null )
                CLstRet.C = new ACL { l = C.l, b = tmpLstByte.ToArray() }; // ACL{l, btmpLstByte}
            _GetAllLst_l( C, CLstRet, tmpLstByte );
        }
    }

    /// <summary>
    /// Sucht nach der leuchenden Pos
    /// </summary>
    /// <param name="p"></param>
    /// <param name="pSearch"></param>
    /// <param name="LstByte"></param>
    /// <param name="ckb"></param>
    /// <returns></returns>
    private static byte[] _SearchByPos( long p, long pSearch, List<byte> LstByte, CKBL ckb )
    {
        // Rebuilds the key bytes of the node at pSearch by descending from p. Among p's children
        // it takes the one at pSearch, or else the last one before it, adds that child's edge and
        // repeats below it. Example: children at 10, 40 and 90 with pSearch 55 descend into 40.
        List<long> Lst = ckb.GetLstPos( p );
        // A target before every child ends the descent and returns the bytes collected so far.
        // This also covers -1 from a failed id lookup, provided child positions aren't negative.
        if ( Lst[0] > pSearch )
            return LstByte.ToArray();

        long posOld = Lst[0];
        int i = 0;
        foreach ( long pos in Lst )
        {
            if ( pos == pSearch )
            {
                LstByte.AddRange( ckb.Read_b( pos ) );
                return LstByte.ToArray();
            }
            if ( pos > pSearch )
            {
                LstByte.AddRange( ckb.Read_b( posOld ) );
                return _SearchByPos( posOld, pSearch, LstByte, ckb );
            }
            // When every child lies before pSearch, the last child is the only candidate left.
            if ( Lst.Count == ++i )
            {
                LstByte.AddRange( ckb.Read_b( pos ) );
                return _SearchByPos( pos, pSearch, LstByte, ckb );
            }
            posOld = pos;
        }
        return LstByte.ToArray();
    }

    /// <summary>
    /// Walks the stored crypt tree from pos, parent before children, adding the id and position of
    /// every node with l to CLstIdCrypt. The list must already exist.
    /// </summary>
    private void _CreateLstId( long pos, CKBL ckb )
    {
        foreach ( ACL C in ckb.GetLst( pos ).LstC )
        {
            if ( C.l != null )
            {
                CLstIdCrypt.LstC.Add( new ACL { l = C.l, p = C.p } );
            }
            _CreateLstId( C.p, ckb ); // weiter
        }
    }

    /// <summary>
    /// Looks an id up in CLstIdCrypt, sorted ascending by id, and returns the node position or -1.
    /// Up to 50 entries are scanned in order. Above 50, entries at multiples of cnt10 = Count / 10
    /// pick one slice, and only that slice is scanned, stopping at the first larger id. Example: 57
    /// entries give cnt10 = 5 and slices 0–4, 5–9 and so on up to 45–56. An id equal to a sample
    /// entry fails the &gt; test and is found at the start of the next slice.
    /// </summary>
    private long _SearchInLstId( uint id )
    {
        if ( CLstIdCrypt.LstC.Count > 50 )
        {
            long cnt10 = CLstIdCrypt.LstC.Count / 10;
            if ( ( (uint)CLstIdCrypt.LstC[(int)cnt10].l ) > id )
            {
                for ( int i = 0; i < cnt10; i++ )
                {
                    if ( id == (uint)CLstIdCrypt.LstC[i].l )
                        return CLstIdCrypt.LstC[i].p;
                    if ( id < (uint)CLstIdCrypt.LstC[i].l )
                        break; // dann war die ID endgültig nicht vorhanden
                }
            }
            else
            if ( ( (uint)CLstIdCrypt.LstC[(int)(cnt10 * 2)].l ) > id )
            {
                for ( int i = (int)cnt10; i < cnt10 * 2; i++ )
                {
                    if ( id == (uint)CLstIdCrypt.LstC[i].l )
                        return CLstIdCrypt.LstC[i].p;
                    if ( id < (uint)CLstIdCrypt.LstC[i].l )
                        break; // dann war die ID endgültig nicht vorhanden
                }
            }
            else
            if ( ( (uint)CLstIdCrypt.LstC[(int)(cnt10 * 3)].l ) > id )
            {
                for ( int i = (int)(cnt10 * 2); i < (cnt10 * 3); i++ )
                {
                    if ( id == (uint)CLstIdCrypt.LstC[i].l )
                        return CLstIdCrypt.LstC[i].p;
                    if ( id < (uint)CLstIdCrypt.LstC[i].l )
                        break; // dann war die ID endgültig nicht vorhanden
                }
            }
            else
            if ( ( (uint)CLstIdCrypt.LstC[(int)(cnt10 * 4)].l ) > id )
            {
                for ( int i = (int)(cnt10 * 3); i < (cnt10 * 4); i++ )
                {
                    if ( id == (uint)CLstIdCrypt.LstC[i].l )
                        return CLstIdCrypt.LstC[i].p;
                    if ( id < (uint)CLstIdCrypt.LstC[i].l )
                        break; // dann war die ID endgültig nicht vorhanden
                }
            }
            else
            if ( ( (uint)CLstIdCrypt.LstC[(int)(cnt10 * 5)].l ) > id )
            {
                for ( int i = (int)(cnt10 * 4); i < (cnt10 * 5); i++ )
                {
                    if ( id == (uint)CLstIdCrypt.LstC[i].l )
                        return CLstIdCrypt.LstC[i].p;
                    if ( id < (uint)CLstIdCrypt.LstC[i].l )
                        break; // dann war die ID endgültig nicht vorhanden
                }
            }
            else
            if ( ( (uint)CLstIdCrypt.LstC[(int)(cnt10 * 6)].l ) > id )
            {
                for ( int i = (int)(cnt10 * 5); i < (cnt10 * 6); i++ )
                {
                    if ( id == (uint)CLstIdCrypt.LstC[i].l )
                        return CLstIdCrypt.LstC[i].p;
                    if ( id < (uint)CLstIdCrypt.LstC[i].l )
                        break; // dann war die ID endgültig nicht vorhanden
                }
            }
            else
            if ( ( (uint)CLstIdCrypt.LstC[(int)(cnt10 * 7)].l ) > id )
            {
                for ( int i = (int)(cnt10 * 6); i < (cnt10 * 7); i++ )
                {
                    if ( id == (uint)CLstIdCrypt.LstC[i].l )
                        return CLstIdCrypt.LstC[i].p;
                    if ( id < (uint)CLstIdCrypt.LstC[i].l )
                        break; // dann war die ID endgültig nicht vorhanden
                }
            }
            else
            if ( ( (uint)CLstIdCrypt.LstC[(int)(cnt10 * 8)].l ) > id )
            {
                for ( int i = (int)(cnt10 * 7); i < (cnt10 * 8); i++ )
                {
                    if ( id == (uint)CLstIdCrypt.LstC[i].l )
                        return CLstIdCrypt.LstC[i].p;
                    if ( id < (uint)CLstIdCrypt.LstC[i].l )
                        break; // dann war die ID endgültig nicht vorhanden
                }
            }
            else
            if ( ( (uint)CLstIdCrypt.LstC[(int)(cnt10 * 9)].l ) > id )
            {
                for ( int i = (int)(cnt10 * 8); i < (cnt10 * 9); i++ )
                {
                    if ( id == (uint)CLstIdCrypt.LstC[i].l )
                        return CLstIdCrypt.LstC[i].p;
                    if ( id < (uint)CLstIdCrypt.LstC[i].l )
                        break; // dann war die ID endgültig nicht vorhanden
                }
            }
            else
            {
                for ( int i = (int)(cnt10 * 9); i < CLstIdCrypt.LstC.Count; i++ )
                {
                    if ( id == (uint)CLstIdCrypt.LstC[i].l )
                        return CLstIdCrypt.LstC[i].p;
                    if ( id < (uint)CLstIdCrypt.LstC[i].l )
                        break; // dann war die ID endgültig nicht vorhanden
                }
            }
        }
        else
        {
            foreach ( ACL C in CLstIdCrypt.LstC )
            {
                if ( id == (uint)C.l )
                    return C.p;

                if ( id < (uint)C.l )
                    break; // dann war die ID endgültig nicht vorhanden
            }
        }
        return -1;
    }

    /// <summary>
    /// Same slice search over CLstContentCrypt; it returns the stored key bytes for the id, or null
    /// when the id is absent.
    /// </summary>
    private byte[] _SearchContentInLstId( uint id )
    {
        if ( CLstContentCrypt.LstC.Count > 50 )
        {
            long cnt10 = CLstContentCrypt.LstC.Count / 10;
            if ( ( (uint)CLstContentCrypt.LstC[(int)cnt10].l ) > id )
            {
                for ( int i = 0; i < cnt10; i++ )
                {
                    if ( id == (uint)CLstContentCrypt.LstC[i].l )
                        return CLstContentCrypt.LstC[i].b;
                    if ( id < (uint)CLstContentCrypt.LstC[i].l )
                        break; // dann war die ID endgültig nicht vorhanden
                }
            }
            else
            if ( ( (uint)CLstContentCrypt.LstC[(int)(cnt10 * 2)].l ) > id )
            {
                for ( int i = (int)cnt10; i < (cnt10 * 2); i++ )
                {
                    if ( id == (uint)CLstContentCrypt.LstC[i].l )
                        return CLstContentCrypt.LstC[i].b;
                    if ( id < (uint)CLstContentCrypt.LstC[i].l )
                        break; // dann war die ID endgültig nicht vorhanden
                }
            }
            else
            if ( ( (uint)CLstContentCrypt.LstC[(int)(cnt10 * 3)].l ) > id )
            {
                for ( int i = (int)(cnt10 * 2); i < (cnt10 * 3); i++ )
                {
                    if ( id == (uint)CLstContentCrypt.LstC[i].l )
                        return CLstContentCrypt.LstC[i].b;
                    if ( id < (uint)CLstContentCrypt.LstC[i].l )
                        break; // dann war die ID endgültig nicht vorhanden
                }
            }
            else
            if ( ( (uint)CLstContentCrypt.LstC[(int)(cnt10 * 4)].l ) > id )
            {
                for ( int i = (int)(cnt10 * 3); i < (cnt10 * 4); i++ )
                {
                    if ( id == (uint)CLstContentCrypt.LstC[i].l )
                        return CLstContentCrypt.LstC[i].b;
                    if ( id < (uint)CLstContentCrypt.LstC[i].l )
                        break; // dann war die ID endgültig nicht vorhanden
                }
            }
            else
            if ( ( (uint)CLstContentCrypt.LstC[(int)(cnt10 * 5)].l ) > id )
            {
                for ( int i = (int)(cnt10 * 4); i < (cnt10 * 5); i++ )
                {
                    if ( id == (uint)CLstContentCrypt.LstC[i].l )
                        return CLstContentCrypt.LstC[i].b;
                    if ( id < (uint)CLstContentCrypt.LstC[i].l )
                        break; // dann war die ID endgültig nicht vorhanden
                }
            }
            else
            if ( ( (uint)CLstContentCrypt.LstC[(int)(cnt10 * 6)].l ) > id )
            {
                for ( int i = (int)(cnt10 * 5); i < (cnt10 * 6); i++ )
                {
                    if ( id == (uint)CLstContentCrypt.LstC[i].l )
                        return CLstContentCrypt.LstC[i].b;
                    if ( id < (uint)CLstContentCrypt.LstC[i].l )
                        break; // dann war die ID endgültig nicht vorhanden
                }
            }
            else
            if ( ( (uint)CLstContentCrypt.LstC[(int)(cnt10 * 7)].l ) > id )
            {
                for ( int i = (int)(cnt10 * 6); i < (cnt10 * 7); i++ )
                {
                    if ( id == (uint)CLstContentCrypt.LstC[i].l )
                        return CLstContentCrypt.LstC[i].b;
                    if ( id < (uint)CLstContentCrypt.LstC[i].l )
                        break; // dann war die ID endgültig nicht vorhanden
                }
            }
            else
            if ( ( (uint)CLstContentCrypt.LstC[(int)(cnt10 * 8)].l ) > id )
            {
                for ( int i = (int)(cnt10 * 7); i < (cnt10 * 8); i++ )
                {
                    if ( id == (uint)CLstContentCrypt.LstC[i].l )
                        return CLstContentCrypt.LstC[i].b;
                    if ( id < (uint)CLstContentCrypt.LstC[i].l )
                        break; // dann war die ID endgültig nicht vorhanden
                }
            }
            else
            if ( ( (uint)CLstContentCrypt.LstC[(int)(cnt10 * 9)].l ) > id )
            {
                for ( int i = (int)(cnt10 * 8); i < (cnt10 * 9); i++ )
                {
                    if ( id == (uint)CLstContentCrypt.LstC[i].l )
                        return CLstContentCrypt.LstC[i].b;
                    if ( id < (uint)CLstContentCrypt.LstC[i].l )
                        break; // dann war die ID endgültig nicht vorhanden
                }
            }
            else
            {
                for ( int i = (int)(cnt10 * 9); i < CLstContentCrypt.LstC.Count; i++ )
                {
                    if ( id == (uint)CLstContentCrypt.LstC[i].l )
                        return CLstContentCrypt.LstC[i].b;
                    if ( id < (uint)CLstContentCrypt.LstC[i].l )
                        break; // dann war die ID endgültig nicht vorhanden
                }
            }
        }
        else
        {
            foreach ( ACL C in CLstContentCrypt.LstC )
            {
                if ( id == (uint)C.l )
                    return C.b;

                if ( id < (uint)C.l )
                    break; // dann war die ID endgültig nicht vorhanden
            }
        }
        return null;
    }

    /// <summary>
    /// Resolves each id in one id list against the stored crypt tree and returns a "GC" node with
    /// one child per id, in list order. Ids above 0xFFFFFE aren't looked up; the child holds one
    /// byte from the top 8 bits, so 0x41000000 gives 0x41 and 0xFFFFFF gives 0. Id 0 gives an empty
    /// array. Any other id is found by position and its bytes are rebuilt from the root.
    /// </summary>
    private ACL _SearchByGroupId( List<uint> GroupId, CKBL ckbCrypt )
    {
        ACL Cret = new ACL { t = "GC" };

        // The index is built once, on the first call, and reused by every later call of this
        // overload.
        if ( CLstIdCrypt == null )
        {
            CLstIdCrypt = new ACL();
            _CreateLstId( 0, ckbCrypt );
            SortLstClAsInt( CLstIdCrypt );
        }

        foreach ( uint Id in GroupId )
        {
            if ( Id > 0xFFFFFE )
                Cret.C = new ACL { b = new byte[] { (byte)(Id >> 24) } };
            else
            if ( Id == 0 )
                Cret.C = new ACL { b = new byte[0] }; // b = [0] Ohne Zeichen
            else
                Cret.C = new ACL { b = _SearchByPos( 0, _SearchInLstId( Id ), new List<byte>(), ckbCrypt ) };
        }
        return Cret;
    }

    /// <summary>
    /// Same id rules as the overload above, but the index is built from the in-memory crypt tree
    /// with each entry already carrying its full bytes, so no descent is needed. An unknown id
    /// gives a child whose b is null.
    /// </summary>
    private ACL _SearchByGroupId( List<uint> GroupId, ACL CC )
    {
        ACL Cret = new ACL { t = "GC" };

        if ( CLstContentCrypt == null )
        {
            CLstContentCrypt = new ACL();
            _GetAllLst_l( CC, CLstContentCrypt, new List<byte>() );
            SortLstClAsInt( CLstContentCrypt );
        }

        foreach ( uint Id in GroupId )
        {
            if ( Id > 0xFFFFFE )
                Cret.C = new ACL { b = new byte[] { (byte)(Id >> 24) } };
            else
            if ( Id == 0 )
                Cret.C = new ACL { b = new byte[0] }; // b = [0] Ohne Zeichen
            else
                Cret.C = new ACL { b = _SearchContentInLstId( Id ) };
        }
        return Cret;
    }

    #endregion
    /// <summary>
    /// Claims the object for one public call. The flag is tested and set inside the lock, and a
    /// caller that finds it set sleeps 10 ms and retries without limit. The flag isn't tied to a
    /// thread, so a public member called on a thread that already holds the flag waits forever.
    /// </summary>
    private void SetBusy()
    {
        while ( true )
        {
            lock ( locker )
            {
                if ( !fBusy )
                {
                    fBusy = true;
                    break;
                }
            }
            System.Threading.Thread.Sleep( 10 );
        }
    }

    private void ResetBusy()
    {
        // Cleared outside the lock; a waiting SetBusy sees the change on its next try.
        fBusy = false;
    }

    public void Dispose()
    {
        // A second Dispose finds null and does nothing. After disposal, the busy-guarded members
        // fail with a wrapped NullReferenceException.
        if ( ckbRCC != null )
        {
            ckbRCC.Dispose();
            ckbRCC = null;
        }
    }
} // end class

/// <summary>
/// Abstract des Memory Streams
/// </summary>
public interface IAMemory
{
    /// <summary>
    /// Stream-like byte store that is read and written at Position. Read takes its count as a long
    /// and returns the bytes instead of filling a caller's buffer.
    /// </summary>
    long Length { get; }

    long Position { get; set; }

    /// <summary>
    /// Both write methods return a long, unlike the void writes of System.IO.Stream; what that
    /// value holds is up to the implementation.
    /// </summary>
    long WriteByte( byte b );

    long Write( byte[] ba );

    byte ReadByte();

    byte[] Read( long length );

    void Skip( long length );

    byte[] ToArray();

    void Close();
}

} // end namespace
