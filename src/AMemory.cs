/*
 * Keeps a growable list of bytes together with a read/write position. Callers can write single
 * bytes or arrays at the position, which overwrites existing bytes and appends past the end, read
 * bytes back, and skip ahead. Every successful read and write moves the position forward by the
 * number of bytes handled. Position is a plain field with no bounds check, so each method checks
 * it against the list length itself and throws an exception with a short code when it can't go on.
 * Close empties and drops the list, after which the other members can no longer use it.
 */
using System;
using System.Collections.Generic;

namespace PRIVANO.Space
{
    /// <summary>
    /// バイトリストを位置付きで読み書きするメモリです
    /// </summary>
    public sealed class AMemory : IAMemory
    {
        /// <summary>
        /// Next index to read or write; a write needs it between 0 and Length, where a value equal
        /// to Length means append.
        /// </summary>
        private long _Position;
        private List<byte> _LstByte;

        /// <summary>
        /// アクセス位置を取得／設定します
        /// </summary>
        public long Position { get { return _Position; } set { _Position = value; } }
        /// <summary>
        /// 格納されているバイトの総数を返します。
        /// </summary>
        public long Length { get { return _LstByte.Count; } }

        /// <summary>
        /// 格納しているバイトのリスト
        /// </summary>
        public List<byte> LstByte
        {
            // Assigning replaces the backing list without touching Position, so the position may
            // then lie past the new end.
            set { _LstByte = value; }
            get { return _LstByte; }
        }

        /// <summary>
        /// 空の状態で初期化します
        /// </summary>
        public AMemory()
        {
            LstByte = new List<byte>();
        }
        /// <summary>
        /// 配列の内容で初期化します
        /// </summary>
        /// <param name="ba"></param>
        public AMemory(byte[] ba)
        {
            if (ba == null)
            {
                LstByte = new List<byte>();
            }
            else
            {
                LstByte = new List<byte>(ba);
            }
        }
        /// <summary>
        /// 配列の内容で初期化し、位置を設定します
        /// </summary>
        /// <param name="ba"></param>
        /// <param name="pos"></param>
        public AMemory(byte[] ba, long pos)
        {
            if (ba == null)
            {
                LstByte = new List<byte>();
            }
            else
            {
                LstByte = new List<byte>(ba);
            }
            // With an empty or null array the position stays 0 whatever pos says.
            if (LstByte.Count > 0)
            {
                _Position = pos;
            }
        }
        /// <summary>
        /// 指定したリストで初期化します
        /// </summary>
        public AMemory(List<byte> LstByte)
        {
            if (LstByte == null)
            {
                this.LstByte = new List<byte>();
            }
            else
            {
                // The list is kept, not copied, so writes here show in the caller's list and Close
                // clears that same list.
                this.LstByte = LstByte;
            }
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
            // An empty list always appends and leaves the position at 1, even if Position had been
            // set elsewhere.
            if (LstByte.Count == 0)
            {
                LstByte.Add(b);
                _Position = LstByte.Count;
            }
            else if (_Position == LstByte.Count)
            {
                LstByte.Add(b);
                _Position = LstByte.Count;
            }
            else if (_Position < LstByte.Count)
            {
                LstByte[(int)_Position] = b;
                _Position++;
            }
            else
            {
                // A position past the end would leave a gap, so the write is refused.
                throw new Exception("E73");
            }
            return _Position;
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
            if (LstByte.Count == 0)
            {
                LstByte.AddRange(ba);
                _Position = LstByte.Count;
            }
            else if (_Position == LstByte.Count)
            {
                LstByte.AddRange(ba);
                _Position = LstByte.Count;
            }
            else if (_Position < LstByte.Count)
            {
                // Overwrites from the position to the end, then appends the rest; e.g. with 4
                // stored bytes, position 2 and three new bytes, indices 2 and 3 are replaced, the
                // third byte is appended and the position becomes 5.
                int i = 0;
                while (_Position < LstByte.Count)
                {
                    LstByte[(int)_Position] = ba[i++];
                    // If the array ends inside the existing bytes, stop there: one byte written at
                    // position 2 returns 3 and leaves Length unchanged.
                    if (i == ba.Length)
                    {
                        return ++_Position;
                    }
                    _Position++;
                }
                while (i < ba.Length)
                {
                    LstByte.Add(ba[i++]);
                }
                _Position = LstByte.Count;
            }
            else
            {
                throw new Exception("E74");
            }
            return _Position;
        }
        /// <summary>
        /// 1つのバイト値を現在位置から読み込んで位置を1つ増やします
        /// </summary>
        /// <returns>
        /// 読み込んだバイト値
        /// </returns>
        public byte ReadByte()
        {
            if (LstByte.Count > 0)
            {
                // The post-increment returns the byte at the old position and leaves Position one
                // further on.
                return LstByte[(int)(_Position++)];
            }
            else
            {
                throw new Exception("E75");
            }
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
            byte[] ba = new byte[length];
            // Checks run in order: empty list, a request longer than the whole list, a position
            // past the end, then fewer than length bytes left; e.g. with 10 bytes at position 6, a
            // length of 4 succeeds and leaves Position at 10, while 5 throws E79.
            if (LstByte.Count == 0)
            {
                throw new Exception("E76");
            }
            else if (LstByte.Count < length)
            {
                throw new Exception("E77");
            }
            else if (LstByte.Count < _Position)
            {
                throw new Exception("E78");
            }
            else if ((uint)(LstByte.Count - _Position) < length)
            {
                throw new Exception("E79");
            }

            LstByte.CopyTo((int)_Position, ba, 0, ba.Length);
            _Position += length;

            return ba;
        }

        /// <summary>
        /// 指定したバイト数だけ位置を進めます
        /// </summary>
        /// <param name="length">進めるバイト数</param>
        public void Skip(long length)
        {
            // Only emptiness is checked, so skipping may leave Position past Length, where later
            // WriteByte or Write throws E73 or E74.
            if (LstByte.Count > 0)
            {
                _Position+=length;
            }
            else
            {
                throw new Exception("E7c");
            }
        }

        /// <summary>
        /// メモリストリーム内データを配列にして返します
        /// </summary>
        /// <returns></returns>
        public byte[] ToArray()
        {
            // An empty memory throws instead of returning an empty array.
            if (LstByte.Count > 0)
            {
                return LstByte.ToArray();
            }
            else
            {
                throw new Exception("E7d");
            }
        }
        /// <summary>
        /// メモリストリーム領域を解放します
        /// </summary>
        public void Close()
        {
            // The null check makes a second Close do nothing.
            if (_LstByte != null)
            {
                _LstByte.Clear();
                _LstByte = null;
            }
        }
    }
}
