/*
 * Round-trip and partial-read checks for CKBL, which turns an ACL tree into a byte record whose
 * last byte is the mode (254, 194 or 10) and reads it back. Tree builds one sample per mode with
 * 256 children. The Theory encodes it, rebuilds the whole tree with ToAC, then requires every
 * reader that starts from a node position p to agree with the rebuilt node. L, H, Attr and Dump
 * reduce nodes to strings, so whole trees compare in one Assert. ErrorCodes lists the exception
 * message for each rejected input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PRIVANO.Space;
using Xunit;

namespace TordaLix.Tests
{
    public class CkblTests
    {
        private static byte[] Bytes( int length )
        {
            // Gives the bytes 7, 14, 21 and so on, wrapping modulo 256, so b values of different
            // lengths have different contents.
            return Enumerable.Range( 1, length ).Select( i => (byte)( i * 7 ) ).ToArray();
        }

        /// <summary>
        /// A mode 10 record of 42 bytes, kept in one b of every tree for Read_b_asCKBL.
        /// </summary>
        private static readonly byte[] Nested = new CKBL( new ACL { b = Bytes( 40 ) }, 10 ).ToCKB();

        private static string L( object l )
        {
            List<List<uint>> lst = l as List<List<uint>>;
            // Group lists print as ids joined by "." and groups joined by "/", so {{1,2},{3}}
            // gives "1.2/3"; any other l prints through ToString.
            return lst != null ? string.Join( "/", lst.Select( g => string.Join( ".", g ) ) ) : l?.ToString();
        }

        private static string H( byte[] b )
        {
            return b == null ? "-" : Convert.ToHexString( b );
        }

        private static string Attr( ACL C, bool withB )
        {
            // With withB false, b prints as "-", for readers that leave b out.
            return C.text + "|" + C.t + "|" + C.n + "|" + C.k + "|" + L( C.l ) + "|" + H( withB ? C.b : null );
        }

        private static string Dump( ACL C )
        {
            // Children are dumped recursively and in order, so the comparison covers the shape of
            // the tree as well as its attributes.
            return Attr( C, true ) + "[" + string.Join( ",", C.LstC.Select( Dump ) ) + "]";
        }

        private static IEnumerable<ACL> All( ACL C )
        {
            // Pre-order: each node comes before its descendants, so every position in the tree
            // gets checked.
            return new[] { C }.Concat( C.LstC.SelectMany( All ) );
        }

        /// <summary>
        /// The full byte path below the root to each node with an l, as GetAllLst_l gives it.
        /// </summary>
        private static IEnumerable<string> Paths( ACL C, string path )
        {
            // A node's own entry comes before its descendants' entries, and the path grows by the
            // hex of each b on the way down.
            return C.LstC.SelectMany( x => ( x.l != null ? new[] { L( x.l ) + ":" + path + Convert.ToHexString( x.b ) } : new string[0] )
                .Concat( Paths( x, path + Convert.ToHexString( x.b ) ) ) );
        }

        private static ACL Tree( byte mode )
        {
            ACL root;
            if ( mode == 254 )
            {
                // Mode 254 carries the text, t, n, k and string l fields; two children share the
                // text "a" but differ in t, so a search by text and type can tell them apart; b
                // sizes reach 300 and 70000 bytes.
                root = new ACL { text = "root", t = "type", n = "note", k = "key", l = "label", b = new byte[0] };
                root.C = new ACL { text = "a", t = "T", b = Bytes( 300 ), C = new ACL { text = "a1", t = "U" } };
                root.C = new ACL { text = "a", t = "U", b = Bytes( 70000 ) };
                root.C = new ACL { text = "c", n = "n", l = "l", b = Nested };
            }
            else if ( mode == 194 )
            {
                // Mode 194 uses uint labels and b from 1 up to 8192 bytes, the largest that
                // ErrorCodes accepts in this mode.
                root = new ACL { b = new byte[1] };
                root.C = new ACL { b = Bytes( 32 ), l = 5u, C = new ACL { b = Bytes( 33 ), l = 300u, C = new ACL { b = Bytes( 8192 ), l = 70000u } } };
                root.C = new ACL { b = Nested, C = new ACL { b = Bytes( 1 ), l = 2u } };
            }
            else
            {
                // Mode 10 uses group-list labels and b up to 64 bytes, its largest allowed size;
                // the first label reuses two shared groups, one of them empty.
                root = new ACL { b = new byte[1] };
                root.C = new ACL { b = Bytes( 64 ), l = AclTests.Groups().Skip( 1 ).Take( 2 ).ToList(), C = new ACL { b = Bytes( 1 ), l = new List<List<uint>> { new List<uint> { 1 } } } };
                root.C = new ACL { b = Nested };
            }
            // 256 children in all, the most a record holds.
            while ( root.LstC.Count < 256 )
                root.C = new ACL { text = mode == 254 ? "x" : null, b = new byte[] { (byte)root.LstC.Count } };
            return root;
        }

        [Theory]
        [InlineData( 254 )]
        [InlineData( 194 )]
        [InlineData( 10 )]
        public void TreeRoundTripsAndPartialReadersAgree( byte mode )
        {
            byte[] ba = new CKBL( Tree( mode ), mode ).ToCKB();
            // The mode byte is the last byte of the record.
            Assert.Equal( mode, ba[ba.Length - 1] );
            CKBL ckb = new CKBL( ba );
            ACL tree = ckb.ToAC();
            Assert.Equal( Dump( Tree( mode ) ), Dump( tree ) );

            foreach ( ACL N in All( tree ) )
            {
                // Each reader takes the position p that ToAC recorded on the node.
                Assert.Equal( Attr( N, true ), Attr( ckb.ReadAttr( N.p ), true ) );
                Assert.Equal( L( N.l ), L( ckb.Read_l( N.p ) ) );
                Assert.Equal( N.b, ckb.Read_b( N.p ) );
                // Read_shortb returns only the first byte of b, and null when the node has no b.
                Assert.Equal( N.b?.Take( 1 ), ckb.Read_shortb( N.p ) );
                // The text, t, n and k fields exist only in mode 254, so they are read only there.
                if ( mode == 254 )
                    Assert.Equal( new[] { N.text, N.t, N.n, N.k }, new[] { ckb.Read_text( N.p ), ckb.Read_t( N.p ), ckb.Read_n( N.p ), ckb.Read_k( N.p ) } );
                // A b that holds a whole record can be parsed as its own CKBL.
                if ( N.b != null && N.b.SequenceEqual( Nested ) )
                    Assert.Equal( Bytes( 40 ), ckb.Read_b_asCKBL( N.p ).ToAC().b );

                Assert.Equal( N.LstC.Select( x => Attr( x, true ) ), ckb.GetLst( N.p ).LstC.Select( x => Attr( x, true ) ) );
                Assert.Equal( N.LstC.Select( x => Attr( x, false ) ), ckb.GetLstCwithout_b( N.p ).LstC.Select( x => Attr( x, false ) ) );
                // GetLstPos must list the children's positions in the same order as the rebuilt
                // tree.
                Assert.Equal( N.LstC.Select( x => x.p ), ckb.GetLstPos( N.p ) );
                Assert.Equal( N.LstC.Select( x => x.p + ":" + H( x.b?.Take( 1 ).ToArray() ) ),
                    ckb.GetLstCbshort( N.p ).LstC.Select( x => x.p + ":" + H( x.b ) ) );
            }

            // A path joins the b of every node, so the trees of the store's parts are walked.
            if ( mode == 254 )
                return;
            ACL CLst = new ACL();
            // Starts at position 0 with an empty path prefix and appends one ACL for each labelled
            // node, in the same pre-order that Paths produces.
            ckb.GetAllLst_l( 0, CLst, new List<byte>() );
            Assert.Equal( Paths( tree, "" ), CLst.LstC.Select( x => L( x.l ) + ":" + Convert.ToHexString( x.b ) ) );
        }

        [Fact]
        public void GetByTextTypeMatchesTextAndType()
        {
            CKBL ckb = new CKBL( new CKBL( Tree( 254 ), 254 ).ToCKB() );
            // The second child of the root is the "a" with type "U".
            long p = ckb.GetLstPos( 0 )[1];
            Assert.Equal( p, ckb.GetPosByTextType( 0, "a", "U" ) );
            Assert.Equal( p, ckb.GetByTextType( 0, "a", "U" ).p );
            Assert.Equal( -1, ckb.GetPosByTextType( 0, "a", "V" ) );
            // "a1" is a grandchild, so a search from position 0, which looks only at direct
            // children, returns -1; a wrong type also gives -1, and the ACL form gives null.
            Assert.Equal( -1, ckb.GetPosByTextType( 0, "a1", "U" ) );
            Assert.Null( ckb.GetByTextType( 0, "b", "T" ) );
        }

        [Fact]
        public void ErrorCodes()
        {
            // code returns the message of the exception that the action must throw; many adds 257
            // children, one more than a record holds.
            Func<Action, string> code = a => Assert.Throws<Exception>( a ).Message;
            Func<ACL, ACL> many = C => { for ( int i = 0; i < 257; i++ ) C.C = new ACL { b = new byte[1] }; return C; };
            Assert.Equal( "E7", code( () => new CKBL( (byte[])null ) ) );
            Assert.Equal( "E72", code( () => new CKBL( new byte[0] ) ) );
            Assert.Equal( "E24", code( () => new CKBL( many( new ACL() ), 254 ) ) );
            // In modes 194 and 10 the root is given a b, which the later cases show those modes
            // require, so only the child count is out of range.
            Assert.Equal( "Ee7", code( () => new CKBL( many( new ACL { b = new byte[1] } ), 194 ) ) );
            Assert.Equal( "E39", code( () => new CKBL( many( new ACL { b = new byte[1] } ), 10 ) ) );
            // A text of 256 characters is rejected in mode 254.
            Assert.Equal( "E25", code( () => new CKBL( new ACL { text = new string( 'x', 256 ) }, 254 ) ) );
            Assert.Equal( "Ee8", code( () => new CKBL( new ACL(), 194 ) ) );
            Assert.Equal( "Ee9", code( () => new CKBL( new ACL { b = new byte[8193] }, 194 ) ) );
            Assert.Equal( "Ee9", code( () => new CKBL( new ACL { b = new byte[0] }, 194 ) ) );
            Assert.Equal( "E3a", code( () => new CKBL( new ACL(), 10 ) ) );
            Assert.Equal( "E3c", code( () => new CKBL( new ACL { b = new byte[65] }, 10 ) ) );
            Assert.Equal( "E3c", code( () => new CKBL( new ACL { b = new byte[0] }, 10 ) ) );
            // Reading text from a mode 194 record throws Ee3.
            Assert.Equal( "Ee3", code( () => new CKBL( new ACL { b = new byte[1] }, 194 ).Read_text( 0 ) ) );
        }
    }
}
