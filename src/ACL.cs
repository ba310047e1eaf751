/*
 * Holds a tree of ACL nodes whose untyped slots carry text, metadata or group-id lists, and
 * converts parts of it to and from bytes. Nodes nest through LstC. SortLstC orders children with
 * CompareString, and BAtoText walks the tree turning UTF-8 bytes into text. LstGroupIdToBA packs
 * lists of id groups into a length-prefixed byte form that BAtoLstGroupId reads back; the private
 * count and length helpers serve both directions. IdToBA and BAtoId pack a single id in up to
 * three bytes.
 */
using System;
using System.Collections.Generic;
using System.Text;
namespace PRIVANO.Space
{	/// <summary>
	/// Space Data IO
	/// Property LstC		= List<ACL> 
	/// Property C			= ACL 
	/// static SortLstC		= sort LstC by text
	/// static CompareString= compare string for sort
	/// static ToBA			= convert string to  Byte[]
	/// static ToStr		= convert Byte[] to string
	/// static BAtoText		= convert Byte[] to string
	/// static LstGroupId To BA / From BA 
	/// </summary>
	public sealed class ACL
	{	public string				text;
		/// <summary>
		/// The string properties below read these slots with an as-cast, so a slot holding any
		/// other type reads as null.
		/// </summary>
		public object				t,n,k,l;
		public byte[]				b;
		private List<ACL>			_LstC=new List<ACL>();
		public long					p=-1; //POS INDEX for save to File

		public ACL() { }
		public string type	
		{	get{return t as string;} 
			set{t=value;} 
		}
		public string note
		{	get{return n as string;} 
			set{n=value;} 
		}
		public string key
		{	get{return k as string;} 
			set{k=value;} 
		}
		public string label
		{	get{return l as string;} 
			set{l=value;} 
		}
		/// <summary>
		/// Shares slot l with label, so setting either one replaces the other; after LstGroupId is
		/// set, label reads null.
		/// </summary>
		public List<List<uint>> LstGroupId
		{	get{return l as List<List<uint>>;} 
			set{l=value;} 
		}
		public List<ACL> LstC
		{	get{return _LstC;}
			// Appends the non-null items to the existing children instead of replacing them, so
			// assigning null or an empty list changes nothing.
			set
			{	if(value!=null)
				{	foreach(ACL t in value) if(t!=null) _LstC.Add(t);
				}
			}
		}
		/// <summary>
		/// Reads the first child, or null when there are none; assigning appends at the end, so the
		/// node becomes first only if the list was empty.
		/// </summary>
		public ACL C
		{	get
			{	if(_LstC.Count>0)
				{	return _LstC[0];
				}
				else
				{	return null;
				}
			}
			set{  if(value!=null)_LstC.Add(value);  }
		}
		/// <summary>
		/// Sorts the children of C in place and returns the same node.
		/// </summary>
		public static ACL SortLstC(ACL C)
		{	if(C.LstC.Count<2)
			{	return C;
			}
			C.LstC.Sort(delegate (ACL C1, ACL C2)
				{	return CompareString(C1.text,  C2.text);
				}
			);
			return C;
		}
		/// <summary>
		/// The first differing character decides, each pair compared through string.Compare on
		/// one-character strings; if one string is a prefix of the other, the shorter sorts first.
		/// A null string builds an empty StringBuilder, so null and empty compare equal. Example:
		/// "ab" and "abc" match for two characters, then the length check gives -1.
		/// </summary>
		public static int CompareString(string s1,string s2)
		{	StringBuilder b1=new StringBuilder(s1);
			StringBuilder b2=new StringBuilder(s2);
			int count=b1.Length;
			if(count > b2.Length) count=b2.Length;
			for(int i=0;  i < count; i++)
			{	int res=string.Compare(b1[i].ToString(),b2[i].ToString());
				if(res!=0)
				{	return res;
				}
			}
			if (b1.Length < b2.Length) return -1;
			if (b1.Length > b2.Length) return 1;
			return 0;
		}
		/// <summary>
		/// Null and empty input both give null rather than an empty array, and ToStr does the same
		/// for a null or empty array.
		/// </summary>
		public static byte[] ToBA(string str)
		{	if(str!=null && str.Length!=0)
			{	return Encoding.UTF8.GetBytes(str);
			}
			return null;
		}
		public static string ToStr(byte[] ba)
		{	if(ba!=null && ba.Length!=0)
			{	return Encoding.UTF8.GetString(ba);
			}
			return null;
		}
		/// <summary>
		/// Visits the whole subtree, even below nodes whose b is null; each b is replaced by its
		/// UTF-8 text and then cleared.
		/// </summary>
		public static ACL BAtoText(ACL C)
		{	if(C!=null)
			{	if(C.b!=null)
				{	C.text=Encoding.UTF8.GetString(C.b);
					C.b=null;
				}
				foreach(ACL x in C.LstC)
				{	BAtoText(x);
				}
			}
			return C;
		}
		/// <summary>
		/// Layout: a length header, then for each group its count and its values in chunks of up to
		/// four, each chunk led by a tag byte with two bits per value, lowest pair first (0 = one
		/// byte, 1 = two, 2 = three, low byte first, 3 = only the top byte). Example: {{5,300}}
		/// gives body 04 04 05 2C 01 (count 2, tag 4 because 300 needs code 1 in bits 2-3) and
		/// header 0C. Null gives null; an empty list gives an empty array.
		/// </summary>
		public static byte[] LstGroupIdToBA(List<List<UInt32>> LstGroup)
		{	if(LstGroup==null) return null;
			if(LstGroup.Count==0) return new byte[0];
			List<byte> LstBA=new List<byte>();
			int    j=0;
			UInt32 U=0;
			byte       L=0;
			int    d=0;
			foreach(List<UInt32>	Group in LstGroup)
			{	AddCountGroup(Group.Count,LstBA);
				if(Group.Count==0) continue;
				j=0;
				do
				{	L=0;
					// Reserves the tag byte; index d lets it be overwritten once the widths of
					// this chunk's values are known.
					LstBA.Add(L);
					d=LstBA.Count-1;
					U=Group[j++];
					if		(U<0x100)
					{	LstBA.Add((byte)  U);
						L|=0;
					}
					else if	(U<0x10000)
					{	LstBA.Add((byte)  U);
						LstBA.Add((byte) (U>>8));
						L|=1;
					}
					else if	(U<0xffffff)
					{	LstBA.Add((byte)  U);
						LstBA.Add((byte) (U>>8));
						LstBA.Add((byte) (U>>16));
						L|=2;
					}
					else
					{	LstBA.Add((byte) (U>>24));
						L|=3;
					}
					// A chunk ending early still patches its tag, leaving the unused bit pairs
					// zero.
					if(j==Group.Count)
					{	LstBA[d]=L;
						break;
					}
					U=Group[j++];
					if		(U<0x100)
					{	LstBA.Add((byte)  U);
						L|=(byte)(0   <<2);
					}
					else if	(U<0x10000)
					{	LstBA.Add((byte)  U);
						LstBA.Add((byte) (U>>8));
						L|=(byte)(1<<2);
					}
					else if	(U<0xffffff)
					{	LstBA.Add((byte)  U);
						LstBA.Add((byte) (U>>8));
						LstBA.Add((byte) (U>>16));
						L|=(byte)(2<<2);
					}
					else
					{	LstBA.Add((byte) (U>>24));
						L|=(byte)(3<<2);
					}
					if(j==Group.Count)
					{	LstBA[d]=L;
						break;
					}
					U=Group[j++];
					if		(U<0x100)
					{	LstBA.Add((byte)  U);
						L|=(byte)(0   <<4);
					}
					else if	(U<0x10000)
					{	LstBA.Add((byte)  U);
						LstBA.Add((byte) (U>>8));
						L|=(byte)(1   <<4);
					}
					else if	(U<0xffffff)
					{	LstBA.Add((byte)  U);
						LstBA.Add((byte) (U>>8));
						LstBA.Add((byte) (U>>16));
						L|=(byte)(2   <<4);
					}
					else
					{	LstBA.Add((byte) (U>>24));
						L|=(byte)(3   <<4);
					}
					if(j==Group.Count)
					{	LstBA[d]=L;
						break;
					}
					U=Group[j++];
					if		(U<0x100)
					{	LstBA.Add((byte)  U);
						L|=(byte)(0 <<6);
					}
					else if	(U<0x10000)
					{	LstBA.Add((byte)  U);
						LstBA.Add((byte) (U>>8));
						L|=(byte)(1 <<6);
					}
					else if	(U<0xffffff)
					{	LstBA.Add((byte)  U);
						LstBA.Add((byte) (U>>8));
						LstBA.Add((byte) (U>>16));
						L|=(byte)(2 <<6);
					}
					else
					{	LstBA.Add((byte) (U>>24));
						L|=(byte)(3 <<6);
					}
					if(j==Group.Count)
					{	LstBA[d]=L;
						break;
					}
					// A full chunk of four is patched here, and the next pass starts a new tag
					// byte.
					LstBA[d]=L;
				} while(true);
			}
			// The prefix is inserted only after the body is complete, because its own size depends
			// on the body length.
			SetLenLstGroup(LstBA);
			return LstBA.ToArray();
		}
		/// <summary>
		/// The length from GetLenLstGroup counts the header bytes too, so i &lt; count stops at the
		/// end of the body. A zero count byte yields an empty group. BitConverter rebuilds the
		/// values from the stored bytes, which matches the low-byte-first writing on a
		/// little-endian machine.
		/// </summary>
		public static List<List<UInt32>> BAtoLstGroupId(byte[] ba)
		{	if(ba==null) return null;
			List<List<UInt32>>	LstGroup=new List<List<UInt32>>();
			if(ba.Length==0) return LstGroup;
			int    j=0;
			byte   L=0;
			int    i=0;
			int    count=GetLenLstGroup(ba,ref i);
			while(i<count)
			{	List<UInt32>	Group=new List<UInt32>();
				if(ba[i]==0x00)
				{	i++;
					LstGroup.Add(Group);
					continue;
				}
				int GroupCount=GetCountGroup(ba,ref i);
				j=0;
				do
				{	L=ba[i++];
					if((L&3)==0)
					{	Group.Add((ba[i++]));
					}
					else if((L&3)==1)
					{	Group.Add(BitConverter.ToUInt32(new byte[]{ba[i++],ba[i++],0,0},0));
					}
					else if((L&3)==2)
					{	Group.Add(BitConverter.ToUInt32(new byte[]{ba[i++],ba[i++], ba[i++],0},0));
					}
					else
					{	Group.Add(BitConverter.ToUInt32(new byte[]{0xff,0xff,0xff,ba[i++]},0));
					}
					if(++j==GroupCount) break;
					if((L&0xc)==0)
					{	Group.Add((ba[i++]));
					}
					else if((L&0xc)==4)
					{	Group.Add(BitConverter.ToUInt32(new byte[]{ba[i++],ba[i++],0,0},0));
					}
					else if((L&0xc)==8)
					{	Group.Add(BitConverter.ToUInt32(new byte[]{ba[i++],ba[i++], ba[i++],0},0));
					}
					else
					{	Group.Add(BitConverter.ToUInt32(new byte[]{0xff,0xff,0xff,ba[i++]},0));
					}
					if(++j==GroupCount) break;
					if((L&0x30)==0)
					{	Group.Add((ba[i++]));
					}
					else if((L&0x30)==0x10)
					{	Group.Add(BitConverter.ToUInt32(new byte[]{ba[i++],ba[i++],0,0},0));
					}
					else if((L&0x30)==0x20)
					{	Group.Add(BitConverter.ToUInt32(new byte[]{ba[i++],ba[i++], ba[i++],0},0));
					}
					else
					{	Group.Add(BitConverter.ToUInt32(new byte[]{0xff,0xff,0xff,ba[i++]},0));
					}
					if(++j==GroupCount) break;
					if((L&0xc0)==0)
					{	Group.Add((ba[i++]));
					}
					else if((L&0xc0)==0x40)
					{	Group.Add(BitConverter.ToUInt32(new byte[]{ba[i++],ba[i++],0,0},0));
					}
					else if((L&0xc0)==0x80)
					{	Group.Add(BitConverter.ToUInt32(new byte[]{ba[i++],ba[i++], ba[i++],0},0));
					}
					else
					{	Group.Add(BitConverter.ToUInt32(new byte[]{0xff,0xff,0xff,ba[i++]},0));
					}
					if(++j==GroupCount) break;
				} while(true);
				LstGroup.Add(Group);
			}
			return LstGroup;
		}
		/// <summary>
		/// Passes each group through AddGroupId, so groups already present are skipped; the first
		/// list is changed in place and returned.
		/// </summary>
		public static List<List<uint>> AddLstGroupId(List<List<uint>> LstGroupId, List<List<UInt32>> LstGroupId_add)
		{	if(LstGroupId_add==null || LstGroupId_add.Count==0)
			{	return LstGroupId;
			}
			foreach(List<uint> t in LstGroupId_add)
			{	AddGroupId(LstGroupId,t);
			}
			return LstGroupId;
		}
		/// <summary>
		/// A group is present only if an existing one has the same length and the same values in
		/// the same order, so {1,2} and {2,1} are both kept. The given list instance itself is
		/// added.
		/// </summary>
		public static List<List<uint>> AddGroupId(List<List<uint>> LstGroupId,List<UInt32> GroupId_add)
		{	if(GroupId_add==null || GroupId_add.Count==0)
			{	return LstGroupId;
			}
			foreach(List<uint> Group in LstGroupId)
			{	if(Group.Count==GroupId_add.Count)
				{	bool same=true;
					for(int x=0;x<GroupId_add.Count;x++)
					{	if(Group[x]!=GroupId_add[x])
						{	same=false;
							break;
						}
					}
					if(same)
					{	return LstGroupId;
					}
				}
			}
			LstGroupId.Add(GroupId_add);
			return LstGroupId;
		}
		/// <summary>
		/// Stores seven bits per byte, with the high bit marking that another byte follows; the
		/// third byte keeps the top eight bits. Example: 300 becomes AC 02 (0x2C with the flag,
		/// then 300&gt;&gt;7 = 2). Ids above 0x3fffff give null.
		/// </summary>
		public static byte[] IdToBA(UInt32 Id)
		{	if(Id>0x3fffff)
			{	return null;
			}
			if(Id<0x80)
			{	return new byte[] {	(byte)Id};
			}
			List<byte> l=new List<byte>();
			l.Add((byte)(Id&0x7f|0x80));
			Id=Id>>7;
			if(Id<0x80)
			{	l.Add((byte)Id);
			}
			else
			{	l.Add((byte)(Id&0x7f|0x80));
				Id=Id>>7;
				l.Add((byte)Id);
			}
			return l.ToArray();
		}
		/// <summary>
		/// Chooses the decoding by array length; any length other than one to three gives
		/// 0xffffffff. Example: AC 02 gives 0x2C | 2&lt;&lt;7 = 300.
		/// </summary>
		public static UInt32 BAtoId(byte[] ba)
		{	if(ba.Length==1)
			{	return ba[0];
			}
			else if(ba.Length==2)
			{	return (uint)(ba[0]& 0x7f	|(ba[1] &0x7f)<<7);
			}
			else if(ba.Length==3)
			{	return (uint)(ba[0]& 0x7f	|(ba[1] &0x7f)<<7|ba[2]<<14);
			}
			return 0xffffffff;
		}
		/// <summary>
		/// Bit 0 of each of the first three bytes says another byte follows; the remaining bits
		/// carry the value, low part first. i is left at the first body byte.
		/// </summary>
		private static int GetLenLstGroup(byte[] ba,ref int i)
		{	int len=0;
			if((ba[0]&1)==1)
			{	if((ba[1]&1)==1)
				{	if((ba[2]&1)==1)
					{	len=(ba[0])>>1;
						len|=(ba[1]&0xfe)<<6;
						len|=(ba[2]&0xfe)<<13;
						len|=(ba[3]    )<<21;
						i=4;
					}
					else
					{	len=(ba[0])>>1;
						len|=(ba[1]&0xfe)<<6;
						len|=(ba[2]    )<<13;
						i=3;
					}
				}
				else
				{	len=(ba[0])>>1;
					len|=(ba[1]    )<<6;
					i=2;
				}
			}
			else
			{	len=(ba[0])>>1;
				i=1;
			}
			return len;
		}
		/// <summary>
		/// The stored length includes the header, so each branch adds the header size first.
		/// Example: a 200-byte body takes two bytes, len 202, written 95 02; decoding gives
		/// 0x95&gt;&gt;1 = 74 plus 2&lt;&lt;6 = 128, which is 202. A body too long for four bytes
		/// throws.
		/// </summary>
		private static void SetLenLstGroup(List<byte> LstBA)
		{	int	len=LstBA.Count;
			if(len<127)
			{	len++;
				LstBA.Insert(0,(byte)(len<<1));
				return;
			}
			else if(len<0x3ffd)
			{	len+=2;
				LstBA.Insert(0,(byte)(len<<1|1));
				LstBA.Insert(1,(byte)(len>>6&0xfe|0));
				return;
			}
			else if(len<0x1ffffc)
			{	len+=3;
				LstBA.Insert(0,(byte)(len<<1|1));
				LstBA.Insert(1,(byte)(len>>6|1));
				LstBA.Insert(2,(byte)(len>>13&0xfe|0));
				return;
			}
			else if(len<0x1ffffffb)
			{	len+=4;
				LstBA.Insert(0,(byte)(len<<1|1));
				LstBA.Insert(1,(byte)(len>>6|1));
				LstBA.Insert(2,(byte)(len>>13|1));
				LstBA.Insert(3,(byte)(len>>21));
				return;
			}
			throw new Exception("E2");
		}
		/// <summary>
		/// Uses the same flag-bit scheme in one to three bytes; a count of 0x400000 or more throws.
		/// A count of zero is the single byte 0, which BAtoLstGroupId reads as an empty group.
		/// </summary>
		private static void AddCountGroup(int count,List<byte> LstBA)
		{	if(count<0x80)
			{	LstBA.Add((byte)(count<<1));
				return;
			}
			else if(count<0x4000)
			{	LstBA.Add((byte)(count<<1|1));
				LstBA.Add((byte)(count>>6&0xfe|0));
				return;
			}
			else if(count<0x400000)
			{	LstBA.Add((byte)(count<<1|1));
				LstBA.Add((byte)(count>>6|1));
				LstBA.Add((byte)(count>>14));
				return;
			}
			throw new Exception("E1");
		}
		private static int GetCountGroup(byte[] ba,ref int i)
		{	int count=0;
			if((ba[i]&1)==1)
			{	if((ba[i+1]&1)==1)
				{	count=(ba[i++])>>1;
					count|=(ba[i++]&0xfe)<< 6;
					count|=(ba[i++]    )<<14;
				}
				else
				{	count=(ba[i++])>>1;
					count|=(ba[i++]    )<< 6;
				}
			}
			else
			{	count=(ba[i++])>>1;
			}
			return count;
		}
	}//ACL
}//Space
