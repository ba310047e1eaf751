/*
 * Wraps a position-based byte memory, an AMemory from both constructors, and adds helpers built on
 * its reads and writes. These cover peeking and poking without moving the position, fixed-size
 * ushort and uint values, variable-length ids whose byte count comes from the high bit of each
 * byte, and group-id lists prefixed by a variable-length byte count. The Set, Get and SetByte
 * helpers save the position, call the moving read or write, and then restore the position or step
 * it back, so they raise the same exceptions as the underlying memory. Encoding and decoding of
 * ids and group lists are handed to ACL; this class only works out how many bytes each takes.
 * Close and Dispose release the memory, after which the stream can't be used.
 */
using System;
using System.Collections.Generic;

namespace PRIVANO.Space
{
    /// <summary>
    /// 主にuint配列を格納するメモリストリーム
    /// uintは可変長で記録しているため、int配列等で用いるのは非効率
    /// </summary>
    public sealed class AStream : IDisposable
    {
        /// <summary>
        /// Public and writable, so another IAMemory can be swapped in; every member goes through
        /// it, and it is null after Close.
        /// </summary>
        public IAMemory _Am;

        public object Tag;  //アプリで使うオブジェクト用です

        /// <summary>
        /// アクセス位置を取得／設定します
        /// </summary>
        public long Position
        {
            get
            {
                return _Am.Position;
            }
            set
            {
                _Am.Position = value;
            }
        }
        /// <summary>
        /// 格納されているバイトの総数を返します。
        /// </summary>
        public long Length
        {
            get
            {
                return _Am.Length;
            }
        }

        /// <summary>
        /// 空の状態で初期化します
        /// </summary>
        public AStream()
        {
            _Am = new AMemory();
        }

        /// <summary>
        /// 配列の内容で初期化します
        /// </summary>
        /// <param name="ba">指定したバイト配列</param>
        public AStream(byte[] ba)
        {
            _Am = new AMemory(ba);
        }

        /// <summary>
        /// 指定した1つのバイト値を現在位置に書き込んで位置を1つ増やします
        /// </summary>
        /// <param name="b">書き込むバイトを指定します</param>
        /// <returns>
        /// 書き込んだ後の位置
        /// </returns>
        public long WriteByte(byte b)
        {
            _Am.WriteByte(b);
            return Position;
        }
        /// <summary>
        /// 指定したバイト配列のバイトを現在位置に書き込んで位置をその数だけ増やします。
        /// </summary>
        /// <param name="ba">書き込むバイト配列を指定します</param>
        /// <returns>
        /// 書き込んだ後の位置
        /// </returns>
        public long Write(byte[] ba)
        {
            _Am.Write(ba);
            return Position;
        }
        /// <summary>
        /// 1つのバイト値を現在位置から読み込んで位置を1つ増やします
        /// </summary>
        /// <returns>
        /// 読み込んだバイト値
        /// </returns>
        public byte ReadByte()
        {
            return _Am.ReadByte();
        }
        /// <summary>
        /// メモリストリーム内の現在位置から指定した数のバイトを読み込んで、位置をその数だけ増やします。
        /// </summary>
        /// <param name="length">読み込むバイト数</param>
        /// <returns>
        /// 読み込んだバイト配列
        /// </returns>
        public byte[] Read(long length)
        {
            return _Am.Read(length);
        }
        /// <summary>
        /// 指定したバイト数だけ位置を進めます
        /// </summary>
        /// <param name="length">進めるバイト数</param>
        public void Skip(long length)
        {
            _Am.Skip(length);
        }
        /// <summary>
        /// メモリストリーム内データを配列にして返します
        /// </summary>
        /// <returns></returns>
        public byte[] ToArray()
        {
            return _Am.ToArray();
        }
        /// <summary>
        /// 指定したバイト配列のバイトを現在位置に上書きして位置は変更しない
        /// 足りないときは末尾に追加する
        /// </summary>
        /// <param name="ba"></param>
        public void Set(byte[] ba)
        {
            // Writing may append when the array runs past the end, and the saved position is
            // restored afterwards, so Length can grow while Position stays put.
            long p = Position;
            Write(ba);
            Position = p;
        }
        /// <summary>
        /// 指定したバイト配列のバイトを指定位置に上書きして位置は変更しない
        /// 足りないときは末尾に追加する
        /// </summary>
        /// <param name="ba">バイト配列</param>
        /// <param name="pos">書き込み位置</param>
        public void Set(byte[] ba, long pos)
        {
            long p = Position;
            // Without restoring p, a later call would continue from pos plus the array length
            // rather than from the caller's position.
            Position = pos;
            Write(ba);
            Position = p;
        }
        /// <summary>
        /// 現在位置の1バイトを返して、位置は変更しない
        /// </summary>
        public byte GetByte()
        {
            byte b = ReadByte();
            // ReadByte advances by exactly one, so stepping back one leaves the position where it
            // was.
            Position--;
            return b;
        }
        /// <summary>
        /// 指定位置の1バイトを返して、位置は変更しない
        /// </summary>
        /// <param name="pos"></param>
        public byte GetByte(long pos)
        {
            long p = Position;
            Position = pos;
            byte b = ReadByte();
            Position = p;
            return b;
        }

        /// <summary>
        /// 現在位置にセットして位置は変更しない
        /// 足りないときは末尾に追加する
        /// </summary>
        /// <param name="b"></param>
        public void SetByte(byte b)
        {
            // On an empty memory the write forces the position to 1, so the decrement leaves it at
            // 0 rather than at any earlier value.
            WriteByte(b);
            Position--;
        }
        /// <summary>
        /// 指定位置にセットして位置は変更しない
        /// 足りないときは末尾に追加する
        /// </summary>
        /// <param name="b">セットするバイト</param>
        /// <param name="pos">対象の位置</param>
        public void SetByte(byte b, long pos)
        {
            long p = Position;
            Position = pos;
            WriteByte(b);
            Position = p;
        }

        /// <summary>
        /// 現在位置からushortを読み込んで位置を進めます
        /// </summary>
        public ushort ReadUInt16()
        {
            // BitConverter uses the machine's byte order, so values read back correctly only on a
            // machine of the same endianness, and 2 bytes must remain after the position.
            return BitConverter.ToUInt16(Read(2), 0);
        }
        /// <summary>
        /// ushortを現在位置に書き込んで位置を進めます
        /// 足りないときは末尾に追加する
        /// </summary>
        /// <param name="u"></param>
        public void WriteUInt16(ushort u)
        {
            Write(BitConverter.GetBytes(u));
        }
        /// <summary>
        /// ushortを現在位置に上書きして位置は変更しない
        /// 足りないときは末尾に追加する
        /// </summary>
        /// <param name="u"></param>
        public void SetUInt16(ushort u)
        {
            Set(BitConverter.GetBytes(u));
        }

        /// <summary>
        /// 現在位置からuintを読み込んで位置を進めます
        /// </summary>
        /// <returns></returns>
        public uint ReadUInt32()
        {
            // Needs 4 bytes left after the position; byte order follows BitConverter as in
            // ReadUInt16.
            return BitConverter.ToUInt32(Read(4), 0);
        }
        /// <summary>
        /// uintを現在位置に書き込んで位置を進めます
        /// 足りないときは末尾に追加する
        /// </summary>
        /// <param name="u"></param>
        public void WriteUInt32(uint u)
        {
            Write(BitConverter.GetBytes(u));
        }
        /// <summary>
        /// uintを現在位置に上書きして位置は変更しない
        /// 足りないときは末尾に追加する
        /// </summary>
        /// <param name="u"></param>
        public void SetUInt32(uint u)
        {
            Set(BitConverter.GetBytes(u));
        }

        /// <summary>
        /// 現在位置からグループIDリストを読み込んで返します
        /// </summary>
        /// <returns></returns>
        public List<List<uint>> ReadLstGroupId()
        {
            // GetLenLstGroup peeks the length without moving, so Read takes that many bytes
            // starting at the length prefix itself, and the whole block, prefix included, goes to
            // ACL.
            return ACL.BAtoLstGroupId(Read(GetLenLstGroup()));
        }
        /// <summary>
        /// グループIDリストのサイズ分位置をずらします
        /// </summary>
        public void SkipLstGroupId()
        {
            // Advances past the same span ReadLstGroupId would read, without decoding it.
            Position += GetLenLstGroup();
        }
        /// <summary>
        /// グループIDリストを書き込む
        /// </summary>
        /// <param name="LstGroupId"></param>
        /// <returns></returns>
        public long WriteLstGroupId(List<List<uint>> LstGroupId)
        {
            return Write(ACL.LstGroupIdToBA(LstGroupId));
        }

        /// <summary>
        /// 現在位置のuintを位置変更して返します
        /// </summary>
        /// <returns></returns>
        public uint ReadId()
        {
            // The high bit of a byte marks another byte to follow: a clear bit in the first byte
            // means 1 byte, a clear bit in the second means 2, otherwise 3 bytes are read, so this
            // reader never takes more than 3.
            if ((GetByte() & 0x80) == 0)
            {
                return ACL.BAtoId(Read(1));
            }
            else
            {
                // Peeks the byte at Position+1; GetByte(long) puts the position back afterwards.
                if ((GetByte(Position+1) & 0x80) == 0)
                {
                    return ACL.BAtoId(Read(2));
                }
                else
                {
                    return ACL.BAtoId(Read(3));
                }
            }
        }
        /// <summary>
        /// id変数のサイズ分位置をずらします
        /// </summary>
        public void SkipId()
        {
            // Uses the same length rule as ReadId, so skipping and reading stay in step; the bytes
            // are only peeked, not decoded.
            if ((GetByte() & 0x80) == 0)
            {
                Position += 1;
            }
            else
            {
                if ((GetByte(Position + 1) & 0x80) == 0)
                {
                    Position += 2;
                }
                else
                {
                    Position += 3;
                }
            }
        }
        /// <summary>
        /// idを可変長で書き込む
        /// </summary>
        /// <param name="Id"></param>
        /// <returns></returns>
        public long WriteId(uint Id)
        {
            // For the value to be read back, the bytes from ACL.IdToBA must follow the 3-byte
            // high-bit rule that ReadId and SkipId use.
            return Write(ACL.IdToBA(Id));
        }

        /// <summary>
        /// LST用セットIDの位置を変えずに長さを調べる
        /// </summary>
        /// <returns></returns>
        private int GetLenLstGroup()
        {
            // The low bit of each byte flags a following byte, and its upper 7 bits fill the
            // length from the lowest group up; a fourth byte, if reached, adds all 8 of its bits
            // at bit 21, giving at most 29 bits.
            int len = 0;
            byte b = GetByte();
            // Example: bytes 0x05 0x02 give 0x05>>1 = 2 plus 0x02<<6 = 128, a length of 130; a
            // single byte 0x08 gives 4.
            if ((b & 0x1) == 0x1)
            {
                byte b2 = GetByte(Position + 1);
                if ((b2 & 0x1) == 0x1)
                {
                    byte b3 = GetByte(Position + 2);
                    if ((b3 & 0x1) == 0x1)
                    {
                        byte b4 = GetByte(Position + 3);
                        len = b >> 1;
                        len |= (b2 & 0xfe) << 6;
                        len |= (b3 & 0xfe) << 13;
                        len |= (b4) << 21;
                    }
                    else
                    {
                        len = b >> 1;
                        len |= (b2 & 0xfe) << 6;
                        len |= (b3) << 13;
                    }
                }
                else
                {
                    len = b >> 1;
                    // Here b2's low bit is 0, so shifting the whole byte equals shifting its upper
                    // 7 bits.
                    len |= (b2) << 6;
                }
            }
            else
            {
                len = b >> 1;
            }
            return len;
        }

        /// <summary>
        /// ストリーム領域を解放します。
        /// </summary>
        public void Close()
        {
            // The null check makes repeated Close or Dispose calls do nothing.
            if (_Am != null)
            {
                _Am.Close();
                _Am = null;
            }
        }
        /// <summary>
        /// ストリーム領域を解放します。
        /// </summary>
        public void Dispose()
        {
            // Lets the stream be used in a using statement, with the same effect as Close.
            Close();
        }
    }
}
