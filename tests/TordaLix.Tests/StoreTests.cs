/*
 * Loads the dictionary embedded in the assembly and provides Dictionary() and Search() to
 * RcclTests. Its one test checks the loaded store's name, type and themes, and the error for a
 * missing resource.
 */
using System;
using System.Linq;
using PRIVANO.Space;
using Xunit;

namespace TordaLix.Tests
{
    public class StoreTests
    {
        internal static RCCL Dictionary()
        {
            return new RCCL( PRIVANO.Space.TordaLix.GetResource( "PRIVANO.Space.Doc.-DictionaryAll.rccl" ) );
        }

        /// <summary>
        /// Searches the words in a theme and gives each entry as "key=translation;translation".
        /// </summary>
        internal static string[] Search( RCCL rcc, string theme, string note, params string[] words )
        {
            // The note selects the search mode and text names the theme; each word goes in as its
            // bytes.
            ACL CLst = new ACL { text = theme, note = note };
            foreach ( string word in words )
                CLst.C = new ACL { b = ACL.ToBA( word ) };
            // BAtoText turns the answer's bytes into text; within an entry, each group's parts
            // join into one translation, and translations are separated by ";".
            return ACL.BAtoText( rcc.SearchGroupContent( CLst ) ).LstC
                .Select( C => C.text + "=" + string.Join( ";", C.LstC.Select( G => string.Concat( G.LstC.Select( P => P.text ) ) ) ) )
                .ToArray();
        }

        [Fact]
        public void StartLoadsTheEmbeddedDictionary()
        {
            RCCL rcc = Dictionary();
            Assert.Equal( "DictionaryAll", rcc.Name );
            Assert.Equal( "RCCL", rcc.Type );
            Assert.Equal( new[] { "EN-UA", "UA-EN" }, rcc.LstTheme().LstC.Select( C => C.text ) );
            Exception e = Assert.Throws<Exception>( () => PRIVANO.Space.TordaLix.GetResource( "PRIVANO.Space.Doc.missing" ) );
            // Only the start of the message is fixed.
            Assert.StartsWith( "Помилка Error TordaLix.GetResource", e.Message );
        }
    }
}
