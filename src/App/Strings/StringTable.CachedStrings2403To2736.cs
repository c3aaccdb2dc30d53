/*
 * Maps the numbers 2403 to 2736 to their text. Each accessor reads Cache at its own number and
 * returns that value unless it is null; when it is null, the accessor calls DecodeUtf8 with the
 * same number, a start offset and a length. The spans sit end to end with no gaps: each start is
 * the previous start plus the previous length, and together they cover offsets 103753 up to
 * 114733. No accessor depends on another having run first, so callers may use them in any order.
 */
namespace App.Strings {
internal partial class StringTable {
/// <summary>
/// The ?? operator calls DecodeUtf8 only when Cache[2403] is null, so a filled slot costs a single
/// lookup. This method never writes to Cache itself. Later calls skip decoding only if DecodeUtf8
/// stores the string it returns.
/// </summary>
public static string GetCachedString2403() {
// The arguments are the slot number, the start offset and the length. This span is 24 long, so it
// ends at 103753 + 24 = 103777, which is exactly where 2404 begins.
return Cache[2403] ?? DecodeUtf8(2403, 103753, 24);}
public static string GetCachedString2404() {
// 103777 + 46 = 103823, the start of 2405. Changing any length moves every later start by the same
// amount. For example, if this length went from 46 to 50, 2405 would have to start at 103827 and
// every start after it would shift by 4.
return Cache[2404] ?? DecodeUtf8(2404, 103777, 46);}
public static string GetCachedString2405() {
// Checking the slot and decoding are two separate steps, not one atomic operation. Two threads
// that both find Cache[2405] null will both call DecodeUtf8, and each returns the result of its
// own call.
return Cache[2405] ?? DecodeUtf8(2405, 103823, 21);}
public static string GetCachedString2406() {
// A 5-unit span from 103844 ends at 103849, where 2407 starts. Short and long spans follow the
// same rule: only the length decides how far the next start moves.
return Cache[2406] ?? DecodeUtf8(2406, 103844, 5);}
/// <summary>
/// Each accessor is public, but because the class is internal it can be reached only from its own
/// assembly, or from one that has been granted access to its internals.
/// </summary>
public static string GetCachedString2407() {
return Cache[2407] ?? DecodeUtf8(2407, 103849, 21);}
public static string GetCachedString2408() {
return Cache[2408] ?? DecodeUtf8(2408, 103870, 16);}
public static string GetCachedString2409() {
// The method number, the Cache index and the first argument must all be the same value, here 2409.
// If the first argument named a different number, this method would still read Cache[2409] while
// DecodeUtf8 received the other number.
return Cache[2409] ?? DecodeUtf8(2409, 103886, 21);}
public static string GetCachedString2410() {
return Cache[2410] ?? DecodeUtf8(2410, 103907, 15);}
public static string GetCachedString2411() {
// 103922 + 20 = 103942 for 2412. Every start in this block can be checked the same way, by adding
// up the lengths of all earlier entries from 103753.
return Cache[2411] ?? DecodeUtf8(2411, 103922, 20);}
public static string GetCachedString2412() {
return Cache[2412] ?? DecodeUtf8(2412, 103942, 16);}
public static string GetCachedString2413() {
return Cache[2413] ?? DecodeUtf8(2413, 103958, 28);}
public static string GetCachedString2414() {
return Cache[2414] ?? DecodeUtf8(2414, 103986, 15);}
public static string GetCachedString2415() {
return Cache[2415] ?? DecodeUtf8(2415, 104001, 27);}
public static string GetCachedString2416() {
return Cache[2416] ?? DecodeUtf8(2416, 104028, 18);}
public static string GetCachedString2417() {
// 2417, 2418 and 2419 are each 11 long, yet each has its own start: 104046, 104057 and 104068.
// Equal lengths never let two entries share a span.
return Cache[2417] ?? DecodeUtf8(2417, 104046, 11);}
public static string GetCachedString2418() {
return Cache[2418] ?? DecodeUtf8(2418, 104057, 11);}
public static string GetCachedString2419() {
return Cache[2419] ?? DecodeUtf8(2419, 104068, 11);}
public static string GetCachedString2420() {
return Cache[2420] ?? DecodeUtf8(2420, 104079, 16);}
public static string GetCachedString2421() {
// Nothing here checks the span. The offset and length are literals passed straight through, so any
// range check belongs to DecodeUtf8. Since no accessor catches anything, an exception from
// DecodeUtf8 reaches the caller unchanged.
return Cache[2421] ?? DecodeUtf8(2421, 104095, 28);}
public static string GetCachedString2422() {
return Cache[2422] ?? DecodeUtf8(2422, 104123, 26);}
public static string GetCachedString2423() {
return Cache[2423] ?? DecodeUtf8(2423, 104149, 24);}
public static string GetCachedString2424() {
return Cache[2424] ?? DecodeUtf8(2424, 104173, 27);}
public static string GetCachedString2425() {
return Cache[2425] ?? DecodeUtf8(2425, 104200, 19);}
public static string GetCachedString2426() {
return Cache[2426] ?? DecodeUtf8(2426, 104219, 20);}
public static string GetCachedString2427() {
return Cache[2427] ?? DecodeUtf8(2427, 104239, 19);}
public static string GetCachedString2428() {
return Cache[2428] ?? DecodeUtf8(2428, 104258, 20);}
public static string GetCachedString2429() {
return Cache[2429] ?? DecodeUtf8(2429, 104278, 18);}
public static string GetCachedString2430() {
return Cache[2430] ?? DecodeUtf8(2430, 104296, 19);}
public static string GetCachedString2431() {
return Cache[2431] ?? DecodeUtf8(2431, 104315, 24);}
public static string GetCachedString2432() {
// This span is 72 long, three times the 24 of 2431. 104339 + 72 = 104411, where the 4-unit span of
// 2433 starts.
return Cache[2432] ?? DecodeUtf8(2432, 104339, 72);}
public static string GetCachedString2433() {
return Cache[2433] ?? DecodeUtf8(2433, 104411, 4);}
public static string GetCachedString2434() {
return Cache[2434] ?? DecodeUtf8(2434, 104415, 41);}
public static string GetCachedString2435() {
return Cache[2435] ?? DecodeUtf8(2435, 104456, 46);}
public static string GetCachedString2436() {
return Cache[2436] ?? DecodeUtf8(2436, 104502, 4);}
public static string GetCachedString2437() {
return Cache[2437] ?? DecodeUtf8(2437, 104506, 5);}
public static string GetCachedString2438() {
// A span of length 1 is handled like any other. 2438 covers only offset 104511, 2439 only 104512,
// and 2440 resumes at 104513.
return Cache[2438] ?? DecodeUtf8(2438, 104511, 1);}
public static string GetCachedString2439() {
return Cache[2439] ?? DecodeUtf8(2439, 104512, 1);}
public static string GetCachedString2440() {
return Cache[2440] ?? DecodeUtf8(2440, 104513, 8);}
public static string GetCachedString2441() {
return Cache[2441] ?? DecodeUtf8(2441, 104521, 15);}
public static string GetCachedString2442() {
return Cache[2442] ?? DecodeUtf8(2442, 104536, 8);}
public static string GetCachedString2443() {
return Cache[2443] ?? DecodeUtf8(2443, 104544, 5);}
public static string GetCachedString2444() {
return Cache[2444] ?? DecodeUtf8(2444, 104549, 8);}
public static string GetCachedString2445() {
return Cache[2445] ?? DecodeUtf8(2445, 104557, 10);}
public static string GetCachedString2446() {
return Cache[2446] ?? DecodeUtf8(2446, 104567, 7);}
public static string GetCachedString2447() {
// 104574 + 29 = 104603, the start of 2448. A wrong start would not fail at this line; it would
// only make DecodeUtf8 read from a different place in the data.
return Cache[2447] ?? DecodeUtf8(2447, 104574, 29);}
public static string GetCachedString2448() {
return Cache[2448] ?? DecodeUtf8(2448, 104603, 18);}
public static string GetCachedString2449() {
return Cache[2449] ?? DecodeUtf8(2449, 104621, 5);}
public static string GetCachedString2450() {
return Cache[2450] ?? DecodeUtf8(2450, 104626, 24);}
public static string GetCachedString2451() {
return Cache[2451] ?? DecodeUtf8(2451, 104650, 34);}
public static string GetCachedString2452() {
return Cache[2452] ?? DecodeUtf8(2452, 104684, 24);}
public static string GetCachedString2453() {
return Cache[2453] ?? DecodeUtf8(2453, 104708, 25);}
public static string GetCachedString2454() {
return Cache[2454] ?? DecodeUtf8(2454, 104733, 9);}
public static string GetCachedString2455() {
return Cache[2455] ?? DecodeUtf8(2455, 104742, 9);}
public static string GetCachedString2456() {
return Cache[2456] ?? DecodeUtf8(2456, 104751, 14);}
public static string GetCachedString2457() {
return Cache[2457] ?? DecodeUtf8(2457, 104765, 5);}
public static string GetCachedString2458() {
// A 2-unit span at 104770 ends at 104772, the start of 2459.
return Cache[2458] ?? DecodeUtf8(2458, 104770, 2);}
public static string GetCachedString2459() {
return Cache[2459] ?? DecodeUtf8(2459, 104772, 29);}
public static string GetCachedString2460() {
return Cache[2460] ?? DecodeUtf8(2460, 104801, 7);}
public static string GetCachedString2461() {
return Cache[2461] ?? DecodeUtf8(2461, 104808, 3);}
public static string GetCachedString2462() {
return Cache[2462] ?? DecodeUtf8(2462, 104811, 4);}
public static string GetCachedString2463() {
return Cache[2463] ?? DecodeUtf8(2463, 104815, 6);}
public static string GetCachedString2464() {
return Cache[2464] ?? DecodeUtf8(2464, 104821, 7);}
public static string GetCachedString2465() {
return Cache[2465] ?? DecodeUtf8(2465, 104828, 5);}
public static string GetCachedString2466() {
return Cache[2466] ?? DecodeUtf8(2466, 104833, 5);}
public static string GetCachedString2467() {
return Cache[2467] ?? DecodeUtf8(2467, 104838, 4);}
public static string GetCachedString2468() {
return Cache[2468] ?? DecodeUtf8(2468, 104842, 5);}
public static string GetCachedString2469() {
return Cache[2469] ?? DecodeUtf8(2469, 104847, 5);}
public static string GetCachedString2470() {
// 104852 + 10 = 104862 for 2471, which is followed by a run of spans between 4 and 9 long.
return Cache[2470] ?? DecodeUtf8(2470, 104852, 10);}
public static string GetCachedString2471() {
return Cache[2471] ?? DecodeUtf8(2471, 104862, 5);}
public static string GetCachedString2472() {
return Cache[2472] ?? DecodeUtf8(2472, 104867, 4);}
public static string GetCachedString2473() {
return Cache[2473] ?? DecodeUtf8(2473, 104871, 9);}
public static string GetCachedString2474() {
return Cache[2474] ?? DecodeUtf8(2474, 104880, 6);}
public static string GetCachedString2475() {
return Cache[2475] ?? DecodeUtf8(2475, 104886, 5);}
public static string GetCachedString2476() {
return Cache[2476] ?? DecodeUtf8(2476, 104891, 4);}
public static string GetCachedString2477() {
return Cache[2477] ?? DecodeUtf8(2477, 104895, 5);}
public static string GetCachedString2478() {
return Cache[2478] ?? DecodeUtf8(2478, 104900, 4);}
public static string GetCachedString2479() {
return Cache[2479] ?? DecodeUtf8(2479, 104904, 9);}
public static string GetCachedString2480() {
return Cache[2480] ?? DecodeUtf8(2480, 104913, 9);}
public static string GetCachedString2481() {
return Cache[2481] ?? DecodeUtf8(2481, 104922, 7);}
public static string GetCachedString2482() {
return Cache[2482] ?? DecodeUtf8(2482, 104929, 4);}
public static string GetCachedString2483() {
// Another single-unit span: 104933 + 1 = 104934, the start of 2484.
return Cache[2483] ?? DecodeUtf8(2483, 104933, 1);}
public static string GetCachedString2484() {
return Cache[2484] ?? DecodeUtf8(2484, 104934, 21);}
public static string GetCachedString2485() {
return Cache[2485] ?? DecodeUtf8(2485, 104955, 6);}
public static string GetCachedString2486() {
// At 625 units from 104961, this is the first long span in the block. 104961 + 625 = 105586 is
// where 2487 begins. The lookup and decode pattern is the same as for the short entries; only the
// amount handed to DecodeUtf8 grows.
return Cache[2486] ?? DecodeUtf8(2486, 104961, 625);}
public static string GetCachedString2487() {
return Cache[2487] ?? DecodeUtf8(2487, 105586, 22);}
public static string GetCachedString2488() {
return Cache[2488] ?? DecodeUtf8(2488, 105608, 12);}
public static string GetCachedString2489() {
return Cache[2489] ?? DecodeUtf8(2489, 105620, 12);}
public static string GetCachedString2490() {
return Cache[2490] ?? DecodeUtf8(2490, 105632, 11);}
public static string GetCachedString2491() {
// 105643 + 79 = 105722, where 2492 begins.
return Cache[2491] ?? DecodeUtf8(2491, 105643, 79);}
public static string GetCachedString2492() {
return Cache[2492] ?? DecodeUtf8(2492, 105722, 5);}
public static string GetCachedString2493() {
return Cache[2493] ?? DecodeUtf8(2493, 105727, 19);}
public static string GetCachedString2494() {
return Cache[2494] ?? DecodeUtf8(2494, 105746, 27);}
public static string GetCachedString2495() {
return Cache[2495] ?? DecodeUtf8(2495, 105773, 23);}
public static string GetCachedString2496() {
return Cache[2496] ?? DecodeUtf8(2496, 105796, 4);}
public static string GetCachedString2497() {
// A 2-unit span from 105800 ends at 105802, the start of 2498.
return Cache[2497] ?? DecodeUtf8(2497, 105800, 2);}
public static string GetCachedString2498() {
return Cache[2498] ?? DecodeUtf8(2498, 105802, 5);}
public static string GetCachedString2499() {
return Cache[2499] ?? DecodeUtf8(2499, 105807, 5);}
public static string GetCachedString2500() {
return Cache[2500] ?? DecodeUtf8(2500, 105812, 11);}
public static string GetCachedString2501() {
return Cache[2501] ?? DecodeUtf8(2501, 105823, 12);}
public static string GetCachedString2502() {
return Cache[2502] ?? DecodeUtf8(2502, 105835, 6);}
public static string GetCachedString2503() {
return Cache[2503] ?? DecodeUtf8(2503, 105841, 7);}
public static string GetCachedString2504() {
return Cache[2504] ?? DecodeUtf8(2504, 105848, 4);}
public static string GetCachedString2505() {
return Cache[2505] ?? DecodeUtf8(2505, 105852, 11);}
public static string GetCachedString2506() {
return Cache[2506] ?? DecodeUtf8(2506, 105863, 11);}
public static string GetCachedString2507() {
return Cache[2507] ?? DecodeUtf8(2507, 105874, 7);}
public static string GetCachedString2508() {
return Cache[2508] ?? DecodeUtf8(2508, 105881, 7);}
public static string GetCachedString2509() {
return Cache[2509] ?? DecodeUtf8(2509, 105888, 5);}
public static string GetCachedString2510() {
// Every span from 2510 through 2644 is between 1 and 11 long, and they are still packed with no
// gaps: 105893 + 2 = 105895 for 2511.
return Cache[2510] ?? DecodeUtf8(2510, 105893, 2);}
public static string GetCachedString2511() {
return Cache[2511] ?? DecodeUtf8(2511, 105895, 6);}
public static string GetCachedString2512() {
return Cache[2512] ?? DecodeUtf8(2512, 105901, 2);}
public static string GetCachedString2513() {
return Cache[2513] ?? DecodeUtf8(2513, 105903, 11);}
public static string GetCachedString2514() {
return Cache[2514] ?? DecodeUtf8(2514, 105914, 9);}
public static string GetCachedString2515() {
return Cache[2515] ?? DecodeUtf8(2515, 105923, 10);}
public static string GetCachedString2516() {
return Cache[2516] ?? DecodeUtf8(2516, 105933, 8);}
public static string GetCachedString2517() {
return Cache[2517] ?? DecodeUtf8(2517, 105941, 6);}
public static string GetCachedString2518() {
return Cache[2518] ?? DecodeUtf8(2518, 105947, 7);}
public static string GetCachedString2519() {
return Cache[2519] ?? DecodeUtf8(2519, 105954, 7);}
public static string GetCachedString2520() {
return Cache[2520] ?? DecodeUtf8(2520, 105961, 7);}
public static string GetCachedString2521() {
return Cache[2521] ?? DecodeUtf8(2521, 105968, 7);}
public static string GetCachedString2522() {
return Cache[2522] ?? DecodeUtf8(2522, 105975, 6);}
public static string GetCachedString2523() {
return Cache[2523] ?? DecodeUtf8(2523, 105981, 3);}
public static string GetCachedString2524() {
// If DecodeUtf8 returned null and stored nothing, Cache[2524] would stay null, so each call would
// go back to DecodeUtf8. ?? treats only null as missing.
return Cache[2524] ?? DecodeUtf8(2524, 105984, 2);}
public static string GetCachedString2525() {
return Cache[2525] ?? DecodeUtf8(2525, 105986, 5);}
public static string GetCachedString2526() {
return Cache[2526] ?? DecodeUtf8(2526, 105991, 2);}
public static string GetCachedString2527() {
return Cache[2527] ?? DecodeUtf8(2527, 105993, 3);}
public static string GetCachedString2528() {
return Cache[2528] ?? DecodeUtf8(2528, 105996, 4);}
public static string GetCachedString2529() {
return Cache[2529] ?? DecodeUtf8(2529, 106000, 4);}
public static string GetCachedString2530() {
return Cache[2530] ?? DecodeUtf8(2530, 106004, 2);}
public static string GetCachedString2531() {
return Cache[2531] ?? DecodeUtf8(2531, 106006, 6);}
public static string GetCachedString2532() {
return Cache[2532] ?? DecodeUtf8(2532, 106012, 4);}
public static string GetCachedString2533() {
return Cache[2533] ?? DecodeUtf8(2533, 106016, 2);}
public static string GetCachedString2534() {
return Cache[2534] ?? DecodeUtf8(2534, 106018, 2);}
public static string GetCachedString2535() {
return Cache[2535] ?? DecodeUtf8(2535, 106020, 3);}
public static string GetCachedString2536() {
return Cache[2536] ?? DecodeUtf8(2536, 106023, 6);}
public static string GetCachedString2537() {
return Cache[2537] ?? DecodeUtf8(2537, 106029, 2);}
public static string GetCachedString2538() {
return Cache[2538] ?? DecodeUtf8(2538, 106031, 2);}
public static string GetCachedString2539() {
return Cache[2539] ?? DecodeUtf8(2539, 106033, 2);}
public static string GetCachedString2540() {
// The single-unit span at 106035 is the only length of 1 from 2484 to 2736. It is followed at
// 106036 by three 2-unit spans.
return Cache[2540] ?? DecodeUtf8(2540, 106035, 1);}
public static string GetCachedString2541() {
return Cache[2541] ?? DecodeUtf8(2541, 106036, 2);}
public static string GetCachedString2542() {
return Cache[2542] ?? DecodeUtf8(2542, 106038, 2);}
public static string GetCachedString2543() {
return Cache[2543] ?? DecodeUtf8(2543, 106040, 2);}
public static string GetCachedString2544() {
return Cache[2544] ?? DecodeUtf8(2544, 106042, 4);}
public static string GetCachedString2545() {
return Cache[2545] ?? DecodeUtf8(2545, 106046, 7);}
public static string GetCachedString2546() {
return Cache[2546] ?? DecodeUtf8(2546, 106053, 6);}
public static string GetCachedString2547() {
return Cache[2547] ?? DecodeUtf8(2547, 106059, 5);}
public static string GetCachedString2548() {
return Cache[2548] ?? DecodeUtf8(2548, 106064, 7);}
public static string GetCachedString2549() {
// 2548, 2549 and 2550 are each 7 long and start at 106064, 106071 and 106078. Each start is 7 past
// the one before.
return Cache[2549] ?? DecodeUtf8(2549, 106071, 7);}
public static string GetCachedString2550() {
return Cache[2550] ?? DecodeUtf8(2550, 106078, 7);}
public static string GetCachedString2551() {
return Cache[2551] ?? DecodeUtf8(2551, 106085, 2);}
public static string GetCachedString2552() {
return Cache[2552] ?? DecodeUtf8(2552, 106087, 2);}
public static string GetCachedString2553() {
return Cache[2553] ?? DecodeUtf8(2553, 106089, 3);}
public static string GetCachedString2554() {
return Cache[2554] ?? DecodeUtf8(2554, 106092, 5);}
public static string GetCachedString2555() {
return Cache[2555] ?? DecodeUtf8(2555, 106097, 7);}
public static string GetCachedString2556() {
return Cache[2556] ?? DecodeUtf8(2556, 106104, 6);}
public static string GetCachedString2557() {
return Cache[2557] ?? DecodeUtf8(2557, 106110, 3);}
public static string GetCachedString2558() {
return Cache[2558] ?? DecodeUtf8(2558, 106113, 4);}
public static string GetCachedString2559() {
return Cache[2559] ?? DecodeUtf8(2559, 106117, 3);}
public static string GetCachedString2560() {
return Cache[2560] ?? DecodeUtf8(2560, 106120, 8);}
public static string GetCachedString2561() {
return Cache[2561] ?? DecodeUtf8(2561, 106128, 3);}
public static string GetCachedString2562() {
return Cache[2562] ?? DecodeUtf8(2562, 106131, 6);}
public static string GetCachedString2563() {
return Cache[2563] ?? DecodeUtf8(2563, 106137, 3);}
public static string GetCachedString2564() {
return Cache[2564] ?? DecodeUtf8(2564, 106140, 8);}
public static string GetCachedString2565() {
return Cache[2565] ?? DecodeUtf8(2565, 106148, 6);}
public static string GetCachedString2566() {
return Cache[2566] ?? DecodeUtf8(2566, 106154, 8);}
public static string GetCachedString2567() {
return Cache[2567] ?? DecodeUtf8(2567, 106162, 3);}
public static string GetCachedString2568() {
return Cache[2568] ?? DecodeUtf8(2568, 106165, 8);}
public static string GetCachedString2569() {
return Cache[2569] ?? DecodeUtf8(2569, 106173, 6);}
public static string GetCachedString2570() {
return Cache[2570] ?? DecodeUtf8(2570, 106179, 7);}
public static string GetCachedString2571() {
return Cache[2571] ?? DecodeUtf8(2571, 106186, 2);}
public static string GetCachedString2572() {
return Cache[2572] ?? DecodeUtf8(2572, 106188, 2);}
public static string GetCachedString2573() {
return Cache[2573] ?? DecodeUtf8(2573, 106190, 3);}
public static string GetCachedString2574() {
return Cache[2574] ?? DecodeUtf8(2574, 106193, 7);}
public static string GetCachedString2575() {
return Cache[2575] ?? DecodeUtf8(2575, 106200, 6);}
public static string GetCachedString2576() {
return Cache[2576] ?? DecodeUtf8(2576, 106206, 4);}
public static string GetCachedString2577() {
return Cache[2577] ?? DecodeUtf8(2577, 106210, 3);}
public static string GetCachedString2578() {
return Cache[2578] ?? DecodeUtf8(2578, 106213, 5);}
public static string GetCachedString2579() {
// 106218 + 3 = 106221 for 2580.
return Cache[2579] ?? DecodeUtf8(2579, 106218, 3);}
public static string GetCachedString2580() {
return Cache[2580] ?? DecodeUtf8(2580, 106221, 4);}
public static string GetCachedString2581() {
return Cache[2581] ?? DecodeUtf8(2581, 106225, 4);}
public static string GetCachedString2582() {
return Cache[2582] ?? DecodeUtf8(2582, 106229, 7);}
public static string GetCachedString2583() {
return Cache[2583] ?? DecodeUtf8(2583, 106236, 3);}
public static string GetCachedString2584() {
return Cache[2584] ?? DecodeUtf8(2584, 106239, 3);}
public static string GetCachedString2585() {
return Cache[2585] ?? DecodeUtf8(2585, 106242, 2);}
public static string GetCachedString2586() {
return Cache[2586] ?? DecodeUtf8(2586, 106244, 2);}
public static string GetCachedString2587() {
return Cache[2587] ?? DecodeUtf8(2587, 106246, 4);}
public static string GetCachedString2588() {
return Cache[2588] ?? DecodeUtf8(2588, 106250, 7);}
public static string GetCachedString2589() {
return Cache[2589] ?? DecodeUtf8(2589, 106257, 7);}
public static string GetCachedString2590() {
return Cache[2590] ?? DecodeUtf8(2590, 106264, 6);}
public static string GetCachedString2591() {
return Cache[2591] ?? DecodeUtf8(2591, 106270, 2);}
public static string GetCachedString2592() {
return Cache[2592] ?? DecodeUtf8(2592, 106272, 2);}
public static string GetCachedString2593() {
return Cache[2593] ?? DecodeUtf8(2593, 106274, 2);}
public static string GetCachedString2594() {
return Cache[2594] ?? DecodeUtf8(2594, 106276, 2);}
public static string GetCachedString2595() {
return Cache[2595] ?? DecodeUtf8(2595, 106278, 3);}
public static string GetCachedString2596() {
return Cache[2596] ?? DecodeUtf8(2596, 106281, 3);}
public static string GetCachedString2597() {
return Cache[2597] ?? DecodeUtf8(2597, 106284, 2);}
public static string GetCachedString2598() {
return Cache[2598] ?? DecodeUtf8(2598, 106286, 4);}
public static string GetCachedString2599() {
return Cache[2599] ?? DecodeUtf8(2599, 106290, 5);}
public static string GetCachedString2600() {
// 106295 + 2 = 106297, the start of 2601.
return Cache[2600] ?? DecodeUtf8(2600, 106295, 2);}
public static string GetCachedString2601() {
return Cache[2601] ?? DecodeUtf8(2601, 106297, 2);}
public static string GetCachedString2602() {
return Cache[2602] ?? DecodeUtf8(2602, 106299, 7);}
public static string GetCachedString2603() {
return Cache[2603] ?? DecodeUtf8(2603, 106306, 8);}
public static string GetCachedString2604() {
return Cache[2604] ?? DecodeUtf8(2604, 106314, 6);}
public static string GetCachedString2605() {
return Cache[2605] ?? DecodeUtf8(2605, 106320, 8);}
public static string GetCachedString2606() {
return Cache[2606] ?? DecodeUtf8(2606, 106328, 8);}
public static string GetCachedString2607() {
return Cache[2607] ?? DecodeUtf8(2607, 106336, 5);}
public static string GetCachedString2608() {
return Cache[2608] ?? DecodeUtf8(2608, 106341, 8);}
public static string GetCachedString2609() {
return Cache[2609] ?? DecodeUtf8(2609, 106349, 3);}
public static string GetCachedString2610() {
return Cache[2610] ?? DecodeUtf8(2610, 106352, 5);}
public static string GetCachedString2611() {
return Cache[2611] ?? DecodeUtf8(2611, 106357, 5);}
public static string GetCachedString2612() {
return Cache[2612] ?? DecodeUtf8(2612, 106362, 6);}
public static string GetCachedString2613() {
return Cache[2613] ?? DecodeUtf8(2613, 106368, 8);}
public static string GetCachedString2614() {
// 106376 + 7 = 106383 for 2615.
return Cache[2614] ?? DecodeUtf8(2614, 106376, 7);}
public static string GetCachedString2615() {
return Cache[2615] ?? DecodeUtf8(2615, 106383, 6);}
public static string GetCachedString2616() {
return Cache[2616] ?? DecodeUtf8(2616, 106389, 4);}
public static string GetCachedString2617() {
return Cache[2617] ?? DecodeUtf8(2617, 106393, 2);}
public static string GetCachedString2618() {
return Cache[2618] ?? DecodeUtf8(2618, 106395, 5);}
public static string GetCachedString2619() {
return Cache[2619] ?? DecodeUtf8(2619, 106400, 7);}
public static string GetCachedString2620() {
return Cache[2620] ?? DecodeUtf8(2620, 106407, 3);}
public static string GetCachedString2621() {
return Cache[2621] ?? DecodeUtf8(2621, 106410, 4);}
public static string GetCachedString2622() {
return Cache[2622] ?? DecodeUtf8(2622, 106414, 4);}
public static string GetCachedString2623() {
return Cache[2623] ?? DecodeUtf8(2623, 106418, 8);}
public static string GetCachedString2624() {
return Cache[2624] ?? DecodeUtf8(2624, 106426, 8);}
public static string GetCachedString2625() {
return Cache[2625] ?? DecodeUtf8(2625, 106434, 9);}
public static string GetCachedString2626() {
return Cache[2626] ?? DecodeUtf8(2626, 106443, 9);}
public static string GetCachedString2627() {
return Cache[2627] ?? DecodeUtf8(2627, 106452, 6);}
public static string GetCachedString2628() {
return Cache[2628] ?? DecodeUtf8(2628, 106458, 7);}
public static string GetCachedString2629() {
return Cache[2629] ?? DecodeUtf8(2629, 106465, 8);}
public static string GetCachedString2630() {
return Cache[2630] ?? DecodeUtf8(2630, 106473, 6);}
public static string GetCachedString2631() {
return Cache[2631] ?? DecodeUtf8(2631, 106479, 11);}
public static string GetCachedString2632() {
return Cache[2632] ?? DecodeUtf8(2632, 106490, 2);}
public static string GetCachedString2633() {
return Cache[2633] ?? DecodeUtf8(2633, 106492, 4);}
public static string GetCachedString2634() {
// 106496 + 6 = 106502, where the 3-unit span of 2635 starts.
return Cache[2634] ?? DecodeUtf8(2634, 106496, 6);}
public static string GetCachedString2635() {
return Cache[2635] ?? DecodeUtf8(2635, 106502, 3);}
public static string GetCachedString2636() {
return Cache[2636] ?? DecodeUtf8(2636, 106505, 7);}
public static string GetCachedString2637() {
return Cache[2637] ?? DecodeUtf8(2637, 106512, 7);}
public static string GetCachedString2638() {
return Cache[2638] ?? DecodeUtf8(2638, 106519, 5);}
public static string GetCachedString2639() {
return Cache[2639] ?? DecodeUtf8(2639, 106524, 9);}
public static string GetCachedString2640() {
return Cache[2640] ?? DecodeUtf8(2640, 106533, 5);}
public static string GetCachedString2641() {
return Cache[2641] ?? DecodeUtf8(2641, 106538, 4);}
public static string GetCachedString2642() {
return Cache[2642] ?? DecodeUtf8(2642, 106542, 8);}
public static string GetCachedString2643() {
return Cache[2643] ?? DecodeUtf8(2643, 106550, 10);}
public static string GetCachedString2644() {
return Cache[2644] ?? DecodeUtf8(2644, 106560, 7);}
public static string GetCachedString2645() {
// After the run of short spans, this span jumps to 174 units. 106567 + 174 = 106741, the start of
// 2646.
return Cache[2645] ?? DecodeUtf8(2645, 106567, 174);}
public static string GetCachedString2646() {
return Cache[2646] ?? DecodeUtf8(2646, 106741, 33);}
public static string GetCachedString2647() {
return Cache[2647] ?? DecodeUtf8(2647, 106774, 40);}
public static string GetCachedString2648() {
return Cache[2648] ?? DecodeUtf8(2648, 106814, 13);}
public static string GetCachedString2649() {
return Cache[2649] ?? DecodeUtf8(2649, 106827, 5);}
public static string GetCachedString2650() {
return Cache[2650] ?? DecodeUtf8(2650, 106832, 21);}
public static string GetCachedString2651() {
return Cache[2651] ?? DecodeUtf8(2651, 106853, 34);}
public static string GetCachedString2652() {
return Cache[2652] ?? DecodeUtf8(2652, 106887, 7);}
public static string GetCachedString2653() {
return Cache[2653] ?? DecodeUtf8(2653, 106894, 35);}
public static string GetCachedString2654() {
return Cache[2654] ?? DecodeUtf8(2654, 106929, 37);}
public static string GetCachedString2655() {
return Cache[2655] ?? DecodeUtf8(2655, 106966, 16);}
public static string GetCachedString2656() {
// 106982 + 748 = 107730, the start of 2657. With the usual pattern, only a call that finds
// Cache[2656] null makes DecodeUtf8 handle all 748 units.
return Cache[2656] ?? DecodeUtf8(2656, 106982, 748);}
public static string GetCachedString2657() {
return Cache[2657] ?? DecodeUtf8(2657, 107730, 16);}
public static string GetCachedString2658() {
// 1116 units from 107746 end at 108862, the start of 2659. Only 2723, at 1126, is longer in this
// block.
return Cache[2658] ?? DecodeUtf8(2658, 107746, 1116);}
public static string GetCachedString2659() {
return Cache[2659] ?? DecodeUtf8(2659, 108862, 14);}
public static string GetCachedString2660() {
// 108876 + 223 = 109099, the start of 2661, which is only 4 long.
return Cache[2660] ?? DecodeUtf8(2660, 108876, 223);}
public static string GetCachedString2661() {
return Cache[2661] ?? DecodeUtf8(2661, 109099, 4);}
public static string GetCachedString2662() {
return Cache[2662] ?? DecodeUtf8(2662, 109103, 36);}
public static string GetCachedString2663() {
return Cache[2663] ?? DecodeUtf8(2663, 109139, 34);}
public static string GetCachedString2664() {
return Cache[2664] ?? DecodeUtf8(2664, 109173, 9);}
public static string GetCachedString2665() {
return Cache[2665] ?? DecodeUtf8(2665, 109182, 5);}
public static string GetCachedString2666() {
return Cache[2666] ?? DecodeUtf8(2666, 109187, 6);}
public static string GetCachedString2667() {
return Cache[2667] ?? DecodeUtf8(2667, 109193, 5);}
public static string GetCachedString2668() {
return Cache[2668] ?? DecodeUtf8(2668, 109198, 9);}
public static string GetCachedString2669() {
return Cache[2669] ?? DecodeUtf8(2669, 109207, 8);}
public static string GetCachedString2670() {
return Cache[2670] ?? DecodeUtf8(2670, 109215, 10);}
public static string GetCachedString2671() {
return Cache[2671] ?? DecodeUtf8(2671, 109225, 9);}
public static string GetCachedString2672() {
return Cache[2672] ?? DecodeUtf8(2672, 109234, 47);}
public static string GetCachedString2673() {
// 109281 + 551 = 109832 for 2674.
return Cache[2673] ?? DecodeUtf8(2673, 109281, 551);}
public static string GetCachedString2674() {
return Cache[2674] ?? DecodeUtf8(2674, 109832, 5);}
public static string GetCachedString2675() {
return Cache[2675] ?? DecodeUtf8(2675, 109837, 6);}
public static string GetCachedString2676() {
return Cache[2676] ?? DecodeUtf8(2676, 109843, 9);}
public static string GetCachedString2677() {
return Cache[2677] ?? DecodeUtf8(2677, 109852, 15);}
public static string GetCachedString2678() {
return Cache[2678] ?? DecodeUtf8(2678, 109867, 8);}
public static string GetCachedString2679() {
return Cache[2679] ?? DecodeUtf8(2679, 109875, 12);}
public static string GetCachedString2680() {
return Cache[2680] ?? DecodeUtf8(2680, 109887, 9);}
public static string GetCachedString2681() {
return Cache[2681] ?? DecodeUtf8(2681, 109896, 18);}
public static string GetCachedString2682() {
return Cache[2682] ?? DecodeUtf8(2682, 109914, 4);}
public static string GetCachedString2683() {
return Cache[2683] ?? DecodeUtf8(2683, 109918, 11);}
public static string GetCachedString2684() {
return Cache[2684] ?? DecodeUtf8(2684, 109929, 14);}
public static string GetCachedString2685() {
return Cache[2685] ?? DecodeUtf8(2685, 109943, 8);}
public static string GetCachedString2686() {
return Cache[2686] ?? DecodeUtf8(2686, 109951, 35);}
public static string GetCachedString2687() {
return Cache[2687] ?? DecodeUtf8(2687, 109986, 15);}
public static string GetCachedString2688() {
// 110001 + 35 = 110036 for 2689, the same length as 2686 at 109951.
return Cache[2688] ?? DecodeUtf8(2688, 110001, 35);}
public static string GetCachedString2689() {
return Cache[2689] ?? DecodeUtf8(2689, 110036, 17);}
public static string GetCachedString2690() {
return Cache[2690] ?? DecodeUtf8(2690, 110053, 34);}
public static string GetCachedString2691() {
return Cache[2691] ?? DecodeUtf8(2691, 110087, 36);}
public static string GetCachedString2692() {
return Cache[2692] ?? DecodeUtf8(2692, 110123, 4);}
public static string GetCachedString2693() {
return Cache[2693] ?? DecodeUtf8(2693, 110127, 16);}
public static string GetCachedString2694() {
return Cache[2694] ?? DecodeUtf8(2694, 110143, 33);}
public static string GetCachedString2695() {
return Cache[2695] ?? DecodeUtf8(2695, 110176, 23);}
public static string GetCachedString2696() {
return Cache[2696] ?? DecodeUtf8(2696, 110199, 27);}
public static string GetCachedString2697() {
return Cache[2697] ?? DecodeUtf8(2697, 110226, 24);}
public static string GetCachedString2698() {
return Cache[2698] ?? DecodeUtf8(2698, 110250, 12);}
public static string GetCachedString2699() {
return Cache[2699] ?? DecodeUtf8(2699, 110262, 15);}
public static string GetCachedString2700() {
return Cache[2700] ?? DecodeUtf8(2700, 110277, 28);}
public static string GetCachedString2701() {
return Cache[2701] ?? DecodeUtf8(2701, 110305, 32);}
public static string GetCachedString2702() {
return Cache[2702] ?? DecodeUtf8(2702, 110337, 18);}
public static string GetCachedString2703() {
return Cache[2703] ?? DecodeUtf8(2703, 110355, 26);}
public static string GetCachedString2704() {
return Cache[2704] ?? DecodeUtf8(2704, 110381, 13);}
public static string GetCachedString2705() {
return Cache[2705] ?? DecodeUtf8(2705, 110394, 20);}
public static string GetCachedString2706() {
return Cache[2706] ?? DecodeUtf8(2706, 110414, 25);}
public static string GetCachedString2707() {
return Cache[2707] ?? DecodeUtf8(2707, 110439, 3);}
public static string GetCachedString2708() {
return Cache[2708] ?? DecodeUtf8(2708, 110442, 16);}
public static string GetCachedString2709() {
return Cache[2709] ?? DecodeUtf8(2709, 110458, 17);}
public static string GetCachedString2710() {
// 110475 + 52 = 110527, the start of 2711.
return Cache[2710] ?? DecodeUtf8(2710, 110475, 52);}
public static string GetCachedString2711() {
return Cache[2711] ?? DecodeUtf8(2711, 110527, 21);}
public static string GetCachedString2712() {
return Cache[2712] ?? DecodeUtf8(2712, 110548, 28);}
public static string GetCachedString2713() {
return Cache[2713] ?? DecodeUtf8(2713, 110576, 16);}
public static string GetCachedString2714() {
return Cache[2714] ?? DecodeUtf8(2714, 110592, 8);}
public static string GetCachedString2715() {
return Cache[2715] ?? DecodeUtf8(2715, 110600, 19);}
public static string GetCachedString2716() {
return Cache[2716] ?? DecodeUtf8(2716, 110619, 27);}
public static string GetCachedString2717() {
return Cache[2717] ?? DecodeUtf8(2717, 110646, 28);}
public static string GetCachedString2718() {
// This span is 236 long, and so is 2724 at 112864. Equal lengths say nothing about equal content:
// each slot has its own start and its own Cache index.
return Cache[2718] ?? DecodeUtf8(2718, 110674, 236);}
public static string GetCachedString2719() {
return Cache[2719] ?? DecodeUtf8(2719, 110910, 50);}
public static string GetCachedString2720() {
return Cache[2720] ?? DecodeUtf8(2720, 110960, 42);}
public static string GetCachedString2721() {
// 111002 + 499 = 111501, where 2722 begins with 237 units.
return Cache[2721] ?? DecodeUtf8(2721, 111002, 499);}
public static string GetCachedString2722() {
return Cache[2722] ?? DecodeUtf8(2722, 111501, 237);}
public static string GetCachedString2723() {
// The longest span in this block is 1126 units, from 111738 to 112864.
return Cache[2723] ?? DecodeUtf8(2723, 111738, 1126);}
public static string GetCachedString2724() {
return Cache[2724] ?? DecodeUtf8(2724, 112864, 236);}
public static string GetCachedString2725() {
// 113100 + 713 = 113813 for 2726.
return Cache[2725] ?? DecodeUtf8(2725, 113100, 713);}
public static string GetCachedString2726() {
return Cache[2726] ?? DecodeUtf8(2726, 113813, 64);}
public static string GetCachedString2727() {
return Cache[2727] ?? DecodeUtf8(2727, 113877, 238);}
public static string GetCachedString2728() {
// 114115 + 343 = 114458. 2729 then runs 74 units to 114532.
return Cache[2728] ?? DecodeUtf8(2728, 114115, 343);}
public static string GetCachedString2729() {
return Cache[2729] ?? DecodeUtf8(2729, 114458, 74);}
public static string GetCachedString2730() {
return Cache[2730] ?? DecodeUtf8(2730, 114532, 31);}
public static string GetCachedString2731() {
return Cache[2731] ?? DecodeUtf8(2731, 114563, 7);}
public static string GetCachedString2732() {
return Cache[2732] ?? DecodeUtf8(2732, 114570, 33);}
public static string GetCachedString2733() {
// 114603 + 59 = 114662, the start of 2734.
return Cache[2733] ?? DecodeUtf8(2733, 114603, 59);}
public static string GetCachedString2734() {
return Cache[2734] ?? DecodeUtf8(2734, 114662, 24);}
public static string GetCachedString2735() {
return Cache[2735] ?? DecodeUtf8(2735, 114686, 38);}
public static string GetCachedString2736() {
// This last span is 9 units from 114724, so it ends at 114733. An entry added after it would start
// at 114733 and use number 2737, which Cache would then have to accept.
return Cache[2736] ?? DecodeUtf8(2736, 114724, 9);}
}}
