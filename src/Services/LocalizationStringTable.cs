/*
 * Returns 376 fixed strings. Each one is decoded from a byte range of the shared buffer arg as
 * UTF-8 and cached in arh, so a range is decoded only by the first call that finds its slot null.
 * Each public accessor is fixed to one slot index and one offset and byte count, and the slot
 * index rises by one per accessor in file order, from 0 to 375. The ranges are packed back to
 * back: each offset equals the previous offset plus the previous count, so together they cover
 * bytes 0 through 9606 with no gaps or overlaps. Before any accessor runs, arg must hold at least
 * 9607 bytes and arh must have at least 376 elements. The accessors only read arg, and they write
 * arh only through ari.
 */
using System.Runtime.InteropServices;
using System.Text;
namespace BelbeRex.Services;
[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal partial class LocalizationStringTable
{
	/// <summary>
	/// Concatenated UTF-8 bytes for every entry; an entry is the slice starting at its accessor's
	/// offset and running for its count. Nothing here writes to this array. Its length must reach
	/// 9607, the end of df's slice. A shorter array makes GetString throw
	/// ArgumentOutOfRangeException for any slice that runs past the end, and a null array makes it
	/// throw ArgumentNullException.
	/// </summary>
	internal static byte[] arg;

	/// <summary>
	/// Cache of decoded strings, one slot per accessor, indexed 0 to 375. A null slot means the
	/// entry has not been decoded yet. Once ari stores a string, nothing here clears the slot, so
	/// later calls return that same instance. If this array is null, the first read in any accessor
	/// throws NullReferenceException. If it has fewer than 376 elements, accessors whose slot lies
	/// past its end throw IndexOutOfRangeException.
	/// </summary>
	internal static string[] arh;

	/// <summary>
	/// Decodes count bytes of arg, starting at offset, as UTF-8, then stores the result in
	/// arh[index] and returns it. Each caller passes its own slot index, so its next call takes the
	/// cached branch instead. Count is a byte count, not a character count: a 4-byte slice made of
	/// two 2-byte sequences yields a string of Length 2. Encoding.UTF8 replaces invalid sequences
	/// with U+FFFD rather than throwing.
	/// </summary>
	private static string ari(int index, int offset, int count)
	{
		// Decoding happens before the store. If GetString throws because the slice is out of range
		// or arg is null, the slot stays null and the next call tries the decode again.
		string value = Encoding.UTF8.GetString(arg, offset, count);
		// The store is not synchronized with the callers' null check. Two threads reaching an
		// empty slot together may both decode; each returns an equal string, and the later store
		// replaces the earlier one.
		arh[index] = value;
		return value;
	}

	/// <summary>
	/// Slot 0 covers bytes 0 to 14 (offset 0, count 15). Every later slice starts where the one
	/// before ends, so the next accessor, a, starts at 0 + 15 = 15. Changing any count without
	/// shifting every later offset would make the later accessors read the wrong bytes.
	/// </summary>
	public static string A()
	{
		// The ?? returns the cached string whenever slot 0 is non-null. Only a null slot reaches
		// ari, which fills it, so in single-threaded use the slot is decoded at most once.
		return arh[0] ?? ari(0, 0, 15);
	}

	public static string a()
	{
		// Slot 1 covers bytes 15 to 59. Its end, 15 + 45 = 60, is B's offset.
		return arh[1] ?? ari(1, 15, 45);
	}

	public static string B()
	{
		return arh[2] ?? ari(2, 60, 7);
	}

	public static string b()
	{
		// A one-byte slice at offset 67. A single byte below 0x80 decodes to one character; a byte
		// at or above 0x80 cannot form a complete UTF-8 sequence on its own and decodes to U+FFFD.
		return arh[3] ?? ari(3, 67, 1);
	}

	public static string C()
	{
		return arh[4] ?? ari(4, 68, 9);
	}

	public static string c()
	{
		return arh[5] ?? ari(5, 77, 5);
	}

	public static string D()
	{
		return arh[6] ?? ari(6, 82, 8);
	}

	public static string d()
	{
		return arh[7] ?? ari(7, 90, 15);
	}

	public static string E()
	{
		return arh[8] ?? ari(8, 105, 4);
	}

	public static string e()
	{
		return arh[9] ?? ari(9, 109, 18);
	}

	public static string F()
	{
		// Two bytes at 127, ending at 129, where f's three-byte slice begins. A two-byte slice may
		// decode to one or two characters, depending on whether the bytes form a single UTF-8
		// sequence.
		return arh[10] ?? ari(10, 127, 2);
	}

	public static string f()
	{
		return arh[11] ?? ari(11, 129, 3);
	}

	public static string G()
	{
		return arh[12] ?? ari(12, 132, 9);
	}

	public static string g()
	{
		return arh[13] ?? ari(13, 141, 20);
	}

	public static string H()
	{
		return arh[14] ?? ari(14, 161, 4);
	}

	public static string h()
	{
		return arh[15] ?? ari(15, 165, 4);
	}

	public static string I()
	{
		return arh[16] ?? ari(16, 169, 4);
	}

	public static string i()
	{
		return arh[17] ?? ari(17, 173, 4);
	}

	public static string J()
	{
		return arh[18] ?? ari(18, 177, 5);
	}

	public static string j()
	{
		return arh[19] ?? ari(19, 182, 5);
	}

	public static string K()
	{
		return arh[20] ?? ari(20, 187, 5);
	}

	public static string k()
	{
		return arh[21] ?? ari(21, 192, 13);
	}

	public static string L()
	{
		return arh[22] ?? ari(22, 205, 6);
	}

	public static string l()
	{
		return arh[23] ?? ari(23, 211, 8);
	}

	public static string M()
	{
		return arh[24] ?? ari(24, 219, 4);
	}

	public static string m()
	{
		// Slot 25 spans 64 bytes, 223 to 286. The next slice, N, begins at 223 + 64 = 287.
		return arh[25] ?? ari(25, 223, 64);
	}

	public static string N()
	{
		return arh[26] ?? ari(26, 287, 9);
	}

	public static string n()
	{
		return arh[27] ?? ari(27, 296, 23);
	}

	public static string O()
	{
		return arh[28] ?? ari(28, 319, 9);
	}

	public static string o()
	{
		return arh[29] ?? ari(29, 328, 9);
	}

	public static string P()
	{
		return arh[30] ?? ari(30, 337, 9);
	}

	public static string p()
	{
		return arh[31] ?? ari(31, 346, 7);
	}

	public static string Q()
	{
		// Slot 32 also spans 64 bytes, from 353 to 416, so q starts at 417.
		return arh[32] ?? ari(32, 353, 64);
	}

	public static string q()
	{
		return arh[33] ?? ari(33, 417, 9);
	}

	public static string R()
	{
		return arh[34] ?? ari(34, 426, 10);
	}

	public static string r()
	{
		return arh[35] ?? ari(35, 436, 9);
	}

	public static string S()
	{
		return arh[36] ?? ari(36, 445, 4);
	}

	public static string s()
	{
		return arh[37] ?? ari(37, 449, 35);
	}

	public static string T()
	{
		return arh[38] ?? ari(38, 484, 30);
	}

	public static string t()
	{
		return arh[39] ?? ari(39, 514, 32);
	}

	public static string U()
	{
		return arh[40] ?? ari(40, 546, 25);
	}

	public static string u()
	{
		return arh[41] ?? ari(41, 571, 4);
	}

	public static string V()
	{
		return arh[42] ?? ari(42, 575, 15);
	}

	public static string v()
	{
		return arh[43] ?? ari(43, 590, 10);
	}

	public static string W()
	{
		return arh[44] ?? ari(44, 600, 19);
	}

	public static string w()
	{
		// A one-byte slice at 619, directly followed by X's one-byte slice at 620. Each of these
		// slots holds at most one character.
		return arh[45] ?? ari(45, 619, 1);
	}

	public static string X()
	{
		return arh[46] ?? ari(46, 620, 1);
	}

	public static string x()
	{
		return arh[47] ?? ari(47, 621, 4);
	}

	public static string Y()
	{
		return arh[48] ?? ari(48, 625, 6);
	}

	public static string y()
	{
		return arh[49] ?? ari(49, 631, 15);
	}

	public static string Z()
	{
		return arh[50] ?? ari(50, 646, 15);
	}

	public static string z()
	{
		return arh[51] ?? ari(51, 661, 17);
	}

	public static string aA()
	{
		return arh[52] ?? ari(52, 678, 4);
	}

	public static string aa()
	{
		return arh[53] ?? ari(53, 682, 13);
	}

	public static string aB()
	{
		return arh[54] ?? ari(54, 695, 19);
	}

	public static string ab()
	{
		return arh[55] ?? ari(55, 714, 16);
	}

	public static string aC()
	{
		return arh[56] ?? ari(56, 730, 14);
	}

	public static string ac()
	{
		return arh[57] ?? ari(57, 744, 12);
	}

	public static string aD()
	{
		return arh[58] ?? ari(58, 756, 27);
	}

	public static string ad()
	{
		return arh[59] ?? ari(59, 783, 23);
	}

	public static string aE()
	{
		return arh[60] ?? ari(60, 806, 21);
	}

	public static string ae()
	{
		return arh[61] ?? ari(61, 827, 19);
	}

	public static string aF()
	{
		return arh[62] ?? ari(62, 846, 15);
	}

	public static string af()
	{
		return arh[63] ?? ari(63, 861, 12);
	}

	/// <summary>
	/// A zero-length slice at offset 873. GetString with count 0 returns an empty, non-null string,
	/// so after the first call slot 64 counts as filled and the ?? returns the cached value like
	/// any other slot. Because the count is 0, the next accessor, ag, starts at the same offset,
	/// 873.
	/// </summary>
	public static string aG()
	{
		return arh[64] ?? ari(64, 873, 0);
	}

	public static string ag()
	{
		// Shares offset 873 with aG but reads 21 bytes, ending at 894 where aH begins. The two
		// slices do not overlap, because aG's is empty.
		return arh[65] ?? ari(65, 873, 21);
	}

	public static string aH()
	{
		return arh[66] ?? ari(66, 894, 41);
	}

	public static string ah()
	{
		return arh[67] ?? ari(67, 935, 6);
	}

	public static string aI()
	{
		return arh[68] ?? ari(68, 941, 31);
	}

	public static string ai()
	{
		return arh[69] ?? ari(69, 972, 16);
	}

	public static string aJ()
	{
		return arh[70] ?? ari(70, 988, 36);
	}

	public static string aj()
	{
		return arh[71] ?? ari(71, 1024, 15);
	}

	public static string aK()
	{
		return arh[72] ?? ari(72, 1039, 29);
	}

	public static string ak()
	{
		return arh[73] ?? ari(73, 1068, 15);
	}

	public static string aL()
	{
		return arh[74] ?? ari(74, 1083, 6);
	}

	public static string al()
	{
		return arh[75] ?? ari(75, 1089, 28);
	}

	public static string aM()
	{
		return arh[76] ?? ari(76, 1117, 20);
	}

	public static string am()
	{
		return arh[77] ?? ari(77, 1137, 4);
	}

	public static string aN()
	{
		return arh[78] ?? ari(78, 1141, 30);
	}

	public static string an()
	{
		return arh[79] ?? ari(79, 1171, 7);
	}

	public static string aO()
	{
		return arh[80] ?? ari(80, 1178, 12);
	}

	public static string ao()
	{
		// The longest slice in the table: 140 bytes, from 1190 to 1329. The sum 1190 + 140 = 1330
		// is aP's offset.
		return arh[81] ?? ari(81, 1190, 140);
	}

	public static string aP()
	{
		return arh[82] ?? ari(82, 1330, 8);
	}

	public static string ap()
	{
		return arh[83] ?? ari(83, 1338, 42);
	}

	public static string aQ()
	{
		return arh[84] ?? ari(84, 1380, 7);
	}

	public static string aq()
	{
		return arh[85] ?? ari(85, 1387, 24);
	}

	public static string aR()
	{
		return arh[86] ?? ari(86, 1411, 51);
	}

	public static string ar()
	{
		return arh[87] ?? ari(87, 1462, 7);
	}

	public static string aS()
	{
		return arh[88] ?? ari(88, 1469, 36);
	}

	public static string @as()
	{
		return arh[89] ?? ari(89, 1505, 33);
	}

	public static string aT()
	{
		return arh[90] ?? ari(90, 1538, 5);
	}

	public static string at()
	{
		return arh[91] ?? ari(91, 1543, 27);
	}

	public static string aU()
	{
		return arh[92] ?? ari(92, 1570, 27);
	}

	public static string au()
	{
		// A 124-byte slice from 1597. Slot 94 starts at 1597 + 124 = 1721.
		return arh[93] ?? ari(93, 1597, 124);
	}

	public static string aV()
	{
		return arh[94] ?? ari(94, 1721, 42);
	}

	public static string av()
	{
		return arh[95] ?? ari(95, 1763, 30);
	}

	public static string aW()
	{
		return arh[96] ?? ari(96, 1793, 16);
	}

	public static string aw()
	{
		return arh[97] ?? ari(97, 1809, 10);
	}

	public static string aX()
	{
		// 131 bytes from 1819 to 1949. ax follows at 1950.
		return arh[98] ?? ari(98, 1819, 131);
	}

	public static string ax()
	{
		return arh[99] ?? ari(99, 1950, 16);
	}

	public static string aY()
	{
		return arh[100] ?? ari(100, 1966, 24);
	}

	public static string ay()
	{
		return arh[101] ?? ari(101, 1990, 26);
	}

	public static string aZ()
	{
		// Another one-byte slice, at 2016. az starts right after it, at 2017.
		return arh[102] ?? ari(102, 2016, 1);
	}

	public static string az()
	{
		return arh[103] ?? ari(103, 2017, 23);
	}

	public static string BA()
	{
		return arh[104] ?? ari(104, 2040, 24);
	}

	public static string Ba()
	{
		return arh[105] ?? ari(105, 2064, 23);
	}

	public static string BB()
	{
		return arh[106] ?? ari(106, 2087, 11);
	}

	public static string Bb()
	{
		return arh[107] ?? ari(107, 2098, 26);
	}

	public static string BC()
	{
		return arh[108] ?? ari(108, 2124, 27);
	}

	public static string Bc()
	{
		return arh[109] ?? ari(109, 2151, 17);
	}

	public static string BD()
	{
		// Two bytes at 2168, followed by Bd's single byte at 2170, so BE begins at 2171.
		return arh[110] ?? ari(110, 2168, 2);
	}

	public static string Bd()
	{
		return arh[111] ?? ari(111, 2170, 1);
	}

	public static string BE()
	{
		return arh[112] ?? ari(112, 2171, 12);
	}

	public static string Be()
	{
		return arh[113] ?? ari(113, 2183, 6);
	}

	public static string BF()
	{
		return arh[114] ?? ari(114, 2189, 6);
	}

	public static string Bf()
	{
		return arh[115] ?? ari(115, 2195, 2);
	}

	public static string BG()
	{
		return arh[116] ?? ari(116, 2197, 2);
	}

	public static string Bg()
	{
		return arh[117] ?? ari(117, 2199, 11);
	}

	public static string BH()
	{
		return arh[118] ?? ari(118, 2210, 4);
	}

	public static string Bh()
	{
		return arh[119] ?? ari(119, 2214, 6);
	}

	public static string BI()
	{
		return arh[120] ?? ari(120, 2220, 13);
	}

	public static string Bi()
	{
		return arh[121] ?? ari(121, 2233, 6);
	}

	public static string BJ()
	{
		return arh[122] ?? ari(122, 2239, 6);
	}

	public static string Bj()
	{
		return arh[123] ?? ari(123, 2245, 11);
	}

	public static string BK()
	{
		return arh[124] ?? ari(124, 2256, 4);
	}

	public static string Bk()
	{
		return arh[125] ?? ari(125, 2260, 6);
	}

	public static string BL()
	{
		return arh[126] ?? ari(126, 2266, 11);
	}

	public static string Bl()
	{
		return arh[127] ?? ari(127, 2277, 4);
	}

	public static string BM()
	{
		return arh[128] ?? ari(128, 2281, 6);
	}

	public static string Bm()
	{
		return arh[129] ?? ari(129, 2287, 9);
	}

	public static string BN()
	{
		return arh[130] ?? ari(130, 2296, 2);
	}

	public static string Bn()
	{
		return arh[131] ?? ari(131, 2298, 6);
	}

	public static string BO()
	{
		return arh[132] ?? ari(132, 2304, 12);
	}

	public static string Bo()
	{
		return arh[133] ?? ari(133, 2316, 5);
	}

	public static string BP()
	{
		return arh[134] ?? ari(134, 2321, 6);
	}

	public static string Bp()
	{
		return arh[135] ?? ari(135, 2327, 13);
	}

	public static string BQ()
	{
		return arh[136] ?? ari(136, 2340, 9);
	}

	public static string Bq()
	{
		return arh[137] ?? ari(137, 2349, 9);
	}

	public static string BR()
	{
		return arh[138] ?? ari(138, 2358, 10);
	}

	public static string Br()
	{
		return arh[139] ?? ari(139, 2368, 3);
	}

	public static string BS()
	{
		return arh[140] ?? ari(140, 2371, 6);
	}

	public static string Bs()
	{
		return arh[141] ?? ari(141, 2377, 13);
	}

	public static string BT()
	{
		return arh[142] ?? ari(142, 2390, 6);
	}

	public static string Bt()
	{
		return arh[143] ?? ari(143, 2396, 6);
	}

	public static string BU()
	{
		return arh[144] ?? ari(144, 2402, 12);
	}

	public static string Bu()
	{
		return arh[145] ?? ari(145, 2414, 5);
	}

	public static string BV()
	{
		return arh[146] ?? ari(146, 2419, 6);
	}

	public static string Bv()
	{
		return arh[147] ?? ari(147, 2425, 23);
	}

	public static string BW()
	{
		return arh[148] ?? ari(148, 2448, 16);
	}

	public static string Bw()
	{
		return arh[149] ?? ari(149, 2464, 55);
	}

	public static string BX()
	{
		return arh[150] ?? ari(150, 2519, 46);
	}

	public static string Bx()
	{
		// From Bw through bF the slices are between 48 and 126 bytes long, still chained end to
		// end. This one covers 2565 to 2683, and 2565 + 119 = 2684 is BY's offset.
		return arh[151] ?? ari(151, 2565, 119);
	}

	public static string BY()
	{
		return arh[152] ?? ari(152, 2684, 118);
	}

	public static string By()
	{
		return arh[153] ?? ari(153, 2802, 99);
	}

	public static string BZ()
	{
		return arh[154] ?? ari(154, 2901, 97);
	}

	public static string Bz()
	{
		return arh[155] ?? ari(155, 2998, 93);
	}

	public static string bA()
	{
		return arh[156] ?? ari(156, 3091, 76);
	}

	public static string ba()
	{
		return arh[157] ?? ari(157, 3167, 113);
	}

	public static string bB()
	{
		// 126 bytes from 3280, ending at 3405. bb starts at 3406.
		return arh[158] ?? ari(158, 3280, 126);
	}

	public static string bb()
	{
		return arh[159] ?? ari(159, 3406, 117);
	}

	public static string bC()
	{
		return arh[160] ?? ari(160, 3523, 118);
	}

	public static string bc()
	{
		return arh[161] ?? ari(161, 3641, 91);
	}

	public static string bD()
	{
		return arh[162] ?? ari(162, 3732, 88);
	}

	public static string bd()
	{
		return arh[163] ?? ari(163, 3820, 59);
	}

	public static string bE()
	{
		return arh[164] ?? ari(164, 3879, 48);
	}

	public static string be()
	{
		// Slot 165 reads 114 bytes from 3927. bF's offset is 3927 + 114 = 4041.
		return arh[165] ?? ari(165, 3927, 114);
	}

	public static string bF()
	{
		return arh[166] ?? ari(166, 4041, 84);
	}

	public static string bf()
	{
		return arh[167] ?? ari(167, 4125, 7);
	}

	public static string bG()
	{
		return arh[168] ?? ari(168, 4132, 3);
	}

	public static string bg()
	{
		return arh[169] ?? ari(169, 4135, 9);
	}

	public static string bH()
	{
		return arh[170] ?? ari(170, 4144, 10);
	}

	public static string bh()
	{
		return arh[171] ?? ari(171, 4154, 13);
	}

	public static string bI()
	{
		return arh[172] ?? ari(172, 4167, 15);
	}

	public static string bi()
	{
		return arh[173] ?? ari(173, 4182, 12);
	}

	public static string bJ()
	{
		return arh[174] ?? ari(174, 4194, 15);
	}

	public static string bj()
	{
		return arh[175] ?? ari(175, 4209, 29);
	}

	public static string bK()
	{
		return arh[176] ?? ari(176, 4238, 24);
	}

	public static string bk()
	{
		return arh[177] ?? ari(177, 4262, 18);
	}

	public static string bL()
	{
		return arh[178] ?? ari(178, 4280, 71);
	}

	public static string bl()
	{
		return arh[179] ?? ari(179, 4351, 75);
	}

	public static string bM()
	{
		return arh[180] ?? ari(180, 4426, 16);
	}

	public static string bm()
	{
		return arh[181] ?? ari(181, 4442, 19);
	}

	public static string bN()
	{
		return arh[182] ?? ari(182, 4461, 12);
	}

	public static string bn()
	{
		return arh[183] ?? ari(183, 4473, 19);
	}

	public static string bO()
	{
		return arh[184] ?? ari(184, 4492, 26);
	}

	public static string bo()
	{
		return arh[185] ?? ari(185, 4518, 29);
	}

	public static string bP()
	{
		return arh[186] ?? ari(186, 4547, 24);
	}

	public static string bp()
	{
		return arh[187] ?? ari(187, 4571, 37);
	}

	public static string bQ()
	{
		return arh[188] ?? ari(188, 4608, 23);
	}

	public static string bq()
	{
		return arh[189] ?? ari(189, 4631, 26);
	}

	public static string bR()
	{
		return arh[190] ?? ari(190, 4657, 34);
	}

	public static string br()
	{
		return arh[191] ?? ari(191, 4691, 26);
	}

	public static string bS()
	{
		return arh[192] ?? ari(192, 4717, 21);
	}

	public static string bs()
	{
		return arh[193] ?? ari(193, 4738, 27);
	}

	public static string bT()
	{
		return arh[194] ?? ari(194, 4765, 23);
	}

	public static string bt()
	{
		return arh[195] ?? ari(195, 4788, 23);
	}

	public static string bU()
	{
		return arh[196] ?? ari(196, 4811, 33);
	}

	public static string bu()
	{
		return arh[197] ?? ari(197, 4844, 32);
	}

	public static string bV()
	{
		return arh[198] ?? ari(198, 4876, 15);
	}

	public static string bv()
	{
		return arh[199] ?? ari(199, 4891, 24);
	}

	public static string bW()
	{
		return arh[200] ?? ari(200, 4915, 30);
	}

	public static string bw()
	{
		return arh[201] ?? ari(201, 4945, 19);
	}

	public static string bX()
	{
		return arh[202] ?? ari(202, 4964, 14);
	}

	public static string bx()
	{
		return arh[203] ?? ari(203, 4978, 15);
	}

	public static string bY()
	{
		return arh[204] ?? ari(204, 4993, 21);
	}

	public static string by()
	{
		return arh[205] ?? ari(205, 5014, 80);
	}

	public static string bZ()
	{
		return arh[206] ?? ari(206, 5094, 99);
	}

	public static string bz()
	{
		return arh[207] ?? ari(207, 5193, 25);
	}

	public static string CA()
	{
		return arh[208] ?? ari(208, 5218, 47);
	}

	public static string Ca()
	{
		return arh[209] ?? ari(209, 5265, 36);
	}

	public static string CB()
	{
		return arh[210] ?? ari(210, 5301, 12);
	}

	public static string Cb()
	{
		return arh[211] ?? ari(211, 5313, 15);
	}

	public static string CC()
	{
		return arh[212] ?? ari(212, 5328, 12);
	}

	public static string Cc()
	{
		return arh[213] ?? ari(213, 5340, 20);
	}

	public static string CD()
	{
		return arh[214] ?? ari(214, 5360, 12);
	}

	public static string Cd()
	{
		return arh[215] ?? ari(215, 5372, 16);
	}

	public static string CE()
	{
		return arh[216] ?? ari(216, 5388, 19);
	}

	public static string Ce()
	{
		return arh[217] ?? ari(217, 5407, 15);
	}

	public static string CF()
	{
		return arh[218] ?? ari(218, 5422, 15);
	}

	public static string Cf()
	{
		return arh[219] ?? ari(219, 5437, 6);
	}

	public static string CG()
	{
		return arh[220] ?? ari(220, 5443, 5);
	}

	public static string Cg()
	{
		return arh[221] ?? ari(221, 5448, 15);
	}

	public static string CH()
	{
		return arh[222] ?? ari(222, 5463, 10);
	}

	public static string Ch()
	{
		return arh[223] ?? ari(223, 5473, 8);
	}

	public static string CI()
	{
		return arh[224] ?? ari(224, 5481, 19);
	}

	public static string Ci()
	{
		return arh[225] ?? ari(225, 5500, 11);
	}

	public static string CJ()
	{
		return arh[226] ?? ari(226, 5511, 6);
	}

	public static string Cj()
	{
		return arh[227] ?? ari(227, 5517, 13);
	}

	public static string CK()
	{
		return arh[228] ?? ari(228, 5530, 11);
	}

	public static string Ck()
	{
		return arh[229] ?? ari(229, 5541, 6);
	}

	public static string CL()
	{
		return arh[230] ?? ari(230, 5547, 24);
	}

	public static string Cl()
	{
		return arh[231] ?? ari(231, 5571, 55);
	}

	public static string CM()
	{
		return arh[232] ?? ari(232, 5626, 45);
	}

	public static string Cm()
	{
		return arh[233] ?? ari(233, 5671, 20);
	}

	public static string CN()
	{
		return arh[234] ?? ari(234, 5691, 45);
	}

	public static string Cn()
	{
		return arh[235] ?? ari(235, 5736, 43);
	}

	public static string CO()
	{
		return arh[236] ?? ari(236, 5779, 16);
	}

	public static string Co()
	{
		// 124 bytes from 5795 to 5918. CP takes over at 5919 and reads 108 bytes, ending at 6026.
		return arh[237] ?? ari(237, 5795, 124);
	}

	public static string CP()
	{
		return arh[238] ?? ari(238, 5919, 108);
	}

	public static string Cp()
	{
		return arh[239] ?? ari(239, 6027, 13);
	}

	public static string CQ()
	{
		return arh[240] ?? ari(240, 6040, 5);
	}

	public static string Cq()
	{
		return arh[241] ?? ari(241, 6045, 6);
	}

	public static string CR()
	{
		return arh[242] ?? ari(242, 6051, 13);
	}

	public static string Cr()
	{
		return arh[243] ?? ari(243, 6064, 20);
	}

	public static string CS()
	{
		return arh[244] ?? ari(244, 6084, 24);
	}

	public static string Cs()
	{
		return arh[245] ?? ari(245, 6108, 17);
	}

	public static string CT()
	{
		return arh[246] ?? ari(246, 6125, 51);
	}

	public static string Ct()
	{
		return arh[247] ?? ari(247, 6176, 48);
	}

	public static string CU()
	{
		return arh[248] ?? ari(248, 6224, 15);
	}

	public static string Cu()
	{
		return arh[249] ?? ari(249, 6239, 14);
	}

	public static string CV()
	{
		return arh[250] ?? ari(250, 6253, 12);
	}

	public static string Cv()
	{
		return arh[251] ?? ari(251, 6265, 14);
	}

	public static string CW()
	{
		return arh[252] ?? ari(252, 6279, 10);
	}

	public static string Cw()
	{
		return arh[253] ?? ari(253, 6289, 12);
	}

	public static string CX()
	{
		return arh[254] ?? ari(254, 6301, 14);
	}

	public static string Cx()
	{
		return arh[255] ?? ari(255, 6315, 6);
	}

	public static string CY()
	{
		return arh[256] ?? ari(256, 6321, 9);
	}

	public static string Cy()
	{
		return arh[257] ?? ari(257, 6330, 19);
	}

	public static string CZ()
	{
		return arh[258] ?? ari(258, 6349, 19);
	}

	public static string Cz()
	{
		return arh[259] ?? ari(259, 6368, 21);
	}

	public static string cA()
	{
		return arh[260] ?? ari(260, 6389, 15);
	}

	public static string ca()
	{
		return arh[261] ?? ari(261, 6404, 35);
	}

	public static string cB()
	{
		return arh[262] ?? ari(262, 6439, 21);
	}

	public static string cb()
	{
		return arh[263] ?? ari(263, 6460, 12);
	}

	public static string cC()
	{
		return arh[264] ?? ari(264, 6472, 59);
	}

	public static string cc()
	{
		return arh[265] ?? ari(265, 6531, 57);
	}

	public static string cD()
	{
		return arh[266] ?? ari(266, 6588, 15);
	}

	public static string cd()
	{
		return arh[267] ?? ari(267, 6603, 49);
	}

	public static string cE()
	{
		return arh[268] ?? ari(268, 6652, 45);
	}

	public static string ce()
	{
		return arh[269] ?? ari(269, 6697, 18);
	}

	public static string cF()
	{
		return arh[270] ?? ari(270, 6715, 28);
	}

	public static string cf()
	{
		return arh[271] ?? ari(271, 6743, 36);
	}

	public static string cG()
	{
		return arh[272] ?? ari(272, 6779, 20);
	}

	public static string cg()
	{
		return arh[273] ?? ari(273, 6799, 59);
	}

	public static string cH()
	{
		return arh[274] ?? ari(274, 6858, 39);
	}

	public static string ch()
	{
		return arh[275] ?? ari(275, 6897, 28);
	}

	public static string cI()
	{
		return arh[276] ?? ari(276, 6925, 23);
	}

	public static string ci()
	{
		return arh[277] ?? ari(277, 6948, 15);
	}

	public static string cJ()
	{
		return arh[278] ?? ari(278, 6963, 31);
	}

	public static string cj()
	{
		return arh[279] ?? ari(279, 6994, 30);
	}

	public static string cK()
	{
		return arh[280] ?? ari(280, 7024, 24);
	}

	public static string ck()
	{
		return arh[281] ?? ari(281, 7048, 29);
	}

	public static string cL()
	{
		return arh[282] ?? ari(282, 7077, 21);
	}

	public static string cl()
	{
		return arh[283] ?? ari(283, 7098, 15);
	}

	public static string cM()
	{
		return arh[284] ?? ari(284, 7113, 29);
	}

	public static string cm()
	{
		return arh[285] ?? ari(285, 7142, 31);
	}

	public static string cN()
	{
		return arh[286] ?? ari(286, 7173, 32);
	}

	public static string cn()
	{
		return arh[287] ?? ari(287, 7205, 29);
	}

	public static string cO()
	{
		return arh[288] ?? ari(288, 7234, 17);
	}

	public static string co()
	{
		return arh[289] ?? ari(289, 7251, 29);
	}

	public static string cP()
	{
		return arh[290] ?? ari(290, 7280, 29);
	}

	public static string cp()
	{
		return arh[291] ?? ari(291, 7309, 29);
	}

	public static string cQ()
	{
		return arh[292] ?? ari(292, 7338, 24);
	}

	public static string cq()
	{
		return arh[293] ?? ari(293, 7362, 12);
	}

	public static string cR()
	{
		return arh[294] ?? ari(294, 7374, 27);
	}

	public static string cr()
	{
		return arh[295] ?? ari(295, 7401, 22);
	}

	public static string cS()
	{
		return arh[296] ?? ari(296, 7423, 27);
	}

	public static string cs()
	{
		return arh[297] ?? ari(297, 7450, 25);
	}

	public static string cT()
	{
		return arh[298] ?? ari(298, 7475, 28);
	}

	public static string ct()
	{
		return arh[299] ?? ari(299, 7503, 18);
	}

	public static string cU()
	{
		return arh[300] ?? ari(300, 7521, 25);
	}

	public static string cu()
	{
		return arh[301] ?? ari(301, 7546, 40);
	}

	public static string cV()
	{
		return arh[302] ?? ari(302, 7586, 32);
	}

	public static string cv()
	{
		return arh[303] ?? ari(303, 7618, 25);
	}

	public static string cW()
	{
		return arh[304] ?? ari(304, 7643, 24);
	}

	public static string cw()
	{
		return arh[305] ?? ari(305, 7667, 29);
	}

	public static string cX()
	{
		return arh[306] ?? ari(306, 7696, 25);
	}

	public static string cx()
	{
		return arh[307] ?? ari(307, 7721, 32);
	}

	public static string cY()
	{
		return arh[308] ?? ari(308, 7753, 35);
	}

	public static string cy()
	{
		return arh[309] ?? ari(309, 7788, 25);
	}

	public static string cZ()
	{
		return arh[310] ?? ari(310, 7813, 36);
	}

	public static string cz()
	{
		return arh[311] ?? ari(311, 7849, 26);
	}

	public static string DA()
	{
		return arh[312] ?? ari(312, 7875, 25);
	}

	public static string Da()
	{
		return arh[313] ?? ari(313, 7900, 33);
	}

	public static string DB()
	{
		return arh[314] ?? ari(314, 7933, 32);
	}

	public static string Db()
	{
		return arh[315] ?? ari(315, 7965, 20);
	}

	public static string DC()
	{
		return arh[316] ?? ari(316, 7985, 14);
	}

	public static string Dc()
	{
		return arh[317] ?? ari(317, 7999, 12);
	}

	public static string DD()
	{
		return arh[318] ?? ari(318, 8011, 24);
	}

	public static string Dd()
	{
		return arh[319] ?? ari(319, 8035, 29);
	}

	public static string DE()
	{
		return arh[320] ?? ari(320, 8064, 15);
	}

	public static string De()
	{
		return arh[321] ?? ari(321, 8079, 23);
	}

	public static string DF()
	{
		return arh[322] ?? ari(322, 8102, 33);
	}

	public static string Df()
	{
		return arh[323] ?? ari(323, 8135, 15);
	}

	public static string DG()
	{
		return arh[324] ?? ari(324, 8150, 19);
	}

	public static string Dg()
	{
		return arh[325] ?? ari(325, 8169, 9);
	}

	public static string DH()
	{
		return arh[326] ?? ari(326, 8178, 9);
	}

	public static string Dh()
	{
		return arh[327] ?? ari(327, 8187, 25);
	}

	public static string DI()
	{
		return arh[328] ?? ari(328, 8212, 17);
	}

	public static string Di()
	{
		return arh[329] ?? ari(329, 8229, 21);
	}

	public static string DJ()
	{
		return arh[330] ?? ari(330, 8250, 18);
	}

	public static string Dj()
	{
		// 136 bytes from 8268 to 8403. DK follows at 8268 + 136 = 8404 and reads 111 bytes.
		return arh[331] ?? ari(331, 8268, 136);
	}

	public static string DK()
	{
		return arh[332] ?? ari(332, 8404, 111);
	}

	public static string Dk()
	{
		return arh[333] ?? ari(333, 8515, 10);
	}

	public static string DL()
	{
		return arh[334] ?? ari(334, 8525, 18);
	}

	public static string Dl()
	{
		return arh[335] ?? ari(335, 8543, 18);
	}

	public static string DM()
	{
		return arh[336] ?? ari(336, 8561, 13);
	}

	public static string Dm()
	{
		return arh[337] ?? ari(337, 8574, 10);
	}

	public static string DN()
	{
		return arh[338] ?? ari(338, 8584, 12);
	}

	public static string Dn()
	{
		return arh[339] ?? ari(339, 8596, 22);
	}

	public static string DO()
	{
		return arh[340] ?? ari(340, 8618, 16);
	}

	public static string Do()
	{
		return arh[341] ?? ari(341, 8634, 15);
	}

	public static string DP()
	{
		return arh[342] ?? ari(342, 8649, 19);
	}

	public static string Dp()
	{
		return arh[343] ?? ari(343, 8668, 15);
	}

	public static string DQ()
	{
		return arh[344] ?? ari(344, 8683, 12);
	}

	public static string Dq()
	{
		return arh[345] ?? ari(345, 8695, 19);
	}

	public static string DR()
	{
		return arh[346] ?? ari(346, 8714, 25);
	}

	public static string Dr()
	{
		return arh[347] ?? ari(347, 8739, 20);
	}

	public static string DS()
	{
		return arh[348] ?? ari(348, 8759, 9);
	}

	public static string Ds()
	{
		// A three-byte slice at 8768, ending at 8771 where DT begins.
		return arh[349] ?? ari(349, 8768, 3);
	}

	public static string DT()
	{
		return arh[350] ?? ari(350, 8771, 12);
	}

	public static string Dt()
	{
		return arh[351] ?? ari(351, 8783, 11);
	}

	public static string DU()
	{
		return arh[352] ?? ari(352, 8794, 54);
	}

	public static string Du()
	{
		return arh[353] ?? ari(353, 8848, 68);
	}

	public static string DV()
	{
		return arh[354] ?? ari(354, 8916, 10);
	}

	public static string Dv()
	{
		// 103 bytes from 8926 to 9028. DW starts at 9029 and reads 106, ending at 9134.
		return arh[355] ?? ari(355, 8926, 103);
	}

	public static string DW()
	{
		return arh[356] ?? ari(356, 9029, 106);
	}

	public static string Dw()
	{
		return arh[357] ?? ari(357, 9135, 14);
	}

	public static string DX()
	{
		// 105 bytes from 9149. Dx begins at 9149 + 105 = 9254.
		return arh[358] ?? ari(358, 9149, 105);
	}

	public static string Dx()
	{
		return arh[359] ?? ari(359, 9254, 84);
	}

	public static string DY()
	{
		return arh[360] ?? ari(360, 9338, 14);
	}

	public static string Dy()
	{
		return arh[361] ?? ari(361, 9352, 27);
	}

	public static string DZ()
	{
		return arh[362] ?? ari(362, 9379, 30);
	}

	public static string Dz()
	{
		return arh[363] ?? ari(363, 9409, 9);
	}

	public static string dA()
	{
		return arh[364] ?? ari(364, 9418, 44);
	}

	public static string da()
	{
		return arh[365] ?? ari(365, 9462, 36);
	}

	public static string dB()
	{
		return arh[366] ?? ari(366, 9498, 14);
	}

	public static string db()
	{
		return arh[367] ?? ari(367, 9512, 14);
	}

	public static string dC()
	{
		return arh[368] ?? ari(368, 9526, 12);
	}

	public static string dc()
	{
		return arh[369] ?? ari(369, 9538, 11);
	}

	public static string dD()
	{
		return arh[370] ?? ari(370, 9549, 8);
	}

	public static string dd()
	{
		return arh[371] ?? ari(371, 9557, 12);
	}

	public static string dE()
	{
		return arh[372] ?? ari(372, 9569, 10);
	}

	public static string de()
	{
		return arh[373] ?? ari(373, 9579, 6);
	}

	public static string dF()
	{
		return arh[374] ?? ari(374, 9585, 9);
	}

	/// <summary>
	/// The last slot, 375, reads bytes 9594 to 9606. Its end, 9594 + 13 = 9607, is the minimum
	/// length of arg, and 376 is the minimum length of arh. To add an entry, append slot 376 at
	/// offset 9607 and enlarge both arrays. Inserting an entry in the middle would shift every
	/// later offset and slot.
	/// </summary>
	public static string df()
	{
		return arh[375] ?? ari(375, 9594, 13);
	}
}
