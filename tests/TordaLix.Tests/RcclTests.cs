/*
 * Exercises RCCL search in its four modes, which the note of the query selects: null and "ACL"
 * return only exact keys, while "mask" and "maskACL" return every key that starts with a word.
 * Four of the five tests use the embedded dictionary from StoreTests. The last builds a small
 * store by hand to reach ids of one, two and three bytes. Each result reads
 * "key=translation;translation".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PRIVANO.Space;
using Xunit;

namespace TordaLix.Tests
{
    public class RcclTests
    {
        [Theory]
        [InlineData( null )]
        [InlineData( "ACL" )]
        public void ExactModesFindWholeWordsOnly( string note )
        {
            RCCL rcc = StoreTests.Dictionary();
            // Words with no exact key ("catz", "carx", "x") give no entry, and the entries that
            // are found come back in the order the words were given.
            Assert.Equal( new[] { "cat=кіт;кішка", "dog=собака;пес", "homeland=рідний край" },
                StoreTests.Search( rcc, "EN-UA", note, "cat", "dog", "homeland", "catz", "carx", "x" ) );
            // "ко" is only a prefix of "коти", so exact search drops it.
            Assert.Equal( new[] { "кішка=cat", "пес=dog" }, StoreTests.Search( rcc, "UA-EN", note, "кішка", "пес", "ко" ) );
        }

        [Theory]
        [InlineData( "mask" )]
        [InlineData( "maskACL" )]
        public void PrefixModesGiveFullKeys( string note )
        {
            // The expected full keys come in sorted order, and words that match no prefix add no
            // entries.
            RCCL rcc = StoreTests.Dictionary();
            // "c" ends inside the edge "ca", where no word ends: that entry has no translations.
            Assert.Equal( new[] { "ca=", "car=машина", "card=картка", "cat=кіт;кішка", "cats=коти" },
                StoreTests.Search( rcc, "EN-UA", note, "c", "catz", "x" ) );
            Assert.Equal( new[] { "коти=cats" }, StoreTests.Search( rcc, "UA-EN", note, "ко" ) );
        }

        [Fact]
        public void ThemeErrorsAreWrapped()
        {
            RCCL rcc = StoreTests.Dictionary();
            // Each theme error is wrapped under E8e: a null theme gives Ea1, and an unknown theme
            // gives Ea2 in mask mode and Ea3 in ACL mode.
            Assert.Equal( "E8e\nEa1", Assert.Throws<Exception>( () => StoreTests.Search( rcc, null, null, "cat" ) ).Message );
            Assert.Equal( "E8e\nEa2", Assert.Throws<Exception>( () => StoreTests.Search( rcc, "DE-UA", "mask", "cat" ) ).Message );
            Assert.Equal( "E8e\nEa3", Assert.Throws<Exception>( () => StoreTests.Search( rcc, "DE-UA", "ACL", "cat" ) ).Message );
        }

        [Fact]
        public void NewStoreIsEmpty()
        {
            RCCL rcc = new RCCL( "Mine", "note" );
            // A new store gets the type "RCCL" and the label "000001" along with the given name
            // and note.
            Assert.Equal( new[] { "Mine", "RCCL", "note", "000001" }, new[] { rcc.Name, rcc.Type, rcc.Note, rcc.Label } );
            Assert.Empty( rcc.LstTheme().LstC );
        }

        /// <summary>
        /// 60 crypt ids of one, two and three bytes, given in the opposite order of their places, so
        /// that the lookup in ten slices has to reach each slice.
        /// </summary>
        [Theory]
        [InlineData( null )]
        [InlineData( "ACL" )]
        public void ManyIdsAreFoundInEverySlice( string note )
        {
            // Worked values: i = 0..19 give 60 down to 41, i = 20..39 give 4200 down to 2300, and
            // i = 40..59 give 40000 down to 21000, so the ids fall as i rises.
            Func<int, uint> id = i => i < 20 ? (uint)( 60 - i ) : i < 40 ? (uint)( 200 + 100 * ( 60 - i ) ) : (uint)( 20000 + 1000 * ( 60 - i ) );
            ACL crypt = new ACL { b = ACL.ToBA( "w" ) };
            ACL theme = new ACL { b = ACL.ToBA( "k" ) };
            // Both trees branch first on the tens digit d and then on the units digit, so the word
            // "k37" reaches id(37), whose crypt path spells "w37".
            for ( int d = 0; d < 6; d++ )
            {
                ACL Cw = new ACL { b = ACL.ToBA( d.ToString() ) };
                ACL Ck = new ACL { b = ACL.ToBA( d.ToString() ) };
                for ( int i = d * 10; i < d * 10 + 10; i++ )
                {
                    Cw.C = new ACL { b = ACL.ToBA( ( i % 10 ).ToString() ), l = id( i ) };
                    Ck.C = new ACL { b = ACL.ToBA( ( i % 10 ).ToString() ), l = new List<List<uint>> { new List<uint> { id( i ) } } };
                }
                crypt.C = Cw;
                theme.C = Ck;
            }
            ACL themeRoot = new ACL { b = new byte[1], C = theme };
            // One group of three ids becomes a single translation, which ends in the crypt word of
            // id(7).
            themeRoot.C = new ACL { b = ACL.ToBA( "z" ), l = new List<List<uint>> { new List<uint> { 0x41000000, 0, id( 7 ) } } };
            // The store is a mode 254 record whose own b holds the crypt tree as a mode 194 record
            // and whose child "T1" holds the theme as a mode 10 record.
            ACL store = new ACL { text = "Test", t = "RCCL", b = new CKBL( new ACL { b = new byte[1], C = crypt }, 194 ).ToCKB() };
            store.C = new ACL { text = "T1", t = "T", b = new CKBL( themeRoot, 10 ).ToCKB() };
            RCCL rcc = new RCCL( new CKBL( store, 254 ).ToCKB() );

            // i.ToString("00") pads to two digits, so 7 gives "07", which matches the two levels
            // of the trees.
            string[] words = Enumerable.Range( 0, 60 ).Select( i => "k" + i.ToString( "00" ) ).Concat( new[] { "z" } ).ToArray();
            string[] expected = Enumerable.Range( 0, 60 ).Select( i => "k" + i.ToString( "00" ) + "=w" + i.ToString( "00" ) ).Concat( new[] { "z=Aw07" } ).ToArray();
            Assert.Equal( expected, StoreTests.Search( rcc, "T1", note, words ) );
        }
    }
}
