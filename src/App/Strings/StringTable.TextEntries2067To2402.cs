/*
 * Maps each entry number from 2067 to 2402 to its text. Each accessor first reads the shared Cache
 * slot with that number and calls DecodeUtf8 only when the slot holds null, passing the number, a
 * starting offset and a length. Every accessor is a static, parameterless one-liner on the partial
 * StringTable class, and none calls another, so they can be used in any order. Cache and
 * DecodeUtf8 are used without qualification from static methods, so they resolve as static members
 * reachable from StringTable. The offsets form one unbroken run: it starts at 90268, and each
 * entry begins where the previous one ends, up to 103753 across 336 entries.
 */
namespace App.Strings
{
    internal partial class StringTable
    {
        /// <summary>
        /// Cache[2067] is read first, and the ?? operator calls DecodeUtf8 only when that slot is
        /// null, so a slot that already holds an empty string is returned as is and not decoded
        /// again. The arguments are the entry number, the start offset 90268 and the length 124, so
        /// the next entry starts at 90268 + 124 = 90392. Public members of an internal class can
        /// still only be reached from inside the same assembly.
        /// </summary>
        public static string TextEntry2067() { return Cache[2067] ?? DecodeUtf8(2067, 90268, 124); }
        /// <summary>
        /// The entry number appears three times: in the method name, the Cache index and the first
        /// DecodeUtf8 argument. All three must stay equal. A line copied from a neighbour with only
        /// the name changed would return the neighbour's text, because both the lookup and the
        /// decode call would still use the old number and offset.
        /// </summary>
        public static string TextEntry2068() { return Cache[2068] ?? DecodeUtf8(2068, 90392, 12); }
        /// <summary>
        /// Offsets chain with no gaps or overlaps: 90392 + 12 from entry 2068 gives 90404 here, and
        /// 90404 + 20 gives 90424 for entry 2070. Changing one length therefore means shifting the
        /// offset of every later entry in this block by the same difference, down to entry 2402.
        /// </summary>
        public static string TextEntry2069() { return Cache[2069] ?? DecodeUtf8(2069, 90404, 20); }
        public static string TextEntry2070() { return Cache[2070] ?? DecodeUtf8(2070, 90424, 9); }
        public static string TextEntry2071() { return Cache[2071] ?? DecodeUtf8(2071, 90433, 15); }
        /// <summary>
        /// Entries 2072 and 2073 both have length 4 but start at 90448 and 90452, four units apart.
        /// Their ranges touch without sharing a unit, so each decodes its own data.
        /// </summary>
        public static string TextEntry2072() { return Cache[2072] ?? DecodeUtf8(2072, 90448, 4); }
        public static string TextEntry2073() { return Cache[2073] ?? DecodeUtf8(2073, 90452, 4); }
        public static string TextEntry2074() { return Cache[2074] ?? DecodeUtf8(2074, 90456, 20); }
        public static string TextEntry2075() { return Cache[2075] ?? DecodeUtf8(2075, 90476, 12); }
        /// <summary>
        /// A length of 1 is valid and moves the chain forward by a single unit: 90488 + 1 = 90489,
        /// which is where entry 2077 starts.
        /// </summary>
        public static string TextEntry2076() { return Cache[2076] ?? DecodeUtf8(2076, 90488, 1); }
        public static string TextEntry2077() { return Cache[2077] ?? DecodeUtf8(2077, 90489, 12); }
        public static string TextEntry2078() { return Cache[2078] ?? DecodeUtf8(2078, 90501, 12); }
        public static string TextEntry2079() { return Cache[2079] ?? DecodeUtf8(2079, 90513, 2); }
        /// <summary>
        /// Entries 2080 to 2084 all have length 17 but start at 90515, 90532, 90549, 90566 and
        /// 90583, each 17 past the one before. Equal lengths do not mean shared data, and each
        /// entry still has its own Cache slot.
        /// </summary>
        public static string TextEntry2080() { return Cache[2080] ?? DecodeUtf8(2080, 90515, 17); }
        public static string TextEntry2081() { return Cache[2081] ?? DecodeUtf8(2081, 90532, 17); }
        public static string TextEntry2082() { return Cache[2082] ?? DecodeUtf8(2082, 90549, 17); }
        public static string TextEntry2083() { return Cache[2083] ?? DecodeUtf8(2083, 90566, 17); }
        public static string TextEntry2084() { return Cache[2084] ?? DecodeUtf8(2084, 90583, 17); }
        public static string TextEntry2085() { return Cache[2085] ?? DecodeUtf8(2085, 90600, 6); }
        public static string TextEntry2086() { return Cache[2086] ?? DecodeUtf8(2086, 90606, 10); }
        /// <summary>
        /// A length of 3 at 90616 ends at 90619, the exact start of entry 2088. Short and long
        /// entries follow the same offset-plus-length rule.
        /// </summary>
        public static string TextEntry2087() { return Cache[2087] ?? DecodeUtf8(2087, 90616, 3); }
        public static string TextEntry2088() { return Cache[2088] ?? DecodeUtf8(2088, 90619, 5); }
        public static string TextEntry2089() { return Cache[2089] ?? DecodeUtf8(2089, 90624, 11); }
        public static string TextEntry2090() { return Cache[2090] ?? DecodeUtf8(2090, 90635, 4); }
        public static string TextEntry2091() { return Cache[2091] ?? DecodeUtf8(2091, 90639, 11); }
        public static string TextEntry2092() { return Cache[2092] ?? DecodeUtf8(2092, 90650, 11); }
        public static string TextEntry2093() { return Cache[2093] ?? DecodeUtf8(2093, 90661, 10); }
        public static string TextEntry2094() { return Cache[2094] ?? DecodeUtf8(2094, 90671, 14); }
        public static string TextEntry2095() { return Cache[2095] ?? DecodeUtf8(2095, 90685, 19); }
        public static string TextEntry2096() { return Cache[2096] ?? DecodeUtf8(2096, 90704, 14); }
        public static string TextEntry2097() { return Cache[2097] ?? DecodeUtf8(2097, 90718, 12); }
        public static string TextEntry2098() { return Cache[2098] ?? DecodeUtf8(2098, 90730, 6); }
        public static string TextEntry2099() { return Cache[2099] ?? DecodeUtf8(2099, 90736, 12); }
        public static string TextEntry2100() { return Cache[2100] ?? DecodeUtf8(2100, 90748, 15); }
        /// <summary>
        /// Entry 2101 has length 231, the largest so far in the run, and moves the next start from
        /// 90763 to 90994. The accessor still makes one DecodeUtf8 call, whatever the length.
        /// </summary>
        public static string TextEntry2101() { return Cache[2101] ?? DecodeUtf8(2101, 90763, 231); }
        public static string TextEntry2102() { return Cache[2102] ?? DecodeUtf8(2102, 90994, 8); }
        public static string TextEntry2103() { return Cache[2103] ?? DecodeUtf8(2103, 91002, 5); }
        public static string TextEntry2104() { return Cache[2104] ?? DecodeUtf8(2104, 91007, 8); }
        public static string TextEntry2105() { return Cache[2105] ?? DecodeUtf8(2105, 91015, 8); }
        public static string TextEntry2106() { return Cache[2106] ?? DecodeUtf8(2106, 91023, 7); }
        public static string TextEntry2107() { return Cache[2107] ?? DecodeUtf8(2107, 91030, 11); }
        public static string TextEntry2108() { return Cache[2108] ?? DecodeUtf8(2108, 91041, 8); }
        /// <summary>
        /// Entry 2109 starts at 91049 with length 41 and ends at 91090, where entry 2110 begins.
        /// Adjacent entries never overlap, because the start of each one is the end of the one
        /// before.
        /// </summary>
        public static string TextEntry2109() { return Cache[2109] ?? DecodeUtf8(2109, 91049, 41); }
        public static string TextEntry2110() { return Cache[2110] ?? DecodeUtf8(2110, 91090, 5); }
        public static string TextEntry2111() { return Cache[2111] ?? DecodeUtf8(2111, 91095, 15); }
        public static string TextEntry2112() { return Cache[2112] ?? DecodeUtf8(2112, 91110, 20); }
        public static string TextEntry2113() { return Cache[2113] ?? DecodeUtf8(2113, 91130, 31); }
        public static string TextEntry2114() { return Cache[2114] ?? DecodeUtf8(2114, 91161, 11); }
        public static string TextEntry2115() { return Cache[2115] ?? DecodeUtf8(2115, 91172, 14); }
        public static string TextEntry2116() { return Cache[2116] ?? DecodeUtf8(2116, 91186, 33); }
        public static string TextEntry2117() { return Cache[2117] ?? DecodeUtf8(2117, 91219, 20); }
        public static string TextEntry2118() { return Cache[2118] ?? DecodeUtf8(2118, 91239, 36); }
        public static string TextEntry2119() { return Cache[2119] ?? DecodeUtf8(2119, 91275, 41); }
        public static string TextEntry2120() { return Cache[2120] ?? DecodeUtf8(2120, 91316, 27); }
        public static string TextEntry2121() { return Cache[2121] ?? DecodeUtf8(2121, 91343, 28); }
        public static string TextEntry2122() { return Cache[2122] ?? DecodeUtf8(2122, 91371, 36); }
        public static string TextEntry2123() { return Cache[2123] ?? DecodeUtf8(2123, 91407, 19); }
        public static string TextEntry2124() { return Cache[2124] ?? DecodeUtf8(2124, 91426, 6); }
        public static string TextEntry2125() { return Cache[2125] ?? DecodeUtf8(2125, 91432, 4); }
        /// <summary>
        /// Entry 2126 has length 221: 91436 + 221 = 91657, the start of entry 2127. Long entries
        /// are placed in the same single run as short ones, with nothing between them.
        /// </summary>
        public static string TextEntry2126() { return Cache[2126] ?? DecodeUtf8(2126, 91436, 221); }
        public static string TextEntry2127() { return Cache[2127] ?? DecodeUtf8(2127, 91657, 40); }
        public static string TextEntry2128() { return Cache[2128] ?? DecodeUtf8(2128, 91697, 46); }
        public static string TextEntry2129() { return Cache[2129] ?? DecodeUtf8(2129, 91743, 7); }
        public static string TextEntry2130() { return Cache[2130] ?? DecodeUtf8(2130, 91750, 5); }
        public static string TextEntry2131() { return Cache[2131] ?? DecodeUtf8(2131, 91755, 19); }
        public static string TextEntry2132() { return Cache[2132] ?? DecodeUtf8(2132, 91774, 51); }
        public static string TextEntry2133() { return Cache[2133] ?? DecodeUtf8(2133, 91825, 5); }
        /// <summary>
        /// Entry 2134 has length 124, the same as entry 2067, but starts at 91830, so its range
        /// runs to 91954 and shares nothing with entry 2067. Matching lengths in distant entries
        /// are not linked.
        /// </summary>
        public static string TextEntry2134() { return Cache[2134] ?? DecodeUtf8(2134, 91830, 124); }
        public static string TextEntry2135() { return Cache[2135] ?? DecodeUtf8(2135, 91954, 35); }
        public static string TextEntry2136() { return Cache[2136] ?? DecodeUtf8(2136, 91989, 18); }
        public static string TextEntry2137() { return Cache[2137] ?? DecodeUtf8(2137, 92007, 18); }
        public static string TextEntry2138() { return Cache[2138] ?? DecodeUtf8(2138, 92025, 8); }
        public static string TextEntry2139() { return Cache[2139] ?? DecodeUtf8(2139, 92033, 7); }
        public static string TextEntry2140() { return Cache[2140] ?? DecodeUtf8(2140, 92040, 17); }
        public static string TextEntry2141() { return Cache[2141] ?? DecodeUtf8(2141, 92057, 19); }
        public static string TextEntry2142() { return Cache[2142] ?? DecodeUtf8(2142, 92076, 19); }
        public static string TextEntry2143() { return Cache[2143] ?? DecodeUtf8(2143, 92095, 18); }
        public static string TextEntry2144() { return Cache[2144] ?? DecodeUtf8(2144, 92113, 25); }
        public static string TextEntry2145() { return Cache[2145] ?? DecodeUtf8(2145, 92138, 16); }
        public static string TextEntry2146() { return Cache[2146] ?? DecodeUtf8(2146, 92154, 13); }
        public static string TextEntry2147() { return Cache[2147] ?? DecodeUtf8(2147, 92167, 43); }
        public static string TextEntry2148() { return Cache[2148] ?? DecodeUtf8(2148, 92210, 38); }
        public static string TextEntry2149() { return Cache[2149] ?? DecodeUtf8(2149, 92248, 51); }
        public static string TextEntry2150() { return Cache[2150] ?? DecodeUtf8(2150, 92299, 12); }
        public static string TextEntry2151() { return Cache[2151] ?? DecodeUtf8(2151, 92311, 9); }
        public static string TextEntry2152() { return Cache[2152] ?? DecodeUtf8(2152, 92320, 26); }
        public static string TextEntry2153() { return Cache[2153] ?? DecodeUtf8(2153, 92346, 44); }
        public static string TextEntry2154() { return Cache[2154] ?? DecodeUtf8(2154, 92390, 13); }
        public static string TextEntry2155() { return Cache[2155] ?? DecodeUtf8(2155, 92403, 10); }
        public static string TextEntry2156() { return Cache[2156] ?? DecodeUtf8(2156, 92413, 15); }
        public static string TextEntry2157() { return Cache[2157] ?? DecodeUtf8(2157, 92428, 26); }
        /// <summary>
        /// Entries 2158 and 2159 follow each other as 92454 + 12 = 92466 and 92466 + 7 = 92473.
        /// This is how to check any line by hand: add the previous line's offset and length and
        /// compare the sum with this line's offset.
        /// </summary>
        public static string TextEntry2158() { return Cache[2158] ?? DecodeUtf8(2158, 92454, 12); }
        public static string TextEntry2159() { return Cache[2159] ?? DecodeUtf8(2159, 92466, 7); }
        public static string TextEntry2160() { return Cache[2160] ?? DecodeUtf8(2160, 92473, 16); }
        public static string TextEntry2161() { return Cache[2161] ?? DecodeUtf8(2161, 92489, 11); }
        public static string TextEntry2162() { return Cache[2162] ?? DecodeUtf8(2162, 92500, 45); }
        public static string TextEntry2163() { return Cache[2163] ?? DecodeUtf8(2163, 92545, 14); }
        public static string TextEntry2164() { return Cache[2164] ?? DecodeUtf8(2164, 92559, 27); }
        public static string TextEntry2165() { return Cache[2165] ?? DecodeUtf8(2165, 92586, 29); }
        public static string TextEntry2166() { return Cache[2166] ?? DecodeUtf8(2166, 92615, 37); }
        public static string TextEntry2167() { return Cache[2167] ?? DecodeUtf8(2167, 92652, 35); }
        public static string TextEntry2168() { return Cache[2168] ?? DecodeUtf8(2168, 92687, 10); }
        public static string TextEntry2169() { return Cache[2169] ?? DecodeUtf8(2169, 92697, 14); }
        public static string TextEntry2170() { return Cache[2170] ?? DecodeUtf8(2170, 92711, 28); }
        public static string TextEntry2171() { return Cache[2171] ?? DecodeUtf8(2171, 92739, 18); }
        public static string TextEntry2172() { return Cache[2172] ?? DecodeUtf8(2172, 92757, 28); }
        public static string TextEntry2173() { return Cache[2173] ?? DecodeUtf8(2173, 92785, 34); }
        public static string TextEntry2174() { return Cache[2174] ?? DecodeUtf8(2174, 92819, 41); }
        public static string TextEntry2175() { return Cache[2175] ?? DecodeUtf8(2175, 92860, 41); }
        public static string TextEntry2176() { return Cache[2176] ?? DecodeUtf8(2176, 92901, 36); }
        public static string TextEntry2177() { return Cache[2177] ?? DecodeUtf8(2177, 92937, 25); }
        public static string TextEntry2178() { return Cache[2178] ?? DecodeUtf8(2178, 92962, 37); }
        public static string TextEntry2179() { return Cache[2179] ?? DecodeUtf8(2179, 92999, 33); }
        /// <summary>
        /// Entry 2180 has length 74 and starts at 93032, so entry 2181 starts at 93106. Inserting a
        /// new entry between them would need a new number and would push every later offset forward
        /// by the new length.
        /// </summary>
        public static string TextEntry2180() { return Cache[2180] ?? DecodeUtf8(2180, 93032, 74); }
        public static string TextEntry2181() { return Cache[2181] ?? DecodeUtf8(2181, 93106, 35); }
        public static string TextEntry2182() { return Cache[2182] ?? DecodeUtf8(2182, 93141, 49); }
        public static string TextEntry2183() { return Cache[2183] ?? DecodeUtf8(2183, 93190, 37); }
        public static string TextEntry2184() { return Cache[2184] ?? DecodeUtf8(2184, 93227, 30); }
        public static string TextEntry2185() { return Cache[2185] ?? DecodeUtf8(2185, 93257, 32); }
        public static string TextEntry2186() { return Cache[2186] ?? DecodeUtf8(2186, 93289, 17); }
        public static string TextEntry2187() { return Cache[2187] ?? DecodeUtf8(2187, 93306, 17); }
        public static string TextEntry2188() { return Cache[2188] ?? DecodeUtf8(2188, 93323, 26); }
        public static string TextEntry2189() { return Cache[2189] ?? DecodeUtf8(2189, 93349, 42); }
        /// <summary>
        /// Entry 2190 has length 114: 93391 + 114 = 93505, the start of entry 2191. Its Cache slot
        /// is separate from its neighbours', so decoding it does not affect any other entry.
        /// </summary>
        public static string TextEntry2190() { return Cache[2190] ?? DecodeUtf8(2190, 93391, 114); }
        public static string TextEntry2191() { return Cache[2191] ?? DecodeUtf8(2191, 93505, 10); }
        public static string TextEntry2192() { return Cache[2192] ?? DecodeUtf8(2192, 93515, 33); }
        public static string TextEntry2193() { return Cache[2193] ?? DecodeUtf8(2193, 93548, 32); }
        public static string TextEntry2194() { return Cache[2194] ?? DecodeUtf8(2194, 93580, 35); }
        public static string TextEntry2195() { return Cache[2195] ?? DecodeUtf8(2195, 93615, 27); }
        public static string TextEntry2196() { return Cache[2196] ?? DecodeUtf8(2196, 93642, 36); }
        public static string TextEntry2197() { return Cache[2197] ?? DecodeUtf8(2197, 93678, 38); }
        public static string TextEntry2198() { return Cache[2198] ?? DecodeUtf8(2198, 93716, 42); }
        public static string TextEntry2199() { return Cache[2199] ?? DecodeUtf8(2199, 93758, 59); }
        public static string TextEntry2200() { return Cache[2200] ?? DecodeUtf8(2200, 93817, 28); }
        public static string TextEntry2201() { return Cache[2201] ?? DecodeUtf8(2201, 93845, 28); }
        public static string TextEntry2202() { return Cache[2202] ?? DecodeUtf8(2202, 93873, 14); }
        public static string TextEntry2203() { return Cache[2203] ?? DecodeUtf8(2203, 93887, 22); }
        /// <summary>
        /// Entry 2204 has length 85 at 93909 and ends at 93994, where entry 2205 begins.
        /// </summary>
        public static string TextEntry2204() { return Cache[2204] ?? DecodeUtf8(2204, 93909, 85); }
        public static string TextEntry2205() { return Cache[2205] ?? DecodeUtf8(2205, 93994, 44); }
        public static string TextEntry2206() { return Cache[2206] ?? DecodeUtf8(2206, 94038, 63); }
        public static string TextEntry2207() { return Cache[2207] ?? DecodeUtf8(2207, 94101, 111); }
        public static string TextEntry2208() { return Cache[2208] ?? DecodeUtf8(2208, 94212, 10); }
        public static string TextEntry2209() { return Cache[2209] ?? DecodeUtf8(2209, 94222, 5); }
        public static string TextEntry2210() { return Cache[2210] ?? DecodeUtf8(2210, 94227, 72); }
        public static string TextEntry2211() { return Cache[2211] ?? DecodeUtf8(2211, 94299, 59); }
        /// <summary>
        /// Entry 2212 has length 171: 94358 + 171 = 94529, the start of entry 2213.
        /// </summary>
        public static string TextEntry2212() { return Cache[2212] ?? DecodeUtf8(2212, 94358, 171); }
        public static string TextEntry2213() { return Cache[2213] ?? DecodeUtf8(2213, 94529, 10); }
        public static string TextEntry2214() { return Cache[2214] ?? DecodeUtf8(2214, 94539, 108); }
        public static string TextEntry2215() { return Cache[2215] ?? DecodeUtf8(2215, 94647, 31); }
        public static string TextEntry2216() { return Cache[2216] ?? DecodeUtf8(2216, 94678, 46); }
        public static string TextEntry2217() { return Cache[2217] ?? DecodeUtf8(2217, 94724, 22); }
        public static string TextEntry2218() { return Cache[2218] ?? DecodeUtf8(2218, 94746, 19); }
        public static string TextEntry2219() { return Cache[2219] ?? DecodeUtf8(2219, 94765, 20); }
        public static string TextEntry2220() { return Cache[2220] ?? DecodeUtf8(2220, 94785, 37); }
        public static string TextEntry2221() { return Cache[2221] ?? DecodeUtf8(2221, 94822, 22); }
        /// <summary>
        /// Length 2 at 94844 ends at 94846, the start of entry 2223.
        /// </summary>
        public static string TextEntry2222() { return Cache[2222] ?? DecodeUtf8(2222, 94844, 2); }
        public static string TextEntry2223() { return Cache[2223] ?? DecodeUtf8(2223, 94846, 8); }
        public static string TextEntry2224() { return Cache[2224] ?? DecodeUtf8(2224, 94854, 9); }
        public static string TextEntry2225() { return Cache[2225] ?? DecodeUtf8(2225, 94863, 50); }
        public static string TextEntry2226() { return Cache[2226] ?? DecodeUtf8(2226, 94913, 10); }
        public static string TextEntry2227() { return Cache[2227] ?? DecodeUtf8(2227, 94923, 7); }
        public static string TextEntry2228() { return Cache[2228] ?? DecodeUtf8(2228, 94930, 13); }
        public static string TextEntry2229() { return Cache[2229] ?? DecodeUtf8(2229, 94943, 17); }
        public static string TextEntry2230() { return Cache[2230] ?? DecodeUtf8(2230, 94960, 16); }
        public static string TextEntry2231() { return Cache[2231] ?? DecodeUtf8(2231, 94976, 11); }
        public static string TextEntry2232() { return Cache[2232] ?? DecodeUtf8(2232, 94987, 26); }
        /// <summary>
        /// Entries 2233 to 2236 alternate longer and shorter lengths of 76, 56, 78 and 56. Their
        /// starts are 95013, 95089, 95145 and 95223, each found by adding the previous length to
        /// the previous start.
        /// </summary>
        public static string TextEntry2233() { return Cache[2233] ?? DecodeUtf8(2233, 95013, 76); }
        public static string TextEntry2234() { return Cache[2234] ?? DecodeUtf8(2234, 95089, 56); }
        public static string TextEntry2235() { return Cache[2235] ?? DecodeUtf8(2235, 95145, 78); }
        public static string TextEntry2236() { return Cache[2236] ?? DecodeUtf8(2236, 95223, 56); }
        public static string TextEntry2237() { return Cache[2237] ?? DecodeUtf8(2237, 95279, 6); }
        public static string TextEntry2238() { return Cache[2238] ?? DecodeUtf8(2238, 95285, 7); }
        /// <summary>
        /// Entry 2239 has length 161 and moves the run from 95292 to 95453.
        /// </summary>
        public static string TextEntry2239() { return Cache[2239] ?? DecodeUtf8(2239, 95292, 161); }
        public static string TextEntry2240() { return Cache[2240] ?? DecodeUtf8(2240, 95453, 43); }
        public static string TextEntry2241() { return Cache[2241] ?? DecodeUtf8(2241, 95496, 101); }
        public static string TextEntry2242() { return Cache[2242] ?? DecodeUtf8(2242, 95597, 49); }
        public static string TextEntry2243() { return Cache[2243] ?? DecodeUtf8(2243, 95646, 74); }
        public static string TextEntry2244() { return Cache[2244] ?? DecodeUtf8(2244, 95720, 148); }
        public static string TextEntry2245() { return Cache[2245] ?? DecodeUtf8(2245, 95868, 11); }
        public static string TextEntry2246() { return Cache[2246] ?? DecodeUtf8(2246, 95879, 34); }
        public static string TextEntry2247() { return Cache[2247] ?? DecodeUtf8(2247, 95913, 40); }
        /// <summary>
        /// Entry 2248 has length 174: 95953 + 174 = 96127, the start of entry 2249.
        /// </summary>
        public static string TextEntry2248() { return Cache[2248] ?? DecodeUtf8(2248, 95953, 174); }
        public static string TextEntry2249() { return Cache[2249] ?? DecodeUtf8(2249, 96127, 60); }
        public static string TextEntry2250() { return Cache[2250] ?? DecodeUtf8(2250, 96187, 30); }
        public static string TextEntry2251() { return Cache[2251] ?? DecodeUtf8(2251, 96217, 60); }
        public static string TextEntry2252() { return Cache[2252] ?? DecodeUtf8(2252, 96277, 57); }
        public static string TextEntry2253() { return Cache[2253] ?? DecodeUtf8(2253, 96334, 10); }
        public static string TextEntry2254() { return Cache[2254] ?? DecodeUtf8(2254, 96344, 51); }
        public static string TextEntry2255() { return Cache[2255] ?? DecodeUtf8(2255, 96395, 57); }
        public static string TextEntry2256() { return Cache[2256] ?? DecodeUtf8(2256, 96452, 84); }
        public static string TextEntry2257() { return Cache[2257] ?? DecodeUtf8(2257, 96536, 26); }
        public static string TextEntry2258() { return Cache[2258] ?? DecodeUtf8(2258, 96562, 21); }
        public static string TextEntry2259() { return Cache[2259] ?? DecodeUtf8(2259, 96583, 70); }
        public static string TextEntry2260() { return Cache[2260] ?? DecodeUtf8(2260, 96653, 32); }
        public static string TextEntry2261() { return Cache[2261] ?? DecodeUtf8(2261, 96685, 17); }
        public static string TextEntry2262() { return Cache[2262] ?? DecodeUtf8(2262, 96702, 34); }
        public static string TextEntry2263() { return Cache[2263] ?? DecodeUtf8(2263, 96736, 2); }
        public static string TextEntry2264() { return Cache[2264] ?? DecodeUtf8(2264, 96738, 75); }
        /// <summary>
        /// Entries 2265 and 2266 both have length 45 and start 45 units apart, at 96813 and 96858.
        /// They decode separate ranges and are cached in separate slots.
        /// </summary>
        public static string TextEntry2265() { return Cache[2265] ?? DecodeUtf8(2265, 96813, 45); }
        public static string TextEntry2266() { return Cache[2266] ?? DecodeUtf8(2266, 96858, 45); }
        public static string TextEntry2267() { return Cache[2267] ?? DecodeUtf8(2267, 96903, 4); }
        public static string TextEntry2268() { return Cache[2268] ?? DecodeUtf8(2268, 96907, 32); }
        public static string TextEntry2269() { return Cache[2269] ?? DecodeUtf8(2269, 96939, 34); }
        public static string TextEntry2270() { return Cache[2270] ?? DecodeUtf8(2270, 96973, 37); }
        public static string TextEntry2271() { return Cache[2271] ?? DecodeUtf8(2271, 97010, 33); }
        public static string TextEntry2272() { return Cache[2272] ?? DecodeUtf8(2272, 97043, 32); }
        /// <summary>
        /// Entry 2273 has length 318, starting at 97075 and ending at 97393, where entry 2274
        /// starts.
        /// </summary>
        public static string TextEntry2273() { return Cache[2273] ?? DecodeUtf8(2273, 97075, 318); }
        public static string TextEntry2274() { return Cache[2274] ?? DecodeUtf8(2274, 97393, 28); }
        /// <summary>
        /// Entry 2275 has length 202 at 97421, which puts entry 2276 at 97623.
        /// </summary>
        public static string TextEntry2275() { return Cache[2275] ?? DecodeUtf8(2275, 97421, 202); }
        public static string TextEntry2276() { return Cache[2276] ?? DecodeUtf8(2276, 97623, 41); }
        public static string TextEntry2277() { return Cache[2277] ?? DecodeUtf8(2277, 97664, 56); }
        public static string TextEntry2278() { return Cache[2278] ?? DecodeUtf8(2278, 97720, 35); }
        public static string TextEntry2279() { return Cache[2279] ?? DecodeUtf8(2279, 97755, 87); }
        public static string TextEntry2280() { return Cache[2280] ?? DecodeUtf8(2280, 97842, 30); }
        /// <summary>
        /// Entry 2281 has length 1 and starts at 97842 + 30 = 97872, right after entry 2280. It
        /// ends at 97873, the start of entry 2282.
        /// </summary>
        public static string TextEntry2281() { return Cache[2281] ?? DecodeUtf8(2281, 97872, 1); }
        public static string TextEntry2282() { return Cache[2282] ?? DecodeUtf8(2282, 97873, 241); }
        /// <summary>
        /// Entry 2283 has length 707: 98114 + 707 = 98821, where entry 2284 starts.
        /// </summary>
        public static string TextEntry2283() { return Cache[2283] ?? DecodeUtf8(2283, 98114, 707); }
        /// <summary>
        /// Entry 2284 has the largest length in this block, 816, so the run moves from 98821 to
        /// 99637. Even the final end offset of 103753 fits easily in a 32-bit int literal.
        /// </summary>
        public static string TextEntry2284() { return Cache[2284] ?? DecodeUtf8(2284, 98821, 816); }
        public static string TextEntry2285() { return Cache[2285] ?? DecodeUtf8(2285, 99637, 250); }
        public static string TextEntry2286() { return Cache[2286] ?? DecodeUtf8(2286, 99887, 12); }
        public static string TextEntry2287() { return Cache[2287] ?? DecodeUtf8(2287, 99899, 34); }
        public static string TextEntry2288() { return Cache[2288] ?? DecodeUtf8(2288, 99933, 9); }
        public static string TextEntry2289() { return Cache[2289] ?? DecodeUtf8(2289, 99942, 20); }
        public static string TextEntry2290() { return Cache[2290] ?? DecodeUtf8(2290, 99962, 12); }
        public static string TextEntry2291() { return Cache[2291] ?? DecodeUtf8(2291, 99974, 28); }
        /// <summary>
        /// The offsets reach six digits here: 99974 + 28 = 100002 from entry 2291. The chaining
        /// rule is unchanged.
        /// </summary>
        public static string TextEntry2292() { return Cache[2292] ?? DecodeUtf8(2292, 100002, 9); }
        public static string TextEntry2293() { return Cache[2293] ?? DecodeUtf8(2293, 100011, 10); }
        public static string TextEntry2294() { return Cache[2294] ?? DecodeUtf8(2294, 100021, 17); }
        public static string TextEntry2295() { return Cache[2295] ?? DecodeUtf8(2295, 100038, 33); }
        public static string TextEntry2296() { return Cache[2296] ?? DecodeUtf8(2296, 100071, 35); }
        public static string TextEntry2297() { return Cache[2297] ?? DecodeUtf8(2297, 100106, 24); }
        public static string TextEntry2298() { return Cache[2298] ?? DecodeUtf8(2298, 100130, 24); }
        public static string TextEntry2299() { return Cache[2299] ?? DecodeUtf8(2299, 100154, 25); }
        public static string TextEntry2300() { return Cache[2300] ?? DecodeUtf8(2300, 100179, 4); }
        public static string TextEntry2301() { return Cache[2301] ?? DecodeUtf8(2301, 100183, 31); }
        /// <summary>
        /// Entry 2302 has length 1, so entry 2303 starts at 100214 + 1 = 100215.
        /// </summary>
        public static string TextEntry2302() { return Cache[2302] ?? DecodeUtf8(2302, 100214, 1); }
        public static string TextEntry2303() { return Cache[2303] ?? DecodeUtf8(2303, 100215, 4); }
        public static string TextEntry2304() { return Cache[2304] ?? DecodeUtf8(2304, 100219, 38); }
        public static string TextEntry2305() { return Cache[2305] ?? DecodeUtf8(2305, 100257, 15); }
        public static string TextEntry2306() { return Cache[2306] ?? DecodeUtf8(2306, 100272, 30); }
        public static string TextEntry2307() { return Cache[2307] ?? DecodeUtf8(2307, 100302, 29); }
        /// <summary>
        /// Entry 2308 has length 95 at 100331 and ends at 100426, the start of entry 2309.
        /// </summary>
        public static string TextEntry2308() { return Cache[2308] ?? DecodeUtf8(2308, 100331, 95); }
        public static string TextEntry2309() { return Cache[2309] ?? DecodeUtf8(2309, 100426, 24); }
        public static string TextEntry2310() { return Cache[2310] ?? DecodeUtf8(2310, 100450, 17); }
        public static string TextEntry2311() { return Cache[2311] ?? DecodeUtf8(2311, 100467, 53); }
        public static string TextEntry2312() { return Cache[2312] ?? DecodeUtf8(2312, 100520, 60); }
        public static string TextEntry2313() { return Cache[2313] ?? DecodeUtf8(2313, 100580, 51); }
        public static string TextEntry2314() { return Cache[2314] ?? DecodeUtf8(2314, 100631, 9); }
        public static string TextEntry2315() { return Cache[2315] ?? DecodeUtf8(2315, 100640, 33); }
        public static string TextEntry2316() { return Cache[2316] ?? DecodeUtf8(2316, 100673, 31); }
        public static string TextEntry2317() { return Cache[2317] ?? DecodeUtf8(2317, 100704, 76); }
        public static string TextEntry2318() { return Cache[2318] ?? DecodeUtf8(2318, 100780, 47); }
        /// <summary>
        /// Entry 2319 has length 110, giving 100827 + 110 = 100937, followed by entry 2320 with
        /// length 3, which ends at 100940.
        /// </summary>
        public static string TextEntry2319() { return Cache[2319] ?? DecodeUtf8(2319, 100827, 110); }
        public static string TextEntry2320() { return Cache[2320] ?? DecodeUtf8(2320, 100937, 3); }
        public static string TextEntry2321() { return Cache[2321] ?? DecodeUtf8(2321, 100940, 91); }
        /// <summary>
        /// Entry 2322 has length 149 and moves the run from 101031 to 101180.
        /// </summary>
        public static string TextEntry2322() { return Cache[2322] ?? DecodeUtf8(2322, 101031, 149); }
        public static string TextEntry2323() { return Cache[2323] ?? DecodeUtf8(2323, 101180, 18); }
        public static string TextEntry2324() { return Cache[2324] ?? DecodeUtf8(2324, 101198, 18); }
        public static string TextEntry2325() { return Cache[2325] ?? DecodeUtf8(2325, 101216, 22); }
        public static string TextEntry2326() { return Cache[2326] ?? DecodeUtf8(2326, 101238, 17); }
        public static string TextEntry2327() { return Cache[2327] ?? DecodeUtf8(2327, 101255, 16); }
        public static string TextEntry2328() { return Cache[2328] ?? DecodeUtf8(2328, 101271, 23); }
        public static string TextEntry2329() { return Cache[2329] ?? DecodeUtf8(2329, 101294, 25); }
        public static string TextEntry2330() { return Cache[2330] ?? DecodeUtf8(2330, 101319, 43); }
        public static string TextEntry2331() { return Cache[2331] ?? DecodeUtf8(2331, 101362, 53); }
        public static string TextEntry2332() { return Cache[2332] ?? DecodeUtf8(2332, 101415, 28); }
        public static string TextEntry2333() { return Cache[2333] ?? DecodeUtf8(2333, 101443, 13); }
        public static string TextEntry2334() { return Cache[2334] ?? DecodeUtf8(2334, 101456, 12); }
        public static string TextEntry2335() { return Cache[2335] ?? DecodeUtf8(2335, 101468, 13); }
        public static string TextEntry2336() { return Cache[2336] ?? DecodeUtf8(2336, 101481, 12); }
        public static string TextEntry2337() { return Cache[2337] ?? DecodeUtf8(2337, 101493, 48); }
        /// <summary>
        /// Entry 2338 has length 66 at 101541 and ends at 101607, the start of entry 2339.
        /// </summary>
        public static string TextEntry2338() { return Cache[2338] ?? DecodeUtf8(2338, 101541, 66); }
        public static string TextEntry2339() { return Cache[2339] ?? DecodeUtf8(2339, 101607, 17); }
        public static string TextEntry2340() { return Cache[2340] ?? DecodeUtf8(2340, 101624, 18); }
        public static string TextEntry2341() { return Cache[2341] ?? DecodeUtf8(2341, 101642, 17); }
        public static string TextEntry2342() { return Cache[2342] ?? DecodeUtf8(2342, 101659, 17); }
        public static string TextEntry2343() { return Cache[2343] ?? DecodeUtf8(2343, 101676, 16); }
        public static string TextEntry2344() { return Cache[2344] ?? DecodeUtf8(2344, 101692, 22); }
        public static string TextEntry2345() { return Cache[2345] ?? DecodeUtf8(2345, 101714, 21); }
        public static string TextEntry2346() { return Cache[2346] ?? DecodeUtf8(2346, 101735, 52); }
        /// <summary>
        /// Entry 2347 has length 84: 101787 + 84 = 101871, the start of entry 2348.
        /// </summary>
        public static string TextEntry2347() { return Cache[2347] ?? DecodeUtf8(2347, 101787, 84); }
        public static string TextEntry2348() { return Cache[2348] ?? DecodeUtf8(2348, 101871, 22); }
        public static string TextEntry2349() { return Cache[2349] ?? DecodeUtf8(2349, 101893, 52); }
        public static string TextEntry2350() { return Cache[2350] ?? DecodeUtf8(2350, 101945, 23); }
        public static string TextEntry2351() { return Cache[2351] ?? DecodeUtf8(2351, 101968, 28); }
        public static string TextEntry2352() { return Cache[2352] ?? DecodeUtf8(2352, 101996, 19); }
        public static string TextEntry2353() { return Cache[2353] ?? DecodeUtf8(2353, 102015, 16); }
        public static string TextEntry2354() { return Cache[2354] ?? DecodeUtf8(2354, 102031, 10); }
        public static string TextEntry2355() { return Cache[2355] ?? DecodeUtf8(2355, 102041, 7); }
        public static string TextEntry2356() { return Cache[2356] ?? DecodeUtf8(2356, 102048, 15); }
        public static string TextEntry2357() { return Cache[2357] ?? DecodeUtf8(2357, 102063, 12); }
        public static string TextEntry2358() { return Cache[2358] ?? DecodeUtf8(2358, 102075, 15); }
        public static string TextEntry2359() { return Cache[2359] ?? DecodeUtf8(2359, 102090, 12); }
        public static string TextEntry2360() { return Cache[2360] ?? DecodeUtf8(2360, 102102, 27); }
        public static string TextEntry2361() { return Cache[2361] ?? DecodeUtf8(2361, 102129, 18); }
        public static string TextEntry2362() { return Cache[2362] ?? DecodeUtf8(2362, 102147, 13); }
        public static string TextEntry2363() { return Cache[2363] ?? DecodeUtf8(2363, 102160, 17); }
        public static string TextEntry2364() { return Cache[2364] ?? DecodeUtf8(2364, 102177, 12); }
        public static string TextEntry2365() { return Cache[2365] ?? DecodeUtf8(2365, 102189, 20); }
        public static string TextEntry2366() { return Cache[2366] ?? DecodeUtf8(2366, 102209, 15); }
        public static string TextEntry2367() { return Cache[2367] ?? DecodeUtf8(2367, 102224, 29); }
        public static string TextEntry2368() { return Cache[2368] ?? DecodeUtf8(2368, 102253, 24); }
        public static string TextEntry2369() { return Cache[2369] ?? DecodeUtf8(2369, 102277, 17); }
        public static string TextEntry2370() { return Cache[2370] ?? DecodeUtf8(2370, 102294, 17); }
        public static string TextEntry2371() { return Cache[2371] ?? DecodeUtf8(2371, 102311, 28); }
        public static string TextEntry2372() { return Cache[2372] ?? DecodeUtf8(2372, 102339, 32); }
        public static string TextEntry2373() { return Cache[2373] ?? DecodeUtf8(2373, 102371, 18); }
        public static string TextEntry2374() { return Cache[2374] ?? DecodeUtf8(2374, 102389, 33); }
        public static string TextEntry2375() { return Cache[2375] ?? DecodeUtf8(2375, 102422, 29); }
        /// <summary>
        /// Entry 2376 has length 4 at 102451, and entry 2377 follows at 102455.
        /// </summary>
        public static string TextEntry2376() { return Cache[2376] ?? DecodeUtf8(2376, 102451, 4); }
        public static string TextEntry2377() { return Cache[2377] ?? DecodeUtf8(2377, 102455, 22); }
        public static string TextEntry2378() { return Cache[2378] ?? DecodeUtf8(2378, 102477, 19); }
        public static string TextEntry2379() { return Cache[2379] ?? DecodeUtf8(2379, 102496, 15); }
        public static string TextEntry2380() { return Cache[2380] ?? DecodeUtf8(2380, 102511, 12); }
        public static string TextEntry2381() { return Cache[2381] ?? DecodeUtf8(2381, 102523, 53); }
        public static string TextEntry2382() { return Cache[2382] ?? DecodeUtf8(2382, 102576, 40); }
        public static string TextEntry2383() { return Cache[2383] ?? DecodeUtf8(2383, 102616, 39); }
        public static string TextEntry2384() { return Cache[2384] ?? DecodeUtf8(2384, 102655, 46); }
        public static string TextEntry2385() { return Cache[2385] ?? DecodeUtf8(2385, 102701, 37); }
        public static string TextEntry2386() { return Cache[2386] ?? DecodeUtf8(2386, 102738, 16); }
        public static string TextEntry2387() { return Cache[2387] ?? DecodeUtf8(2387, 102754, 13); }
        public static string TextEntry2388() { return Cache[2388] ?? DecodeUtf8(2388, 102767, 18); }
        public static string TextEntry2389() { return Cache[2389] ?? DecodeUtf8(2389, 102785, 15); }
        public static string TextEntry2390() { return Cache[2390] ?? DecodeUtf8(2390, 102800, 24); }
        public static string TextEntry2391() { return Cache[2391] ?? DecodeUtf8(2391, 102824, 15); }
        public static string TextEntry2392() { return Cache[2392] ?? DecodeUtf8(2392, 102839, 34); }
        public static string TextEntry2393() { return Cache[2393] ?? DecodeUtf8(2393, 102873, 46); }
        /// <summary>
        /// Entry 2394 has length 436, the third largest in the block, and moves the run from 102919
        /// to 103355.
        /// </summary>
        public static string TextEntry2394() { return Cache[2394] ?? DecodeUtf8(2394, 102919, 436); }
        public static string TextEntry2395() { return Cache[2395] ?? DecodeUtf8(2395, 103355, 72); }
        public static string TextEntry2396() { return Cache[2396] ?? DecodeUtf8(2396, 103427, 43); }
        public static string TextEntry2397() { return Cache[2397] ?? DecodeUtf8(2397, 103470, 85); }
        /// <summary>
        /// Length 2 at 103555 ends at 103557, the start of entry 2399.
        /// </summary>
        public static string TextEntry2398() { return Cache[2398] ?? DecodeUtf8(2398, 103555, 2); }
        public static string TextEntry2399() { return Cache[2399] ?? DecodeUtf8(2399, 103557, 45); }
        public static string TextEntry2400() { return Cache[2400] ?? DecodeUtf8(2400, 103602, 54); }
        public static string TextEntry2401() { return Cache[2401] ?? DecodeUtf8(2401, 103656, 64); }
        /// <summary>
        /// Entry 2402 is the last entry here and ends at 103720 + 33 = 103753. Any entry added
        /// after it keeps the chain unbroken only if it starts at 103753. Cache must have a slot
        /// for every number up to 2402.
        /// </summary>
        public static string TextEntry2402() { return Cache[2402] ?? DecodeUtf8(2402, 103720, 33); }
    }
}
