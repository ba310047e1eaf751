/*
 * Checks AStream's cursor rules and its typed reads and writes, then AMemory's error codes. Write
 * and WriteByte return the new position, overwrite bytes inside the data and extend it at the end;
 * Set and SetByte do the same without moving the position. Each Read and Skip is paired with its
 * Write, so a format change shows up as a wrong position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PRIVANO.Space;
using Xunit;

namespace TordaLix.Tests
{
    public class StreamTests
    {
        [Fact]
        public void WriteAppendsAtTheEndAndOverwritesInside()
        {
            AStream As = new AStream();
            // Trace: {1,2,3}; writing {9} at 1 gives {1,9,3}; writing {8,8,8} at 2 overwrites one
            // byte and appends two, ending at 5; then 7 replaces byte 0 and 6 is appended at 5.
            Assert.Equal( 3, As.Write( new byte[] { 1, 2, 3 } ) );
            As.Position = 1;
            Assert.Equal( 2, As.Write( new byte[] { 9 } ) );
            Assert.Equal( 5, As.Write( new byte[] { 8, 8, 8 } ) );
            As.Position = 0;
            Assert.Equal( 1, As.WriteByte( 7 ) );
            As.Position = 5;
            Assert.Equal( 6, As.WriteByte( 6 ) );
            Assert.Equal( new byte[] { 7, 9, 8, 8, 8, 6 }, As.ToArray() );
        }

        [Fact]
        public void SetKeepsThePosition()
        {
            AStream As = new AStream( new byte[] { 1, 2, 3 } );
            As.Position = 2;
            // Trace with the position held at 2: {1,2,9,9}, then {1,2,5,9}; setting byte 0 gives
            // {4,2,5,9}, and writing at 4 appends to give {4,2,5,9,6}.
            As.Set( new byte[] { 9, 9 } );
            As.SetByte( 5 );
            As.SetByte( 4, 0 );
            As.Set( new byte[] { 6 }, 4 );
            Assert.Equal( 2, As.Position );
            Assert.Equal( new byte[] { 4, 2, 5, 9, 6 }, As.ToArray() );
            As.Position = 5;
            // SetByte at the end appends but leaves the position at 5, so GetByte there reads the
            // 7.
            As.SetByte( 7 );
            Assert.Equal( 5, As.Position );
            Assert.Equal( 7, As.GetByte() );
        }

        [Fact]
        public void ReadsGiveBackWhatWasWritten()
        {
            List<List<uint>> groups = AclTests.Groups();
            AStream As = new AStream();
            As.WriteUInt16( 0xBEEF );
            As.WriteUInt32( 0xDEADBEEF );
            foreach ( uint id in new uint[] { 5, 300, 70000 } )
                As.WriteId( id );
            // Writes four, three and one groups from AclTests.Groups, including the empty group
            // and the 20000-id group.
            As.WriteLstGroupId( groups );
            As.WriteLstGroupId( groups.Take( 3 ).ToList() );
            As.WriteLstGroupId( groups.Take( 1 ).ToList() );
            As.WriteByte( 42 );
            long end = As.Position;

            As.Position = 0;
            Assert.Equal( 0xBEEF, As.ReadUInt16() );
            Assert.Equal( 0xDEADBEEF, As.ReadUInt32() );
            // ids and lst mark where the run of ids and the group lists start, so the Skip calls
            // can be checked against them.
            long ids = As.Position;
            Assert.Equal( new uint[] { 5, 300, 70000 }, new[] { As.ReadId(), As.ReadId(), As.ReadId() } );
            long lst = As.Position;
            Assert.Equal( new[] { 4, 3, 1 }, new[] { As.ReadLstGroupId().Count, As.ReadLstGroupId().Count, As.ReadLstGroupId().Count } );
            Assert.Equal( 42, As.ReadByte() );
            // The reads must end exactly where the writes ended.
            Assert.Equal( end, As.Position );

            As.Position = ids;
            // Three SkipId calls must cover the same bytes as three ReadId calls.
            As.SkipId();
            As.SkipId();
            As.SkipId();
            Assert.Equal( lst, As.Position );
            As.SkipLstGroupId();
            As.SkipLstGroupId();
            As.SkipLstGroupId();
            Assert.Equal( 42, As.ReadByte() );
        }

        [Fact]
        public void ErrorCodes()
        {
            AMemory empty = new AMemory();
            // An empty AMemory fails on every read, skip and ToArray, each with its own code.
            Assert.Equal( "E75", Assert.Throws<Exception>( () => empty.ReadByte() ).Message );
            Assert.Equal( "E76", Assert.Throws<Exception>( () => empty.Read( 1 ) ).Message );
            Assert.Equal( "E7c", Assert.Throws<Exception>( () => empty.Skip( 1 ) ).Message );
            Assert.Equal( "E7d", Assert.Throws<Exception>( () => empty.ToArray() ).Message );
            AMemory am = new AMemory( new byte[] { 1, 2, 3 } );
            // E77 is a read past the end from the start, E78 a read from a position beyond the
            // end, and E79 a read that starts inside the data but runs past the end.
            Assert.Equal( "E77", Assert.Throws<Exception>( () => am.Read( 4 ) ).Message );
            am.Position = 4;
            Assert.Equal( "E78", Assert.Throws<Exception>( () => am.Read( 1 ) ).Message );
            am.Position = 2;
            Assert.Equal( "E79", Assert.Throws<Exception>( () => am.Read( 2 ) ).Message );
            // After the failed read the position is still 2, so reading one byte returns the last
            // byte.
            Assert.Equal( new byte[] { 3 }, am.Read( 1 ) );
        }
    }
}
