/*
 * xUnit checks of the static helpers on ACL: the group-id byte encoding and its reverse, the
 * single-id encoding with its size limit, adding groups without repeats, text sorting, and the
 * conversions between text and bytes. Groups() is also used by the CKBL and stream tests, so
 * changing its contents changes what those tests cover.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PRIVANO.Space;
using Xunit;

namespace TordaLix.Tests
{
    public class AclTests
    {
        /// <summary>
        /// Values of every width (1, 2 and 3 bytes and b&lt;&lt;24) in every place of a block.
        /// </summary>
        internal static List<List<uint>> Groups()
        {
            uint[] width = { 5, 300, 70000, 0x41000000 };
            // (i + i / 4) % 4 shifts each run of four by one: i = 0..3 picks widths 0,1,2,3 and i
            // = 4..7 picks 1,2,3,0, so across 18 values every width sits in every position. The
            // last two groups are long: 200 ids stepping by 100, and 20000 consecutive ids from
            // 70000.
            return new List<List<uint>>
            {
                Enumerable.Range( 0, 18 ).Select( i => width[( i + i / 4 ) % 4] ).ToList(),
                new List<uint>(),
                Enumerable.Range( 0, 200 ).Select( i => (uint)i * 100 ).ToList(),
                Enumerable.Range( 0, 20000 ).Select( i => (uint)( 70000 + i ) ).ToList(),
            };
        }

        [Fact]
        public void GroupIdsRoundTrip()
        {
            // Pins the exact bytes for the single group {5, 300}, so a format change fails here
            // even if encode and decode still agree with each other.
            Assert.Equal( new byte[] { 0x0C, 0x04, 0x04, 0x05, 0x2C, 0x01 }, ACL.LstGroupIdToBA( new List<List<uint>> { new List<uint> { 5, 300 } } ) );
            foreach ( int count in new[] { 1, 3, 4 } )
            {
                List<List<uint>> groups = Groups().Take( count ).ToList();
                List<List<uint>> back = ACL.BAtoLstGroupId( ACL.LstGroupIdToBA( groups ) );
                // Round trips the first one, three and four groups; the only value that does not
                // come back unchanged is 0x41000000, which returns as 0x41FFFFFF.
                Assert.Equal( groups.Select( g => g.Select( u => u == 0x41000000 ? 0x41FFFFFF : u ).ToArray() ), back.Select( g => g.ToArray() ) );
            }
            // Null maps to null in both directions, while an empty list and an empty array give
            // empty results rather than null.
            Assert.Null( ACL.LstGroupIdToBA( null ) );
            Assert.Empty( ACL.LstGroupIdToBA( new List<List<uint>>() ) );
            Assert.Null( ACL.BAtoLstGroupId( null ) );
            Assert.Empty( ACL.BAtoLstGroupId( new byte[0] ) );
        }

        [Fact]
        public void IdsUseUpToThreeBytes()
        {
            Assert.Equal( new byte[] { 0xAC, 0x02 }, ACL.IdToBA( 300 ) );
            // The ids sit on both sides of 2^7 and 2^14, and 0x3FFFFF is the largest that encodes;
            // 0x400000 gives null.
            foreach ( uint id in new uint[] { 0, 127, 128, 16383, 16384, 0x3FFFFF } )
                Assert.Equal( id, ACL.BAtoId( ACL.IdToBA( id ) ) );
            Assert.Null( ACL.IdToBA( 0x400000 ) );
            // Four zero bytes and an empty array both decode to 0xFFFFFFFF.
            Assert.Equal( 0xFFFFFFFF, ACL.BAtoId( new byte[4] ) );
            Assert.Equal( 0xFFFFFFFF, ACL.BAtoId( new byte[0] ) );
        }

        [Fact]
        public void AddGroupIdSkipsEqualGroups()
        {
            List<List<uint>> lst = new List<List<uint>> { new List<uint> { 1, 2 } };
            ACL.AddGroupId( lst, new List<uint> { 1, 2 } );
            ACL.AddGroupId( lst, new List<uint> { 1, 3 } );
            // Equality is whole-group: {1,3} is skipped as a repeat, but {1} and {1,2,3}, which
            // only overlap existing groups, are added, and the order of first addition is kept.
            ACL.AddLstGroupId( lst, new List<List<uint>> { new List<uint> { 1, 3 }, new List<uint> { 1 }, new List<uint> { 1, 2, 3 } } );
            Assert.Equal( new[] { new uint[] { 1, 2 }, new uint[] { 1, 3 }, new uint[] { 1 }, new uint[] { 1, 2, 3 } }, lst.Select( g => g.ToArray() ) );
        }

        [Fact]
        public void TextHelpers()
        {
            ACL C = new ACL();
            foreach ( string s in new[] { "cats", "b", "cat", "a" } )
                C.C = new ACL { text = s };
            // "cat" sorts before "cats", in line with CompareString ranking the longer string
            // after its prefix.
            Assert.Equal( new[] { "a", "b", "cat", "cats" }, ACL.SortLstC( C ).LstC.Select( x => x.text ) );
            Assert.True( ACL.CompareString( "cats", "cat" ) > 0 );

            // ToBA and ToStr treat empty input like null and return null.
            Assert.Null( ACL.ToBA( null ) );
            Assert.Null( ACL.ToBA( "" ) );
            Assert.Null( ACL.ToStr( null ) );
            Assert.Null( ACL.ToStr( new byte[0] ) );
            ACL tree = new ACL { b = ACL.ToBA( "кіт" ), C = new ACL { b = ACL.ToBA( "cat" ) } };
            // BAtoText converts in place down the tree, filling text from b and clearing b in the
            // child as well as the root.
            ACL.BAtoText( tree );
            Assert.Equal( new[] { "кіт", "cat" }, new[] { tree.text, tree.C.text } );
            Assert.Null( tree.b );
            Assert.Null( tree.C.b );
        }
    }
}
