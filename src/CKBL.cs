using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;

namespace PRIVANO.Space
{
    /// <summary>
    /// Binary tree record whose last byte is the mode key; every reader branches on that key, so a
    /// reader and the writer must agree on the mode or the bit layout of each marker byte is
    /// misread.
    /// </summary>
    public sealed class CKBL : IDisposable
    {
        /// <summary>
        /// Возвращает длину ckbl-означие в байтах
        /// Returns the length of the ckbl-meaning in bytes
        /// </summary>
        public long Length() => As.Length;

        /// <summary>
        /// 255 matches no supported layout, so an instance whose mode was never set fails in every
        /// reader instead of guessing a format.
        /// </summary>
        private byte mode = 255;
        private AStream As = new AStream();

        /// <summary>
        /// AC-дерево будет упаковано в CKBL-Бинарь
        /// AC-tree will be packed into CKBL-Binary
        /// А также в конец записи будет записан ключ msd соответствующий mode
        /// And at the end of the record, the msd key corresponding to mode will be recorded.
        /// Создать новый экземпляр бинарной CKBL-записи из  AC-дерева Croot
        /// Create a new instance of a binary CKBL-record from the AC-tree Croot
        /// </summary>
        /// <param name="Croot">
        /// AC-дерево для упаковки в CKBL-формат
        /// AC-tree to pack into CKBL-format
        /// </param>
        public CKBL(ACL Croot, byte mode)
        {
            // Mode must be set before Write, since Write picks the marker layout from it.
            this.mode = mode;
            Write(Croot);
            // The mode byte is appended after the whole tree, so GetMode can find it as the last
            // byte; record offsets still start at 0.
            As.WriteByte(mode);
        }
        /// <summary>
        /// Создать бинарную CKBL-запись из массива байт
        /// Create a binary CKBL-record from an array of bytes
        /// mode = 255 Не указан / Not specified
        /// mode = 254 mode = 2 # # # # Вложенный массив AC / Nested AC array
        /// mode = 194 mode = 2 # # # Плоский массив AC / Flat AC array
        /// mode =  10 mode = 0 # # # Плоский массив AC / Flat AC array
        /// </summary>
        /// <param name="ba">Массив байтов CKBL / Array of CKBL bytes</param>
        public CKBL(byte[] ba)
        {
            // A null array is rejected here, before the stream is built; an empty array is
            // rejected later by GetMode.
            if (ba == null) throw new Exception("E7");
            //По ссылке массива b создаётся базовый поток А
            //A base stream A is created by reference of array b
            As = new AStream(ba);
            //определение ключа mode и схемы
            //definition of key mode and scheme
            mode = GetMode();
        }
        /// <summary>
        /// Возвращает бинарную запись (со всеми вложенными записями в ней + смещённые указатели)  в виде массива байт
        /// Returns a binary record (with all nested records in it + offset pointers) as an array of bytes
        /// </summary>
        public byte[] ToCKB()
        {
            return As.ToArray();
        }
        /// <summary>
        /// Возвращает бинарную запись в виде древовидной структуры AC (Древовидная структура AC)
        /// Returns a binary record as the AC (AC Tree Structure) tree structure
        /// </summary>
        public ACL ToAC()
        {
            return Read(0);
        }
        /// <summary>
        /// Считывает элемент на заданной позиции pos и его всех вложенных в него элементов
        /// Reads the element at the specified position pos and all its nested elements
        /// </summary>
        /// <returns>
        /// Возвращает считанный элемент AC-дерева
        /// Returns the read AC-tree element
        /// </returns>
        public ACL Read(long pos)
        {
            // Every reader seeks first, so calls may come in any order on the shared stream;
            // interleaving them from several threads is not supported by this position state.
            As.Position = pos;
            // p holds the offset of the marker byte, so the element can be reread later with
            // ReadAttr or Read_b at that position.
            ACL C = new ACL { p = pos };
            if (mode == 254)
            {
                // Mode 254 marker bits: 1 child count, 2 text, 4 t, 8 n, 16 k, 32 l, top two bits
                // the width of the b length (01 one byte, 10 two, 11 four, 00 no b).
                byte m = As.ReadByte();
                int n = 0;
                if ((m & 1) == 1)
                {
                    // Count is stored minus one, so one byte covers 1..256 children; a stored 0
                    // means one child.
                    n = As.ReadByte() + 1;
                }
                if ((m & 2) == 2)
                {
                    C.text = Encoding.UTF8.GetString(As.Read(As.ReadByte()));
                }
                if ((m & 4) == 4)
                {
                    C.t = Encoding.UTF8.GetString(As.Read(As.ReadByte()));
                }
                if ((m & 8) == 8)
                {
                    C.n = Encoding.UTF8.GetString(As.Read(As.ReadByte()));
                }
                if ((m & 16) == 16)
                {
                    C.k = Encoding.UTF8.GetString(As.Read(As.ReadByte()));
                }
                if ((m & 32) == 32)
                {
                    C.l = Encoding.UTF8.GetString(As.Read(As.ReadByte()));
                }
                // The top two bits are compared as a pair, because 192 alone would match the
                // 4-byte case too.
                if ((m & 192) == 0b_01_000000)
                {
                    C.b = As.Read(As.ReadByte());
                }
                else if ((m & 192) == 0b_10_000000)
                {
                    C.b = As.Read(As.ReadUInt16());
                }
                else if ((m & 192) == 0b_11_000000)
                {
                    C.b = As.Read(As.ReadUInt32());
                }
                // Children are written right after the parent's content, so each recursive Read
                // leaves the stream at the next sibling.
                for (int i = 0; i < n; i++)
                {
                    C.C = Read(As.Position);
                }
            }
            else if (mode == 194)
            {
                // Mode 194 marker bits: 64 child count, 128 id, 32 extra length byte, low five
                // bits the low part of length minus one.
                byte m = As.ReadByte();
                int n = 0;
                if ((m & 0b01000000) == 0b01000000)
                {
                    n = As.ReadByte() + 1;
                }
                if ((m & 0b10000000) == 0b10000000)
                {
                    C.l = As.ReadId();
                }
                int length = m & 0b00011111;
                if ((m & 0b00100000) == 0b00100000)
                {
                    // The extra byte holds the bits of length minus one above bit 4; for example a
                    // b of 100 bytes stores 99 as low bits 3 and extra byte 3 (3 | 3<<5 = 99).
                    length |= As.ReadByte() << 5;
                }
                // Length is stored minus one, so b is never empty in this mode; low bits 0 mean
                // one byte.
                length++;
                C.b = As.Read(length);
                for (int i = 0; i < n; i++)
                {
                    C.C = Read(As.Position);
                }
            }
            else if (mode == 10)
            {
                // Mode 10 marker bits: 64 child count, 128 group id, low six bits length minus
                // one, giving 1..64 bytes of b.
                byte m = As.ReadByte();
                int n = 0;
                if ((m & 0b01000000) == 0b01000000)
                {
                    n = As.ReadByte() + 1;
                }
                if ((m & 0b10000000) == 0b10000000)
                {
                    C.l = As.ReadLstGroupId();
                }
                int length = (m & 0b_00_111111) + 1;
                C.b = As.Read(length);
                for (int i = 0; i < n; i++)
                {
                    C.C = Read(As.Position);
                }
            }
            else
            {
                throw new Exception("E8");
            }
            return C;
        }
        /// <summary>
        /// Считывает только атрибуты элемента на заданной позиции pos и позицию вложенного в него массива C.p 
        /// C.b успешно считывается только при m=1 - m=192 - m=64
        /// Reads only the attributes of the element at the specified position pos and the position of the array C.p nested in it
        /// C.b is successfully read only at m=1 - m=192 - m=64
        /// </summary>
        public ACL ReadAttr(long pos)
        {
            // Same layout as Read but children are not descended, so the stream stops at the first
            // child; callers use Skip to pass the subtree.
            As.Position = pos;
            ACL C = new ACL { p = pos };

            if (mode == 254)
            {
                byte m = As.ReadByte();
                if ((m & 1) == 1)
                {
                    // Only the count byte is passed over; the child count is not kept here.
                    As.Skip(1);
                }
                if ((m & 2) == 2)
                {
                    C.text = Encoding.UTF8.GetString(As.Read(As.ReadByte()));
                }
                if ((m & 4) == 4)
                {
                    C.t = Encoding.UTF8.GetString(As.Read(As.ReadByte()));
                }
                if ((m & 8) == 8)
                {
                    C.n = Encoding.UTF8.GetString(As.Read(As.ReadByte()));
                }
                if ((m & 16) == 16)
                {
                    C.k = Encoding.UTF8.GetString(As.Read(As.ReadByte()));
                }
                if ((m & 32) == 32)
                {
                    C.l = Encoding.UTF8.GetString(As.Read(As.ReadByte()));
                }
                if ((m & 192) == 0b_01_000000)
                {
                    C.b = As.Read(As.ReadByte());
                }
                else if ((m & 192) == 0b_10_000000)
                {
                    C.b = As.Read(As.ReadUInt16());
                }
                else if ((m & 192) == 0b_11_000000)
                {
                    C.b = As.Read(As.ReadUInt32());
                }
            }
            else if (mode == 194)
            {
                byte m = As.ReadByte();
                if ((m & 0b01000000) == 0b01000000)
                {
                    As.Skip(1);
                }
                if ((m & 0b10000000) == 0b10000000)
                {
                    C.l = As.ReadId();
                }
                int length = m & 0b00011111;
                if ((m & 0b00100000) == 0b00100000)
                {
                    length |= As.ReadByte() << 5;
                }
                length++;
                C.b = As.Read(length);
            }
            else if (mode == 10)
            {
                byte m = As.ReadByte();
                if ((m & 0b01000000) == 0b01000000)
                {
                    As.Skip(1);
                }
                if ((m & 0b10000000) == 0b10000000)
                {
                    C.l = As.ReadLstGroupId();
                }
                int length = (m & 0b_00_111111) + 1;
                C.b = As.Read(length);
            }
            else
            {
                throw new Exception("E9");
            }
            return C;
        }
        /// <summary>
        /// Считывает только атрибуты элемента на заданной позиции pos и его позицию вложенного в него массива C.p без значения C.b
        /// Reads only the attributes of the element at a given pos position and its position of the array C.p nested in it without the value of C.b
        /// </summary>
        public ACL ReadAttrWithout_b(long pos)
        {
            // Like ReadAttr but b is skipped instead of copied, for scans that only compare
            // attributes.
            As.Position = pos;
            ACL C = new ACL { p = pos };
            if (mode == 254)
            {
                byte m = As.ReadByte();
                if ((m & 1) == 1)
                {
                    As.Skip(1);
                }
                if ((m & 2) == 2)
                {
                    C.text = Encoding.UTF8.GetString(As.Read(As.ReadByte()));
                }
                if ((m & 4) == 4)
                {
                    C.t = Encoding.UTF8.GetString(As.Read(As.ReadByte()));
                }
                if ((m & 8) == 8)
                {
                    C.n = Encoding.UTF8.GetString(As.Read(As.ReadByte()));
                }
                if ((m & 16) == 16)
                {
                    C.k = Encoding.UTF8.GetString(As.Read(As.ReadByte()));
                }
                if ((m & 32) == 32)
                {
                    C.l = Encoding.UTF8.GetString(As.Read(As.ReadByte()));
                }
                if ((m & 192) == 0b_01_000000)
                {
                    // The length prefix is still read so the stream lands just after b.
                    As.Skip(As.ReadByte());
                }
                else if ((m & 192) == 0b_10_000000)
                {
                    As.Skip(As.ReadUInt16());
                }
                else if ((m & 192) == 0b_11_000000)
                {
                    As.Skip(As.ReadUInt32());
                }
            }
            else if (mode == 194)
            {
                byte m = As.ReadByte();
                if ((m & 0b01000000) == 0b01000000)
                {
                    As.Skip(1);
                }
                if ((m & 0b10000000) == 0b10000000)
                {
                    C.l = As.ReadId();
                }
                int length = m & 0b00011111;
                if ((m & 0b00100000) == 0b00100000)
                {
                    length |= As.ReadByte() << 5;
                }
                length++;
                As.Skip(length);
            }
            else if (mode == 10)
            {
                byte m = As.ReadByte();
                if ((m & 0b01000000) == 0b01000000)
                {
                    As.Skip(1);
                }
                // In mode 10 b is not skipped, so the stream stays on b rather than at the next
                // sibling; callers reposition with Skip.
                if ((m & 0b10000000) == 0b10000000)
                {
                    C.l = As.ReadLstGroupId();
                }
            }
            else
            {
                throw new Exception("Eb");
            }
            return C;
        }

        /// <summary>
        /// Считывает значение text || null в позиции pos
        /// Reads the value of text || null at the pos position
        /// </summary>
        /// <param name="pos">позиция записи / record position</param>
        /// <returns></returns>
        public string Read_text(long pos)
        {
            // Fields are stored in fixed order, so each single-field reader must skip every
            // earlier field that is present before reaching its own.
            As.Position = pos;
            if (mode == 254)
            {
                byte m = As.ReadByte();
                if ((m & 1) == 1)
                {
                    As.Skip(1);
                }
                if ((m & 2) == 2)
                {
                    return Encoding.UTF8.GetString(As.Read(As.ReadByte()));
                }
            }
            else if (mode == 194)
            {
                // Прямой текст не поддерживается в режиме 194
                // Direct text is not supported in mode 194
                throw new Exception("Ee3");
            }
            else if (mode == 10)
            {
                throw new Exception("Ed");
            }
            else
            {
                throw new Exception("Ee");
            }
            // Reached when the text bit is clear; null means the element has no text.
            return null;
        }

        public object Read_t(long pos)
        {
            As.Position = pos;

            if (mode == 254)
            {
                byte m = As.ReadByte();

                if ((m & 1) == 1)
                {
                    As.Skip(1);
                }
                if ((m & 2) == 2)
                {
                    As.Skip(As.ReadByte());
                }
                if ((m & 4) == 4)
                {
                    return Encoding.UTF8.GetString(As.Read(As.ReadByte()));
                }
            }
            else if (mode == 194)
            {
                // Поддержка случая прямого type не реализована в Mode == 194
                // Support for the direct type case is not implemented in Mode == 194
                throw new Exception("Ee4");
            }
            else if (mode == 10)
            {
                throw new Exception("E10");
            }
            else
            {
                throw new Exception("E11");
            }
            return null;
        }
        public object Read_n(long pos)
        {
            As.Position = pos;

            if (mode == 254)
            {
                byte m = As.ReadByte();

                if ((m & 1) == 1)
                {
                    As.Skip(1);
                }
                if ((m & 2) == 2)
                {
                    As.Skip(As.ReadByte());
                }
                if ((m & 4) == 4)
                {
                    As.Skip(As.ReadByte());
                }
                if ((m & 8) == 8)
                {
                    return Encoding.UTF8.GetString(As.Read(As.ReadByte()));
                }
            }
            else if (mode == 194)
            {
                throw new Exception("Ee5");
            }
            else if (mode == 10)
            {
                throw new Exception("E27");
            }
            else
            {
                throw new Exception("E28");
            }
            return null;
        }
        public object Read_k(long pos)
        {
            As.Position = pos;

            if (mode == 254)
            {
                byte m = As.ReadByte();
                if ((m & 1) == 1)
                {
                    As.Skip(1);
                }
                if ((m & 2) == 2)
                {
                    As.Skip(As.ReadByte());
                }
                if ((m & 4) == 4)
                {
                    As.Skip(As.ReadByte());
                }
                if ((m & 8) == 8)
                {
                    As.Skip(As.ReadByte());
                }
                if ((m & 16) == 16)
                {
                    return Encoding.UTF8.GetString(As.Read(As.ReadByte()));
                }
            }
            else if (mode == 194)
            {
                throw new Exception("Ee6");
            }
            else if (mode == 10)
            {
                throw new Exception("E2b");
            }
            else
            {
                throw new Exception("E12");
            }
            return null;
        }
        /// <summary>
        /// Считывает значение label || null в позиции pos
        /// The label || null value is read at the pos position
        /// </summary>
        public object Read_l(long pos)
        {
            As.Position = pos;

            if (mode == 254)
            {
                byte m = As.ReadByte();

                if ((m & 1) == 1)
                {
                    As.Skip(1);
                }
                if ((m & 2) == 2)
                {
                    As.Skip(As.ReadByte());
                }
                if ((m & 4) == 4)
                {
                    As.Skip(As.ReadByte());
                }
                if ((m & 8) == 8)
                {
                    As.Skip(As.ReadByte());
                }
                if ((m & 16) == 16)
                {
                    As.Skip(As.ReadByte());
                }
                if ((m & 32) == 32)
                {
                    return Encoding.UTF8.GetString(As.Read(As.ReadByte()));
                }
            }
            else if (mode == 194)
            {
                // In mode 194 l is the only attribute besides b, so it follows the optional count
                // byte directly.
                byte m = As.ReadByte();

                if ((m & 0b_0100_0000) == 0b_0100_0000)
                {
                    As.Skip(1);
                }
                if ((m & 0b_1000_0000) == 0b_1000_0000)
                {
                    // Поддержка случая прямого id реализована в Mode == 194
                    // Support for the direct id case is implemented in Mode == 194
                    return As.ReadId();
                }
            }
            else if (mode == 10)
            {
                byte m = As.ReadByte();

                if ((m & 0b_0100_0000) == 0b_0100_0000)
                {
                    As.Skip(1);
                }
                if ((m & 0b_1000_0000) == 0b_1000_0000)
                {
                    return As.ReadLstGroupId();
                }
                // Unlike modes 254 and 194, mode 10 returns here directly; the result is the same
                // null.
                return null;
            }
            else
            {
                throw new Exception("E13");
            }
            return null;
        }
        /// <summary>
        /// Считывает байтовый массив значения в позиции pos
        /// Reads a byte array of values in position pos
        /// Пример m: 0b_01_000000 // b - маркер 1-байтового # BYTE / Example m: 0b_01_000000 // b - 1-byte # BYTE marker
        /// </summary>
        public byte[] Read_b(long pos)
        {
            As.Position = pos; // Позиция куда указывает pos / Position to which pos points

            if (mode == 254)
            {
                byte m = As.ReadByte();
                if ((m & 1) == 1)
                {
                    As.Skip(1);
                }
                if ((m & 2) == 2)
                {
                    As.Skip(As.ReadByte());
                }
                if ((m & 4) == 4)
                {
                    As.Skip(As.ReadByte());
                }
                if ((m & 8) == 8)
                {
                    As.Skip(As.ReadByte());
                }
                if ((m & 16) == 16)
                {
                    As.Skip(As.ReadByte());
                }
                if ((m & 32) == 32)
                {
                    As.Skip(As.ReadByte());
                }
                if ((m & 192) == 0b_01_000000)
                {
                    return As.Read(As.ReadByte());
                }
                else if ((m & 192) == 0b_10_000000)
                {
                    return As.Read(As.ReadUInt16());
                }
                else if ((m & 192) == 0b_11_000000)
                {
                    return As.Read(As.ReadUInt32());
                }
            }
            else if (mode == 194)
            {
                byte m = As.ReadByte();
                if ((m & 0b01000000) == 0b01000000)
                {
                    As.Skip(1);
                }
                if ((m & 0b10000000) == 0b10000000)
                {
                    As.SkipId();
                }
                int length = m & 0b00011111;
                if ((m & 0b00100000) == 0b00100000)
                {
                    length |= As.ReadByte() << 5;
                }
                length++;
                return As.Read(length);
            }
            else if (mode == 10)
            {
                byte m = As.ReadByte();
                if ((m & 0b01000000) == 0b01000000)
                {
                    As.Skip(1);
                }
                if ((m & 0b10000000) == 0b10000000)
                {
                    As.SkipLstGroupId();
                }
                int length = (m & 0b_00_111111) + 1;
                return As.Read(length);
            }
            else
            {
                throw new Exception("E15");
            }
            return null;
        }
        /// <summary>
        /// Считывает байтовый массив значения в позиции pos
        /// Первый байт считывается за 1 операцию потока.
        /// Если длина значения равна Zero 
        /// вместе с первым байтом за 1 операцию потока считывается и второй байт, 
        /// таким образом возвращаемый массив всегда один из трёх:
        /// // new byte[0] { };
        /// // new byte[1] { 0 }; 
        /// // new byte[1] { 1 };
        /// Reads a byte array of values at position pos
        /// The first byte is read in 1 stream operation.
        /// If the length of the value is Zero 
        /// along with the first byte, for 1 stream operation, the second byte is also read, 
        /// thus the returned array is always one of three:
        /// // new byte[0] { };
        /// // new byte[1] { 0 };
        /// // new byte[1] { 1 };
        /// </summary>
        public byte[] Read_shortb(long pos)
        {
            // Returns at most the first byte of b, for callers that only test a one-byte flag
            // without loading the full value.
            As.Position = pos; // Позиция куда указывает pos / Position to which pos points

            if (mode == 254)
            {
                byte m1 = As.ReadByte(); // Markers / Размер блока b / size of block b
                if ((m1 & 1) == 1)
                {
                    As.Skip(1);
                }
                if ((m1 & 2) == 2)
                {
                    As.Skip(As.ReadByte());
                }
                if ((m1 & 4) == 4)
                {
                    As.Skip(As.ReadByte());
                }
                if ((m1 & 8) == 8)
                {
                    As.Skip(As.ReadByte());
                }
                if ((m1 & 16) == 16)
                {
                    As.Skip(As.ReadByte());
                }
                if ((m1 & 32) == 32)
                {
                    As.Skip(As.ReadByte());
                }
                // -1 marks "no b present"; it cannot clash with a real length, which is never
                // negative.
                long bsz = -1;
                if ((m1 & 192) == 0b_01_000000)
                { // 01 - SZ 1-байтный //
                    bsz = As.ReadByte();
                }
                else if ((m1 & 192) == 0b_10_000000)
                { // 10 - SZ 2-байтный //
                    bsz = As.ReadUInt16();
                }
                else if ((m1 & 192) == 0b_11_000000)
                { // 11 - SZ 4-байтный //
                    bsz = As.ReadUInt32();
                }

                // Если длина равна Zero - пустой массив, иначе первый байт значения
                // If the length is Zero - an empty array, else the first byte of the value
                if (bsz != -1)
                {
                    if (bsz == 0)
                    {
                        return new byte[0] { };
                    }
                    else
                    {
                        return As.Read(1);
                    }
                }
            }
            else if (mode == 194)
            {
                byte m1 = As.ReadByte(); // positioning / Размер блока b / size of block b
                if ((m1 & 0b01000000) == 0b01000000)
                {       // markers                            				       
                    As.Skip(1);
                }
                if ((m1 & 0b10000000) == 0b10000000)
                {	    // markers 
                    As.SkipId();
                }
                // The extra length byte comes after the id, so it is skipped last; b always has at
                // least one byte in this mode.
                if ((m1 & 0b00100000) == 0b00100000)
                { // markers 1_23-bit size                                                    
                    As.Skip(1);
                }
                return As.Read(1);
            }
            else if (mode == 10)
            {
                byte m1 = As.ReadByte(); // positioning / Размер блока b / size of block b
                if ((m1 & 0b01000000) == 0b01000000)
                { // markers                            
                    As.Skip(1);
                }
                if ((m1 & 0b10000000) == 0b10000000)
                { // markers 
                    As.SkipLstGroupId();
                }
                return As.Read(1);
            }
            else
            {
                throw new Exception("E17");
            }
            return null;
        }
        /// <summary>
        /// Считывает байтовый массив значения в позиции pos как бинарную запись CKBL
        /// Reads a byte array of values at pos position as a CKBL binary record
        /// </summary>
        public CKBL Read_b_asCKBL(long pos)
        {
            // The nested CKBL gets its own copy of the bytes and reads its mode from their last
            // byte, so b must itself be a full CKBL record.
            As.Position = pos;

            if (mode == 254)
            {
                byte m = As.ReadByte();
                if ((m & 1) == 1)
                {
                    As.Skip(1);
                }
                if ((m & 2) == 2)
                {
                    As.Skip(As.ReadByte());
                }
                if ((m & 4) == 4)
                {
                    As.Skip(As.ReadByte());
                }
                if ((m & 8) == 8)
                {
                    As.Skip(As.ReadByte());
                }
                if ((m & 16) == 16)
                {
                    As.Skip(As.ReadByte());
                }
                if ((m & 32) == 32)
                {
                    As.Skip(As.ReadByte());
                }
                if ((m & 192) == 0b_01_000000)
                {
                    return new CKBL(As.Read(As.ReadByte()));
                }
                else if ((m & 192) == 0b_10_000000)
                {
                    return new CKBL(As.Read(As.ReadUInt16()));
                }
                else if ((m & 192) == 0b_11_000000)
                {
                    return new CKBL(As.Read(As.ReadUInt32()));
                }
            }
            else if (mode == 194)
            {
                byte m = As.ReadByte();
                if ((m & 0b01000000) == 0b01000000)
                {       // markers                                              
                    As.Skip(1);
                }
                if ((m & 0b10000000) == 0b10000000)
                {     // markers 
                    As.SkipId();
                }
                int length = m & 0b00011111;
                if ((m & 0b00100000) == 0b00100000)
                { // markers 1_23-bit size
                    length |= As.ReadByte() << 5;
                }
                length++;
                return new CKBL(As.Read(length));
            }
            else if (mode == 10)
            {
                byte m = As.ReadByte();
                if ((m & 0b01000000) == 0b01000000)
                {       // markers                                              
                    As.Skip(1);
                }
                if ((m & 0b10000000) == 0b10000000)
                {     // markers 
                    As.SkipLstGroupId();
                }
                int length = (m & 0b_00_111111) + 1;
                return new CKBL(As.Read(length));
            }
            else
            {
                throw new Exception("E19");
            }
            return null;
        }
        /// <summary>
        /// Возвращает длину пропускаемого поля (i)
        /// Returns the length of the skipped field(i)
        /// </summary>
        int SkipAttr()
        {
            // Leaves the stream after this element's own content and returns its child count, 0
            // when the count bit is clear.
            int i = 0;
            if (mode == 254)
            {
                byte m = As.ReadByte();
                if ((m & 1) == 1)
                {
                    i = As.ReadByte() + 1;
                }
                if ((m & 2) == 2)
                {
                    As.Skip(As.ReadByte());
                }
                if ((m & 4) == 4)
                {
                    As.Skip(As.ReadByte());
                }
                if ((m & 8) == 8)
                {
                    As.Skip(As.ReadByte());
                }
                if ((m & 16) == 16)
                {
                    As.Skip(As.ReadByte());
                }
                if ((m & 32) == 32)
                {
                    As.Skip(As.ReadByte());
                }
                if ((m & 192) == 0b_01_000000)
                {
                    As.Skip(As.ReadByte());
                }
                else if ((m & 192) == 0b_10_000000)
                {
                    As.Skip(As.ReadUInt16());
                }
                else if ((m & 192) == 0b_11_000000)
                {
                    As.Skip(As.ReadUInt32());
                }
            }
            else if (mode == 194)
            {
                byte m = As.ReadByte();
                if ((m & 0b01000000) == 0b01000000)
                {
                    i = As.ReadByte() + 1;
                }
                if ((m & 0b10000000) == 0b10000000)
                {   // markers 
                    As.SkipId();
                }
                int length = m & 0b00011111;
                if ((m & 0b00100000) == 0b00100000)
                {	// markers 1_23-bit size 
                    length |= As.ReadByte() << 5;
                }
                length++;
                As.Skip(length);
            }
            else if (mode == 10)
            {
                byte m = As.ReadByte();
                if ((m & 0b01000000) == 0b01000000)
                {
                    i = As.ReadByte() + 1; // markers // length of following records in LST 
                }
                if ((m & 0b10000000) == 0b10000000)
                {   // markers 
                    As.SkipLstGroupId();
                }
                // Here the length is not kept in a local; the same six low bits plus one as in
                // Read.
                As.Skip((m & 0b00111111) + 1);
            }
            else
            {
                throw new Exception("E1a");
            }
            return i;
        }
        /// <summary>
        /// Пропустить текущую позицию потока байтов
        /// Skip the current position of the byte stream
        /// </summary>
        void Skip(long pos)
        {
            // Depth-first walk past an element and all descendants; each child starts where the
            // previous one's subtree ended.
            As.Position = pos;
            int liLen = SkipAttr(); // Длина цепочки записей / Length of records chain
            for (int i = 0; i < liLen; i++)
            {
                Skip(As.Position);
            }
        }
        /// <summary>
        /// Считывает подчиненную запись по pos и возвращает древовидную структуру C
        /// Reads the slave record by pos and returns the tree structure C
        /// </summary>
        public ACL GetLst(long pos)
        {
            // The returned root holds only p; the direct children come in C with attributes but
            // without their own children.
            ACL C = new ACL { p = pos };     // Корневая AC / Root AC
            As.Position = pos;
            int liLen = SkipAttr(); // Длина цепочки записей / Length of records chain
            for (int i = 0; i < liLen; i++)
            {
                pos = As.Position;
                C.C = ReadAttr(pos);
                // ReadAttr stops inside the child, so Skip from the same pos is needed to reach
                // the next sibling.
                Skip(pos);
            }
            return C;
        }
        /// <summary>
        /// Считывает подчиненную запись по pos и возвращает древовидную структуру C,
        /// где каждая ветвь C содержит значения из b, которые не ссылаются на вложенные CKBL
        /// Reads the subordinate record by pos and returns the tree structure C,
        /// where each branch C contains values from b that do not refer to nested CKBLs
        /// </summary>
        public ACL GetLstCbshort(long pos)
        {
            ACL C = new ACL { p = pos }; // Корневая AC / Root AC
            As.Position = pos;
            int liLen = SkipAttr(); // Длина цепочки записей / Length of records chain
            for (int i = 0; i < liLen; i++)
            {
                pos = As.Position;
                // Only the first byte of each child's b is loaded, via Read_shortb.
                C.C = new ACL { b = Read_shortb(pos), p = pos };
                Skip(pos);
            }
            return C;
        }
        /// <summary>
        /// Считывает подчиненную запись по pos и возвращает список позиции записей
        /// Reads the subordinate record by pos and returns a list of the position of the records
        /// </summary>
        public List<long> GetLstPos(long pos)
        {
            List<long> Lst = new List<long>();
            As.Position = pos;
            int liLen = SkipAttr(); // Длина цепочки записей / Length of records chain
            for (int i = 0; i < liLen; i++)
            {
                Lst.Add(As.Position);
                Skip(As.Position);
            }
            return Lst;
        }
        /// <summary>
        /// Возвращает корневую запись по заданной позиции
        /// //GetLst без поля B  //GetLst without field B
        /// //GetLst with the exception of the value of field b
        /// </summary>
        public ACL GetLstCwithout_b(long pos)
        {
            // Unlike GetLst, this root's p is not set.
            ACL C = new ACL();     // Корневая AC / Root AC
            As.Position = pos;
            int liLen = SkipAttr(); // Длина цепочки записей / Length of records chain
            for (int i = 0; i < liLen; i++)
            {
                pos = As.Position;
                C.C = ReadAttrWithout_b(pos);
                Skip(pos);
            }
            return C;
        }
        /// <summary>
        /// Возвращает ACL класс с атрибутом (ACL.text = text && attr.type = type)p от 0 до Max
        /// if this instanse CKBL does not contain text and type then retuen null
        /// Returns the ACL class with the attribute (ACL.text = text && attr.type = type)p from 0 to Max
        /// if this instance CKBL does not contain text and type then retuen null
        /// </summary>
        public ACL GetByTextType(long pos, string text, string type)
        {
            // Searches direct children only, in stored order, and returns the first match.
            As.Position = pos;
            int liLen = SkipAttr();
            for (int i = 0; i < liLen; i++)
            {
                pos = As.Position;
                ACL attr = ReadAttr(pos);
                // Returns before Skip, so the stream is left inside the matched child.
                if (attr.text == text && attr.type == type) { return attr; }
                Skip(pos);
            }
            return null;
        }
        /// <summary>
        /// Возвращает позицию атрибута (Attr.text = text && Attr.t = type)p от 0 до Max
        /// else return (-1) if not found or this instanse CKBL does not contain text and type
        /// Returns the attribute position (Attr.text = text && Attr.t = type) p from 0 to Max
        /// else return (-1) if not found or this instanse CKBL does not contain text and type
        /// </summary>
        public long GetPosByTextType(long pos, string text, string type)
        {
            // Same search as GetByTextType but returns only the child's offset, -1 when no direct
            // child matches.
            As.Position = pos;
            int liLen = SkipAttr();
            for (int i = 0; i < liLen; i++)
            {
                pos = As.Position;
                ACL Attr = ReadAttrWithout_b(pos);
                if (Attr.text == text && Attr.type == type)
                {
                    return Attr.p;
                }
                Skip(pos);
            }
            return -1;
        }
        /// <summary>
        /// Рекурсивно извлекает все атрибуты в Lst md с key (md.l == null) == false).
        /// Плоский путь + последний элемент по пути
        /// Recursively extracts all attributes in Lst md with key (md.l == null) == false).
        /// Flat path + last item on the path
        /// </summary>
        /// <param name="pos"> указатель позиции записи </param>
        /// <param name="CLstRet"> Root AC </param>
        /// <param name="LstByte"> Lst с путём до целевой записи</param>
        public void GetAllLst_l(long pos, ACL CLstRet, List<byte> LstByte)
        {
            // Each path is a copy, so sibling branches do not share bytes appended by one another.
            foreach (ACL o in GetLst(pos).LstC)
            {
                List<byte> LstByteNext = new List<byte>(LstByte);
                // The path is the concatenation of b values from the start node downward; b is
                // read through GetLst, so a null b fails here.
                LstByteNext.AddRange(o.b);
                if (o.l != null)
                {
                    // Nodes without l add nothing, yet the walk still goes into their children.
                    CLstRet.C = new ACL { l = o.l, b = LstByteNext.ToArray() };
                }

                GetAllLst_l(o.p, CLstRet, LstByteNext);
            }

        }

        /// <summary>
        /// Поддержка режимов 254, 194 и 10.
        /// Supports modes 254, 194 and 10.
        /// Запись ACL в личный поток А
        /// Recording ACL to your own stream A
        /// Ключ mode задаётся в конструкторе.
        /// The mode key is set in the constructor.
        /// </summary>
        void Write(ACL C)
        {
            if (C == null) throw new Exception("E1c");
            // Offset of this record's marker byte, used to patch the marker once all flags are
            // known.
            long offsetRecord = As.Position; // ОПРЕДЕЛИТЬ ЛОКАЛЬНЫЙ СМЕЩЁННЫЙ ЯКОРЬ от начала потока (ofs=0)
            // determine the local offset anchor from the beginning of the stream (ofs=0)

            if (mode == 254)
            {
                // УСТАНОВКА ОГРАНИЧЕНИЙ
                // SETTING LIMITS

                if (C.LstC.Count > byte.MaxValue + 1) throw new Exception("E24"); // Вложенных записей в этой записи больше 256-ти
                // There are more than 256 nested entries in this entry

                // ЗАПИСЬ КОНТЕНТА и формирование m маркера
                // RECORD CONTENT and forming m markers
                byte[] ba = null;
                // The marker is written as a placeholder because its flags depend on content
                // written after it.
                byte m = 0b_00_000000; // M-ОТМЕТКА МНОГОВАРИАНТНОЙ КО-ЛИНКОВАННОЙ ЗАПИСИ / M-MARK OF MULTI-VARIANT KO-LINKED RECORD
                As.WriteByte(m);
                if (C.LstC.Count > 0)
                {
                    // Count minus one fits a byte for 1..256 children; the check above rejects 257
                    // and more.
                    As.WriteByte((byte)(C.LstC.Count - 1));
                    m |= 0b00000001;
                }
                // запись String UTF8 или значения, например 0xFF == 0xFF
                // recording String UTF8 or a value, for example 0xFF == 0xFF
                if (C.text != null)
                {
                    ba = Encoding.UTF8.GetBytes(C.text);
                    // Each string field is limited to 255 encoded bytes because its length prefix
                    // is one byte.
                    if (ba.Length < 256)
                    {
                        m |= 0b00000010;
                        As.WriteByte((byte)ba.Length);
                        As.Write(ba);
                    }
                    else throw new Exception("E25");
                }

                // запись String UTF8 или значения, например 0xFF == 0xFF
                // recording String UTF8 or a value, for example 0xFF == 0xFF
                if (C.t != null)
                {
                    // Presence is tested on t but the bytes come from type; the two must be
                    // non-null together.
                    ba = Encoding.UTF8.GetBytes(C.type);
                    if (ba.Length < 256)
                    {
                        m |= 0b00000100;
                        As.WriteByte((byte)ba.Length);
                        As.Write(ba);
                    }
                    else throw new Exception("E2c");
                }
                // запись String UTF8 или значения, например 0xFF == 0xFF
                // recording String UTF8 or a value, for example 0xFF == 0xFF
                if (C.n != null)
                {
                    ba = Encoding.UTF8.GetBytes(C.note);
                    if (ba.Length < 256)
                    {
                        m |= 0b00001000;
                        As.WriteByte((byte)ba.Length);
                        As.Write(ba);
                    }
                    else throw new Exception("E2d");
                }
                // запись String UTF8 или значения, например 0xFF == 0xFF
                // recording String UTF8 or a value, for example 0xFF == 0xFF
                if (C.k != null)
                {
                    ba = Encoding.UTF8.GetBytes(C.key);
                    if (ba.Length < 256)
                    {
                        m |= 0b00010000;
                        As.WriteByte((byte)ba.Length);
                        As.Write(ba);
                    }
                    else throw new Exception("E2e");
                }
                // запись String UTF8 или значения, например 0xFF == 0xFF
                // recording String UTF8 or a value, for example 0xFF == 0xFF
                if (C.l != null)
                {
                    ba = Encoding.UTF8.GetBytes(C.label);
                    if (ba.Length < 256)
                    {
                        m |= 0b00100000;
                        As.WriteByte((byte)ba.Length);
                        As.Write(ba);
                    }
                    else throw new Exception("E2f");
                }
                // запись String UTF8 или значения, например 0xFF == 0xFF
                // recording String UTF8 or a value, for example 0xFF == 0xFF
                if (C.b != null)
                {
                    ba = C.b;
                    // Smallest length prefix that fits is chosen; for example 300 bytes gives bits
                    // 10 and a two-byte length.
                    if (ba.Length < 256)
                    { // запись //  writing
                        m |= 0b_01_000000;
                        As.WriteByte((byte)ba.Length);
                        As.Write(ba);
                    }
                    else if (ba.Length < 65536)
                    { // запись //  writing
                        m |= 0b_10_000000;
                        As.WriteUInt16((ushort)ba.Length);
                        As.Write(ba);
                    }
                    else if (ba.Length < 4294967296)
                    { // запись //  writing
                        m |= 0b_11_000000;
                        As.WriteUInt32((uint)ba.Length);
                        As.Write(ba);
                    }
                    else throw new Exception("E30");
                }
                // The finished marker overwrites the placeholder; children must be written
                // afterwards, since readers expect them right after the parent's content.
                As.SetByte(m, offsetRecord);
                foreach (ACL Cchild in C.LstC)
                {
                    Write(Cchild);
                }
            }
            else if (mode == 194)
            {
                // УСТАНОВКА ОГРАНИЧЕНИЙ
                // SETTING LIMITS
                if (C.LstC.Count > byte.MaxValue + 1)
                {
                    throw new Exception("Ee7"); // Вложенных записей в этой записи больше 256-ти
                    // There are more than 256 nested entries in this entry
                }
                if (C.b == null)
                {
                    throw new Exception("Ee8"); // ссылка на данные C.b == null
                    // reference to data C.b == null
                }
                // b must be 1..8192 bytes, which is the range the 5+8 bits of length minus one can
                // hold.
                if (C.b.Length > 65536 / 8 | C.b.Length == 0)
                {
                    throw new Exception("Ee9"); // 8192 ссылка на данные C.b > 8192 локальных якорей... / 8192 reference to data C.b>8192 local anchors...
                }

                byte m = 0b00000000; // тип 194 M-отметка / type 194 M-score
                As.WriteByte(m);
                // Количество вложенных записей
                // Number of nested entries
                if (C.LstC.Count > 0)
                {
                    m |= 0b01000000;
                    As.WriteByte((byte)(C.LstC.Count - 1));
                }
                // Прямое значение id
                // Direct value id
                if (C.l != null)
                {
                    m |= 0b10000000;
                    // In this mode l must hold a value castable to uint, otherwise the cast
                    // throws.
                    As.WriteId((uint)C.l);
                }
                // ЗАПИСЬ СОЗДАННОГО MD
                // RECORDING THE CREATED MD
                if (C.b.Length > 32)
                {
                    m |= 0b00100000;
                    m |= (byte)((C.b.Length - 1) & 0b00011111);
                    As.WriteByte((byte)((C.b.Length - 1) >> 5));
                    As.Write(C.b);
                }
                else
                {
                    m |= (byte)((C.b.Length - 1) & 0b00011111);
                    As.Write(C.b);
                }
                As.SetByte(m, offsetRecord);
                foreach (ACL Cchild in C.LstC)
                {
                    Write(Cchild);
                }
            }
            else if (mode == 10)
            {
                // УСТАНОВКА ОГРАНИЧЕНИЙ
                // SETTING LIMITS
                if (C.LstC.Count > byte.MaxValue + 1)
                {
                    throw new Exception("E39"); // Вложенных записей в этой записи больше 256-ти
                    // There are more than 256 nested entries in this entry
                }
                if (C.b == null)
                {
                    throw new Exception("E3a"); // ссылка на данные C.b == null
                    // reference to data C.b == null
                }
                // b must be 1..64 bytes, the range of six bits of length minus one.
                if (C.b.Length > 65536 / 1024 | C.b.Length == 0)
                {
                    throw new Exception("E3c"); // 64 ссылка на данные C.b > 64 локальных якоря... 
                    // 64 link to data C.b > 64 local anchors...
                }

                byte m = 0b00000000; // тип 10 M-отметка / Type 10 M-mark
                As.WriteByte(m);
                // Количество вложенных записей
                // Number of nested entries
                if (C.LstC.Count > 0)
                {
                    As.WriteByte((byte)(C.LstC.Count - 1));
                    m |= 0b01000000;
                }
                // A group id is written only when l is a list of uint lists; any other l is left
                // out without an error.
                if (C.l != null && C.l is List<List<uint>>)
                {
                    As.WriteLstGroupId(C.LstGroupId);
                    m |= 0b10000000;
                }
                // ЗАПИСЬ СОЗДАННОГО MD
                // RECORDING THE CREATED MD
                // запись md // write md
                m |= (byte)((C.b.Length - 1) & 0b00111111);
                As.Write(C.b);

                As.SetByte(m, offsetRecord);
                foreach (ACL Cchild in C.LstC)
                {
                    Write(Cchild);
                }
            }
            else
            {
                // перехваченый потенциальный баг
                // intercepted potential bug
                throw new Exception("E3d");
            }
            // p is set only after the write succeeds, so it gives the record's start for later
            // reads.
            C.p = offsetRecord; // Указатель на байт М-отметки всегда должен указывать на начало записи
            // The pointer to the M-byte must always point to the beginning of the record    
        }
        /// <summary>
        /// Возвращает ключ mode - последний байт записи
        /// Returns the mode key - the last byte of the record
        /// </summary>
        private byte GetMode()
        {
            // An empty record has no mode byte to read.
            if (As.Length == 0) throw new Exception("E72");
            return As.GetByte(As.Length - 1);
        }
        /// <summary>
        /// Освобождает неуправляемые ресурсы, используемые объектом CKBL, и отбрасывает управляемые ресурсы по желанию.
        /// Releases unmanaged resources used by an CKBL object and disposes of managed resources on demand.
        /// </summary>
        public void Dispose()
        {
            // As is set to null, so a second Dispose does nothing, but any read after Dispose
            // fails.
            if (As != null)
            {
                As.Dispose();
                As = null;
            }
        }
    }

    public partial class TordaLix
    {
        /// <param name="args">string array of parameters after list in startup</param>
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                // Скрываем ConsoleWindows
                UtlConsoleWindows.OffConsoleWindow();

                // The resource name must match the embedded item exactly; a missing resource makes
                // GetResource fail and the error is shown in the message box below.
                rccDic = new RCCL(GetResource("PRIVANO.Space.Doc.-DictionaryAll.rccl"));

                PanelDic.Run(rccDic);
            }
            catch (System.Exception e)
            {
                // Every startup failure, including resource loading and the panel, ends here as a
                // message box instead of an unhandled crash.
                System.Windows.MessageBox.Show(e.Message, "Помилка Error TordaLix.Main", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public static byte[] GetResource(string resource)
        {
            try
            {
                var assemblyResource = System.Reflection.Assembly.GetExecutingAssembly();
                using (var output = assemblyResource.GetManifestResourceStream(resource))
                {
                    // The cast to int limits a resource to int range; one Read call is relied on
                    // to fill the whole buffer.
                    byte[] byteArray = new byte[(int)output.Length];
                    output.Read(byteArray, 0, (int)output.Length);
                    return byteArray;
                }
            }
            catch (System.Exception e)
            {
                // The message is rewrapped so Main's message box shows where the failure began.
                throw new Exception($"Помилка Error TordaLix.GetResource {e.Message}");
            }
        }

        public static RCCL rccDic;
    }
}
