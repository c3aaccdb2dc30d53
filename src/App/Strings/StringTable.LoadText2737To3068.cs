/*
 * Returns the numbered text entries 2737 to 3068, with one public static method for each entry.
 * Every method follows the same two-step rule: it reads StringTable.Cache at the entry's number,
 * and only if that slot is null does it call StringTable.DecodeUtf8 with the number, a start
 * position and a span. The positions form one unbroken chain. Each start equals the previous start
 * plus the previous span, running from 114733 to 126595 with no gap or overlap. These methods only
 * read Cache and never store into it, and none depends on another having been called first, so
 * they may be called in any order.
 */
namespace App.Strings
{
    internal partial class StringTable
    {
        /// <summary>
        /// The chain starts here at 114733. With a span of 8, the next entry must begin at 114733 +
        /// 8 = 114741, which is the position LoadText2738 passes. Every later method continues the
        /// same sum, so changing one span or inserting an entry means shifting every later position
        /// by the same amount.
        /// </summary>
        public static string LoadText2737()
        {
            // The ?? operator evaluates its right side only when the left is null. A slot already
            // holding a string is therefore returned directly and DecodeUtf8 is not called. While
            // the slot stays null, every call decodes again, because nothing in this method writes
            // the result back.
            return StringTable.Cache[2737] ?? StringTable.DecodeUtf8(2737, 114733, 8);
        }

        /// <summary>
        /// The number 2738 appears twice, as the cache index and as DecodeUtf8's first argument,
        /// and the two must stay equal. Otherwise a call that hits the cache and a call that misses
        /// it could return text belonging to different entries.
        /// </summary>
        public static string LoadText2738()
        {
            return StringTable.Cache[2738] ?? StringTable.DecodeUtf8(2738, 114741, 50);
        }

        /// <summary>
        /// Span 17 from 114791 ends at 114808, the start passed by LoadText2740. The third argument
        /// is therefore also the distance between consecutive starts, which gives a quick
        /// arithmetic check after any edit to a position or span.
        /// </summary>
        public static string LoadText2739()
        {
            return StringTable.Cache[2739] ?? StringTable.DecodeUtf8(2739, 114791, 17);
        }

        /// <summary>
        /// At 51 units this is the longest entry of the opening run. 114808 + 51 = 114859 is where
        /// LoadText2741 starts.
        /// </summary>
        public static string LoadText2740()
        {
            return StringTable.Cache[2740] ?? StringTable.DecodeUtf8(2740, 114808, 51);
        }

        public static string LoadText2741()
        {
            return StringTable.Cache[2741] ?? StringTable.DecodeUtf8(2741, 114859, 27);
        }

        /// <summary>
        /// 114886 + 20 = 114906 for LoadText2743. The result is whatever the cache slot or
        /// DecodeUtf8 yields, handed to the caller unchanged, with no trimming or checking in this
        /// method.
        /// </summary>
        public static string LoadText2742()
        {
            return StringTable.Cache[2742] ?? StringTable.DecodeUtf8(2742, 114886, 20);
        }

        public static string LoadText2743()
        {
            return StringTable.Cache[2743] ?? StringTable.DecodeUtf8(2743, 114906, 10);
        }

        public static string LoadText2744()
        {
            return StringTable.Cache[2744] ?? StringTable.DecodeUtf8(2744, 114916, 13);
        }

        public static string LoadText2745()
        {
            return StringTable.Cache[2745] ?? StringTable.DecodeUtf8(2745, 114929, 9);
        }

        /// <summary>
        /// Span 29 from 114938 reaches 114967, the start of LoadText2747. A span larger than its
        /// neighbours needs no different handling, since every entry uses the same one-line
        /// pattern.
        /// </summary>
        public static string LoadText2746()
        {
            return StringTable.Cache[2746] ?? StringTable.DecodeUtf8(2746, 114938, 29);
        }

        public static string LoadText2747()
        {
            return StringTable.Cache[2747] ?? StringTable.DecodeUtf8(2747, 114967, 13);
        }

        public static string LoadText2748()
        {
            return StringTable.Cache[2748] ?? StringTable.DecodeUtf8(2748, 114980, 14);
        }

        public static string LoadText2749()
        {
            return StringTable.Cache[2749] ?? StringTable.DecodeUtf8(2749, 114994, 20);
        }

        /// <summary>
        /// From LoadText2737 through this entry, fourteen entries cover 114733 to 115031, a total
        /// of 298 units, or about 21 per entry. The position grows by spans, never by the entry
        /// number.
        /// </summary>
        public static string LoadText2750()
        {
            return StringTable.Cache[2750] ?? StringTable.DecodeUtf8(2750, 115014, 17);
        }

        public static string LoadText2751()
        {
            return StringTable.Cache[2751] ?? StringTable.DecodeUtf8(2751, 115031, 31);
        }

        public static string LoadText2752()
        {
            return StringTable.Cache[2752] ?? StringTable.DecodeUtf8(2752, 115062, 23);
        }

        public static string LoadText2753()
        {
            return StringTable.Cache[2753] ?? StringTable.DecodeUtf8(2753, 115085, 38);
        }

        public static string LoadText2754()
        {
            return StringTable.Cache[2754] ?? StringTable.DecodeUtf8(2754, 115123, 12);
        }

        /// <summary>
        /// Span 46: 115135 + 46 = 115181. The method is public and static, so callers need no
        /// StringTable instance. Because the class is internal, it is reachable only from within
        /// the same assembly.
        /// </summary>
        public static string LoadText2755()
        {
            return StringTable.Cache[2755] ?? StringTable.DecodeUtf8(2755, 115135, 46);
        }

        public static string LoadText2756()
        {
            return StringTable.Cache[2756] ?? StringTable.DecodeUtf8(2756, 115181, 23);
        }

        public static string LoadText2757()
        {
            return StringTable.Cache[2757] ?? StringTable.DecodeUtf8(2757, 115204, 45);
        }

        public static string LoadText2758()
        {
            return StringTable.Cache[2758] ?? StringTable.DecodeUtf8(2758, 115249, 9);
        }

        public static string LoadText2759()
        {
            return StringTable.Cache[2759] ?? StringTable.DecodeUtf8(2759, 115258, 15);
        }

        /// <summary>
        /// Span 2 is the shortest so far: 115273 + 2 = 115275 for LoadText2761. Nothing here treats
        /// a short entry differently, so it goes through the same cache test and decode call as a
        /// long one.
        /// </summary>
        public static string LoadText2760()
        {
            return StringTable.Cache[2760] ?? StringTable.DecodeUtf8(2760, 115273, 2);
        }

        public static string LoadText2761()
        {
            return StringTable.Cache[2761] ?? StringTable.DecodeUtf8(2761, 115275, 11);
        }

        public static string LoadText2762()
        {
            return StringTable.Cache[2762] ?? StringTable.DecodeUtf8(2762, 115286, 12);
        }

        public static string LoadText2763()
        {
            return StringTable.Cache[2763] ?? StringTable.DecodeUtf8(2763, 115298, 13);
        }

        public static string LoadText2764()
        {
            return StringTable.Cache[2764] ?? StringTable.DecodeUtf8(2764, 115311, 24);
        }

        public static string LoadText2765()
        {
            return StringTable.Cache[2765] ?? StringTable.DecodeUtf8(2765, 115335, 26);
        }

        public static string LoadText2766()
        {
            return StringTable.Cache[2766] ?? StringTable.DecodeUtf8(2766, 115361, 25);
        }

        public static string LoadText2767()
        {
            return StringTable.Cache[2767] ?? StringTable.DecodeUtf8(2767, 115386, 12);
        }

        public static string LoadText2768()
        {
            return StringTable.Cache[2768] ?? StringTable.DecodeUtf8(2768, 115398, 31);
        }

        /// <summary>
        /// LoadText2769 begins at 115429 with span 8. 115429 + 8 = 115437 is LoadText2770's start,
        /// keeping the chain intact across this stretch of mid-sized entries.
        /// </summary>
        public static string LoadText2769()
        {
            return StringTable.Cache[2769] ?? StringTable.DecodeUtf8(2769, 115429, 8);
        }

        public static string LoadText2770()
        {
            return StringTable.Cache[2770] ?? StringTable.DecodeUtf8(2770, 115437, 17);
        }

        public static string LoadText2771()
        {
            return StringTable.Cache[2771] ?? StringTable.DecodeUtf8(2771, 115454, 22);
        }

        public static string LoadText2772()
        {
            // 115476 + 20 = 115496 for LoadText2773. The body is a single expression, so there is
            // no local state, no lock and nothing kept between calls beyond what Cache holds.
            return StringTable.Cache[2772] ?? StringTable.DecodeUtf8(2772, 115476, 20);
        }

        public static string LoadText2773()
        {
            return StringTable.Cache[2773] ?? StringTable.DecodeUtf8(2773, 115496, 8);
        }

        public static string LoadText2774()
        {
            return StringTable.Cache[2774] ?? StringTable.DecodeUtf8(2774, 115504, 25);
        }

        /// <summary>
        /// LoadText2775 and LoadText2776 both use span 8, at 115529 and 115537. Equal spans do not
        /// mean shared text, since every entry in the block starts at a different position.
        /// </summary>
        public static string LoadText2775()
        {
            return StringTable.Cache[2775] ?? StringTable.DecodeUtf8(2775, 115529, 8);
        }

        public static string LoadText2776()
        {
            return StringTable.Cache[2776] ?? StringTable.DecodeUtf8(2776, 115537, 8);
        }

        public static string LoadText2777()
        {
            return StringTable.Cache[2777] ?? StringTable.DecodeUtf8(2777, 115545, 14);
        }

        public static string LoadText2778()
        {
            return StringTable.Cache[2778] ?? StringTable.DecodeUtf8(2778, 115559, 18);
        }

        public static string LoadText2779()
        {
            return StringTable.Cache[2779] ?? StringTable.DecodeUtf8(2779, 115577, 12);
        }

        /// <summary>
        /// Span 5 from 115589 ends at 115594, LoadText2781's start. Reading Cache[2780] first keeps
        /// a later call from decoding again once a value has been stored in that slot.
        /// </summary>
        public static string LoadText2780()
        {
            return StringTable.Cache[2780] ?? StringTable.DecodeUtf8(2780, 115589, 5);
        }

        public static string LoadText2781()
        {
            return StringTable.Cache[2781] ?? StringTable.DecodeUtf8(2781, 115594, 12);
        }

        public static string LoadText2782()
        {
            return StringTable.Cache[2782] ?? StringTable.DecodeUtf8(2782, 115606, 11);
        }

        public static string LoadText2783()
        {
            return StringTable.Cache[2783] ?? StringTable.DecodeUtf8(2783, 115617, 18);
        }

        /// <summary>
        /// Span 58: 115635 + 58 = 115693. This is the longest entry so far, ahead of the much
        /// longer LoadText2787 three methods later.
        /// </summary>
        public static string LoadText2784()
        {
            return StringTable.Cache[2784] ?? StringTable.DecodeUtf8(2784, 115635, 58);
        }

        public static string LoadText2785()
        {
            return StringTable.Cache[2785] ?? StringTable.DecodeUtf8(2785, 115693, 29);
        }

        public static string LoadText2786()
        {
            return StringTable.Cache[2786] ?? StringTable.DecodeUtf8(2786, 115722, 12);
        }

        /// <summary>
        /// Span 582 is far above its neighbours: 115734 + 582 = 116316, exactly where LoadText2788
        /// begins. The same one-line pattern handles it, and no method here splits, limits or
        /// checks the size of what DecodeUtf8 returns.
        /// </summary>
        public static string LoadText2787()
        {
            return StringTable.Cache[2787] ?? StringTable.DecodeUtf8(2787, 115734, 582);
        }

        public static string LoadText2788()
        {
            return StringTable.Cache[2788] ?? StringTable.DecodeUtf8(2788, 116316, 9);
        }

        public static string LoadText2789()
        {
            return StringTable.Cache[2789] ?? StringTable.DecodeUtf8(2789, 116325, 5);
        }

        /// <summary>
        /// Span 85 from 116330 ends at 116415, the start of LoadText2791. Entries 2790 to 2794 then
        /// run 85, 55, 25, 32 and 35 units, reaching 116562.
        /// </summary>
        public static string LoadText2790()
        {
            return StringTable.Cache[2790] ?? StringTable.DecodeUtf8(2790, 116330, 85);
        }

        public static string LoadText2791()
        {
            return StringTable.Cache[2791] ?? StringTable.DecodeUtf8(2791, 116415, 55);
        }

        public static string LoadText2792()
        {
            return StringTable.Cache[2792] ?? StringTable.DecodeUtf8(2792, 116470, 25);
        }

        public static string LoadText2793()
        {
            return StringTable.Cache[2793] ?? StringTable.DecodeUtf8(2793, 116495, 32);
        }

        public static string LoadText2794()
        {
            return StringTable.Cache[2794] ?? StringTable.DecodeUtf8(2794, 116527, 35);
        }

        /// <summary>
        /// LoadText2795 and LoadText2796 are two long entries back to back. 116562 + 233 = 116795,
        /// then 116795 + 468 = 117263, so together they take 701 units.
        /// </summary>
        public static string LoadText2795()
        {
            return StringTable.Cache[2795] ?? StringTable.DecodeUtf8(2795, 116562, 233);
        }

        public static string LoadText2796()
        {
            return StringTable.Cache[2796] ?? StringTable.DecodeUtf8(2796, 116795, 468);
        }

        public static string LoadText2797()
        {
            return StringTable.Cache[2797] ?? StringTable.DecodeUtf8(2797, 117263, 8);
        }

        public static string LoadText2798()
        {
            return StringTable.Cache[2798] ?? StringTable.DecodeUtf8(2798, 117271, 18);
        }

        /// <summary>
        /// Spans 20, 21 and 30 for entries 2799 to 2801 move the position from 117289 to 117360.
        /// Each step can be checked by adding the span to the start, as in 117289 + 20 = 117309.
        /// </summary>
        public static string LoadText2799()
        {
            return StringTable.Cache[2799] ?? StringTable.DecodeUtf8(2799, 117289, 20);
        }

        public static string LoadText2800()
        {
            return StringTable.Cache[2800] ?? StringTable.DecodeUtf8(2800, 117309, 21);
        }

        public static string LoadText2801()
        {
            return StringTable.Cache[2801] ?? StringTable.DecodeUtf8(2801, 117330, 30);
        }

        public static string LoadText2802()
        {
            return StringTable.Cache[2802] ?? StringTable.DecodeUtf8(2802, 117360, 25);
        }

        public static string LoadText2803()
        {
            return StringTable.Cache[2803] ?? StringTable.DecodeUtf8(2803, 117385, 8);
        }

        /// <summary>
        /// Span 6 from 117393 to 117399, just before LoadText2805 and the short run that starts at
        /// LoadText2806.
        /// </summary>
        public static string LoadText2804()
        {
            return StringTable.Cache[2804] ?? StringTable.DecodeUtf8(2804, 117393, 6);
        }

        public static string LoadText2805()
        {
            return StringTable.Cache[2805] ?? StringTable.DecodeUtf8(2805, 117399, 17);
        }

        /// <summary>
        /// Entries 2806 to 2816 form a run of one- and two-unit spans: 1, 2, 2, 1, 2, 2, 2, 1, 1,
        /// 1, 1. These eleven entries fill 117416 to 117432, sixteen units in all, yet each still
        /// has its own cache slot and its own method.
        /// </summary>
        public static string LoadText2806()
        {
            return StringTable.Cache[2806] ?? StringTable.DecodeUtf8(2806, 117416, 1);
        }

        public static string LoadText2807()
        {
            return StringTable.Cache[2807] ?? StringTable.DecodeUtf8(2807, 117417, 2);
        }

        public static string LoadText2808()
        {
            return StringTable.Cache[2808] ?? StringTable.DecodeUtf8(2808, 117419, 2);
        }

        public static string LoadText2809()
        {
            return StringTable.Cache[2809] ?? StringTable.DecodeUtf8(2809, 117421, 1);
        }

        public static string LoadText2810()
        {
            return StringTable.Cache[2810] ?? StringTable.DecodeUtf8(2810, 117422, 2);
        }

        public static string LoadText2811()
        {
            return StringTable.Cache[2811] ?? StringTable.DecodeUtf8(2811, 117424, 2);
        }

        public static string LoadText2812()
        {
            return StringTable.Cache[2812] ?? StringTable.DecodeUtf8(2812, 117426, 2);
        }

        /// <summary>
        /// This and the next three entries each have span 1, starting at 117428, 117429, 117430 and
        /// 117431. With one unit apiece, a single wrong position would make two of them overlap or
        /// leave a gap.
        /// </summary>
        public static string LoadText2813()
        {
            return StringTable.Cache[2813] ?? StringTable.DecodeUtf8(2813, 117428, 1);
        }

        public static string LoadText2814()
        {
            return StringTable.Cache[2814] ?? StringTable.DecodeUtf8(2814, 117429, 1);
        }

        public static string LoadText2815()
        {
            return StringTable.Cache[2815] ?? StringTable.DecodeUtf8(2815, 117430, 1);
        }

        public static string LoadText2816()
        {
            return StringTable.Cache[2816] ?? StringTable.DecodeUtf8(2816, 117431, 1);
        }

        /// <summary>
        /// LoadText2817 starts at 117432, exactly where the run of short entries ends. Its span of
        /// 24 carries the chain on to 117456.
        /// </summary>
        public static string LoadText2817()
        {
            return StringTable.Cache[2817] ?? StringTable.DecodeUtf8(2817, 117432, 24);
        }

        public static string LoadText2818()
        {
            return StringTable.Cache[2818] ?? StringTable.DecodeUtf8(2818, 117456, 15);
        }

        public static string LoadText2819()
        {
            return StringTable.Cache[2819] ?? StringTable.DecodeUtf8(2819, 117471, 18);
        }

        public static string LoadText2820()
        {
            return StringTable.Cache[2820] ?? StringTable.DecodeUtf8(2820, 117489, 11);
        }

        public static string LoadText2821()
        {
            return StringTable.Cache[2821] ?? StringTable.DecodeUtf8(2821, 117500, 13);
        }

        /// <summary>
        /// Three entries in a row use span 15, at 117513, 117528 and 117543. Each step adds 15, and
        /// the third ends at 117558, where LoadText2825 begins.
        /// </summary>
        public static string LoadText2822()
        {
            return StringTable.Cache[2822] ?? StringTable.DecodeUtf8(2822, 117513, 15);
        }

        public static string LoadText2823()
        {
            return StringTable.Cache[2823] ?? StringTable.DecodeUtf8(2823, 117528, 15);
        }

        public static string LoadText2824()
        {
            return StringTable.Cache[2824] ?? StringTable.DecodeUtf8(2824, 117543, 15);
        }

        public static string LoadText2825()
        {
            return StringTable.Cache[2825] ?? StringTable.DecodeUtf8(2825, 117558, 20);
        }

        public static string LoadText2826()
        {
            return StringTable.Cache[2826] ?? StringTable.DecodeUtf8(2826, 117578, 11);
        }

        /// <summary>
        /// Span 17 from 117589 to 117606. Every entry number maps to exactly one method, so adding
        /// a caller for this text means calling LoadText2827 itself.
        /// </summary>
        public static string LoadText2827()
        {
            return StringTable.Cache[2827] ?? StringTable.DecodeUtf8(2827, 117589, 17);
        }

        public static string LoadText2828()
        {
            return StringTable.Cache[2828] ?? StringTable.DecodeUtf8(2828, 117606, 19);
        }

        public static string LoadText2829()
        {
            return StringTable.Cache[2829] ?? StringTable.DecodeUtf8(2829, 117625, 10);
        }

        /// <summary>
        /// Spans 5, 6, 7 and 6 for entries 2830 to 2833 cover 117635 to 117659, 24 units, right
        /// before the 264-unit LoadText2834.
        /// </summary>
        public static string LoadText2830()
        {
            return StringTable.Cache[2830] ?? StringTable.DecodeUtf8(2830, 117635, 5);
        }

        public static string LoadText2831()
        {
            return StringTable.Cache[2831] ?? StringTable.DecodeUtf8(2831, 117640, 6);
        }

        public static string LoadText2832()
        {
            return StringTable.Cache[2832] ?? StringTable.DecodeUtf8(2832, 117646, 7);
        }

        public static string LoadText2833()
        {
            return StringTable.Cache[2833] ?? StringTable.DecodeUtf8(2833, 117653, 6);
        }

        /// <summary>
        /// Span 264: 117659 + 264 = 117923. The cache test is what keeps a long entry like this
        /// from being decoded on every call once its slot holds a value.
        /// </summary>
        public static string LoadText2834()
        {
            return StringTable.Cache[2834] ?? StringTable.DecodeUtf8(2834, 117659, 264);
        }

        public static string LoadText2835()
        {
            return StringTable.Cache[2835] ?? StringTable.DecodeUtf8(2835, 117923, 62);
        }

        public static string LoadText2836()
        {
            return StringTable.Cache[2836] ?? StringTable.DecodeUtf8(2836, 117985, 6);
        }

        public static string LoadText2837()
        {
            return StringTable.Cache[2837] ?? StringTable.DecodeUtf8(2837, 117991, 13);
        }

        public static string LoadText2838()
        {
            return StringTable.Cache[2838] ?? StringTable.DecodeUtf8(2838, 118004, 14);
        }

        public static string LoadText2839()
        {
            return StringTable.Cache[2839] ?? StringTable.DecodeUtf8(2839, 118018, 12);
        }

        public static string LoadText2840()
        {
            return StringTable.Cache[2840] ?? StringTable.DecodeUtf8(2840, 118030, 13);
        }

        public static string LoadText2841()
        {
            return StringTable.Cache[2841] ?? StringTable.DecodeUtf8(2841, 118043, 13);
        }

        /// <summary>
        /// Span 31 at 118056 ends at 118087. Between the long entries 2834 and 2859, every span is
        /// 62 or less, so positions advance in small steps through this stretch.
        /// </summary>
        public static string LoadText2842()
        {
            return StringTable.Cache[2842] ?? StringTable.DecodeUtf8(2842, 118056, 31);
        }

        public static string LoadText2843()
        {
            return StringTable.Cache[2843] ?? StringTable.DecodeUtf8(2843, 118087, 11);
        }

        public static string LoadText2844()
        {
            return StringTable.Cache[2844] ?? StringTable.DecodeUtf8(2844, 118098, 39);
        }

        public static string LoadText2845()
        {
            return StringTable.Cache[2845] ?? StringTable.DecodeUtf8(2845, 118137, 14);
        }

        public static string LoadText2846()
        {
            return StringTable.Cache[2846] ?? StringTable.DecodeUtf8(2846, 118151, 10);
        }

        public static string LoadText2847()
        {
            return StringTable.Cache[2847] ?? StringTable.DecodeUtf8(2847, 118161, 38);
        }

        /// <summary>
        /// Span 6 from 118199 to 118205. Each method takes no arguments and returns a string, so a
        /// caller selects an entry only by which method it calls.
        /// </summary>
        public static string LoadText2848()
        {
            return StringTable.Cache[2848] ?? StringTable.DecodeUtf8(2848, 118199, 6);
        }

        public static string LoadText2849()
        {
            return StringTable.Cache[2849] ?? StringTable.DecodeUtf8(2849, 118205, 15);
        }

        public static string LoadText2850()
        {
            return StringTable.Cache[2850] ?? StringTable.DecodeUtf8(2850, 118220, 27);
        }

        public static string LoadText2851()
        {
            return StringTable.Cache[2851] ?? StringTable.DecodeUtf8(2851, 118247, 25);
        }

        public static string LoadText2852()
        {
            return StringTable.Cache[2852] ?? StringTable.DecodeUtf8(2852, 118272, 8);
        }

        /// <summary>
        /// Span 16: 118280 + 16 = 118296, the start of LoadText2854.
        /// </summary>
        public static string LoadText2853()
        {
            return StringTable.Cache[2853] ?? StringTable.DecodeUtf8(2853, 118280, 16);
        }

        public static string LoadText2854()
        {
            return StringTable.Cache[2854] ?? StringTable.DecodeUtf8(2854, 118296, 26);
        }

        /// <summary>
        /// Spans 27, 23, 24 and 28 for entries 2855 to 2858 bring the position from 118322 to
        /// 118424, the start of the long stretch that follows.
        /// </summary>
        public static string LoadText2855()
        {
            return StringTable.Cache[2855] ?? StringTable.DecodeUtf8(2855, 118322, 27);
        }

        public static string LoadText2856()
        {
            return StringTable.Cache[2856] ?? StringTable.DecodeUtf8(2856, 118349, 23);
        }

        public static string LoadText2857()
        {
            return StringTable.Cache[2857] ?? StringTable.DecodeUtf8(2857, 118372, 24);
        }

        public static string LoadText2858()
        {
            return StringTable.Cache[2858] ?? StringTable.DecodeUtf8(2858, 118396, 28);
        }

        /// <summary>
        /// Entries 2859 to 2863 hold the block's biggest spans: 269, 928, 74, 272 and 979. They
        /// cover 118424 to 120946, 2522 units, which is more than a fifth of the 11862 units the
        /// whole block spans.
        /// </summary>
        public static string LoadText2859()
        {
            return StringTable.Cache[2859] ?? StringTable.DecodeUtf8(2859, 118424, 269);
        }

        /// <summary>
        /// Span 928: 118693 + 928 = 119621, the start of LoadText2861.
        /// </summary>
        public static string LoadText2860()
        {
            return StringTable.Cache[2860] ?? StringTable.DecodeUtf8(2860, 118693, 928);
        }

        public static string LoadText2861()
        {
            return StringTable.Cache[2861] ?? StringTable.DecodeUtf8(2861, 119621, 74);
        }

        public static string LoadText2862()
        {
            return StringTable.Cache[2862] ?? StringTable.DecodeUtf8(2862, 119695, 272);
        }

        /// <summary>
        /// Span 979 is the largest in the block: 119967 + 979 = 120946. While Cache[2863] stays
        /// null, each call decodes this whole range again.
        /// </summary>
        public static string LoadText2863()
        {
            return StringTable.Cache[2863] ?? StringTable.DecodeUtf8(2863, 119967, 979);
        }

        public static string LoadText2864()
        {
            return StringTable.Cache[2864] ?? StringTable.DecodeUtf8(2864, 120946, 15);
        }

        /// <summary>
        /// LoadText2865 and LoadText2866 both have span 3, at 120961 and 120964. The second ends at
        /// 120967 for LoadText2867.
        /// </summary>
        public static string LoadText2865()
        {
            return StringTable.Cache[2865] ?? StringTable.DecodeUtf8(2865, 120961, 3);
        }

        public static string LoadText2866()
        {
            return StringTable.Cache[2866] ?? StringTable.DecodeUtf8(2866, 120964, 3);
        }

        public static string LoadText2867()
        {
            return StringTable.Cache[2867] ?? StringTable.DecodeUtf8(2867, 120967, 7);
        }

        public static string LoadText2868()
        {
            return StringTable.Cache[2868] ?? StringTable.DecodeUtf8(2868, 120974, 20);
        }

        public static string LoadText2869()
        {
            return StringTable.Cache[2869] ?? StringTable.DecodeUtf8(2869, 120994, 19);
        }

        /// <summary>
        /// Span 47: 121013 + 47 = 121060. It is followed by the 5-unit LoadText2871, which ends at
        /// 121065.
        /// </summary>
        public static string LoadText2870()
        {
            return StringTable.Cache[2870] ?? StringTable.DecodeUtf8(2870, 121013, 47);
        }

        public static string LoadText2871()
        {
            return StringTable.Cache[2871] ?? StringTable.DecodeUtf8(2871, 121060, 5);
        }

        public static string LoadText2872()
        {
            return StringTable.Cache[2872] ?? StringTable.DecodeUtf8(2872, 121065, 28);
        }

        public static string LoadText2873()
        {
            return StringTable.Cache[2873] ?? StringTable.DecodeUtf8(2873, 121093, 32);
        }

        public static string LoadText2874()
        {
            return StringTable.Cache[2874] ?? StringTable.DecodeUtf8(2874, 121125, 20);
        }

        /// <summary>
        /// Entries 2875, 2876 and 2877 each span 4, at 121145, 121149 and 121153, ending at 121157.
        /// The repeated span does not link the entries, because their positions never coincide.
        /// </summary>
        public static string LoadText2875()
        {
            return StringTable.Cache[2875] ?? StringTable.DecodeUtf8(2875, 121145, 4);
        }

        public static string LoadText2876()
        {
            return StringTable.Cache[2876] ?? StringTable.DecodeUtf8(2876, 121149, 4);
        }

        public static string LoadText2877()
        {
            return StringTable.Cache[2877] ?? StringTable.DecodeUtf8(2877, 121153, 4);
        }

        /// <summary>
        /// Span 55: 121157 + 55 = 121212, immediately after the three span-4 entries.
        /// </summary>
        public static string LoadText2878()
        {
            return StringTable.Cache[2878] ?? StringTable.DecodeUtf8(2878, 121157, 55);
        }

        public static string LoadText2879()
        {
            return StringTable.Cache[2879] ?? StringTable.DecodeUtf8(2879, 121212, 28);
        }

        public static string LoadText2880()
        {
            return StringTable.Cache[2880] ?? StringTable.DecodeUtf8(2880, 121240, 26);
        }

        public static string LoadText2881()
        {
            return StringTable.Cache[2881] ?? StringTable.DecodeUtf8(2881, 121266, 35);
        }

        public static string LoadText2882()
        {
            return StringTable.Cache[2882] ?? StringTable.DecodeUtf8(2882, 121301, 37);
        }

        public static string LoadText2883()
        {
            return StringTable.Cache[2883] ?? StringTable.DecodeUtf8(2883, 121338, 33);
        }

        /// <summary>
        /// Spans 57, 74, 82, 72 and 64 for entries 2884 to 2888 add up to 349. They take the
        /// position from 121371 to 121720, where the short run from LoadText2889 begins.
        /// </summary>
        public static string LoadText2884()
        {
            return StringTable.Cache[2884] ?? StringTable.DecodeUtf8(2884, 121371, 57);
        }

        public static string LoadText2885()
        {
            return StringTable.Cache[2885] ?? StringTable.DecodeUtf8(2885, 121428, 74);
        }

        public static string LoadText2886()
        {
            return StringTable.Cache[2886] ?? StringTable.DecodeUtf8(2886, 121502, 82);
        }

        public static string LoadText2887()
        {
            return StringTable.Cache[2887] ?? StringTable.DecodeUtf8(2887, 121584, 72);
        }

        public static string LoadText2888()
        {
            return StringTable.Cache[2888] ?? StringTable.DecodeUtf8(2888, 121656, 64);
        }

        /// <summary>
        /// Spans 3, 4, 4, 4 and 4 for entries 2889 to 2893 occupy 121720 to 121739, nineteen units
        /// for five entries. LoadText2894 picks up at 121739.
        /// </summary>
        public static string LoadText2889()
        {
            return StringTable.Cache[2889] ?? StringTable.DecodeUtf8(2889, 121720, 3);
        }

        public static string LoadText2890()
        {
            return StringTable.Cache[2890] ?? StringTable.DecodeUtf8(2890, 121723, 4);
        }

        public static string LoadText2891()
        {
            return StringTable.Cache[2891] ?? StringTable.DecodeUtf8(2891, 121727, 4);
        }

        public static string LoadText2892()
        {
            return StringTable.Cache[2892] ?? StringTable.DecodeUtf8(2892, 121731, 4);
        }

        public static string LoadText2893()
        {
            return StringTable.Cache[2893] ?? StringTable.DecodeUtf8(2893, 121735, 4);
        }

        public static string LoadText2894()
        {
            return StringTable.Cache[2894] ?? StringTable.DecodeUtf8(2894, 121739, 7);
        }

        /// <summary>
        /// Span 1 at 121746 is the last one-unit entry in this block. The next entry, LoadText2896,
        /// starts at 121747.
        /// </summary>
        public static string LoadText2895()
        {
            return StringTable.Cache[2895] ?? StringTable.DecodeUtf8(2895, 121746, 1);
        }

        public static string LoadText2896()
        {
            return StringTable.Cache[2896] ?? StringTable.DecodeUtf8(2896, 121747, 8);
        }

        public static string LoadText2897()
        {
            return StringTable.Cache[2897] ?? StringTable.DecodeUtf8(2897, 121755, 21);
        }

        public static string LoadText2898()
        {
            return StringTable.Cache[2898] ?? StringTable.DecodeUtf8(2898, 121776, 8);
        }

        public static string LoadText2899()
        {
            return StringTable.Cache[2899] ?? StringTable.DecodeUtf8(2899, 121784, 14);
        }

        public static string LoadText2900()
        {
            return StringTable.Cache[2900] ?? StringTable.DecodeUtf8(2900, 121798, 15);
        }

        public static string LoadText2901()
        {
            return StringTable.Cache[2901] ?? StringTable.DecodeUtf8(2901, 121813, 30);
        }

        /// <summary>
        /// Span 3 from 121843 to 121846. Whatever a call returns comes from either the cache slot
        /// or DecodeUtf8, with no third path and no fallback text in this method.
        /// </summary>
        public static string LoadText2902()
        {
            return StringTable.Cache[2902] ?? StringTable.DecodeUtf8(2902, 121843, 3);
        }

        public static string LoadText2903()
        {
            return StringTable.Cache[2903] ?? StringTable.DecodeUtf8(2903, 121846, 16);
        }

        public static string LoadText2904()
        {
            return StringTable.Cache[2904] ?? StringTable.DecodeUtf8(2904, 121862, 16);
        }

        /// <summary>
        /// Entries 2905 and 2906 both span 4, at 121878 and 121882. Entry 2907 then spans 5, from
        /// 121886 to 121891.
        /// </summary>
        public static string LoadText2905()
        {
            return StringTable.Cache[2905] ?? StringTable.DecodeUtf8(2905, 121878, 4);
        }

        public static string LoadText2906()
        {
            return StringTable.Cache[2906] ?? StringTable.DecodeUtf8(2906, 121882, 4);
        }

        public static string LoadText2907()
        {
            return StringTable.Cache[2907] ?? StringTable.DecodeUtf8(2907, 121886, 5);
        }

        public static string LoadText2908()
        {
            return StringTable.Cache[2908] ?? StringTable.DecodeUtf8(2908, 121891, 20);
        }

        /// <summary>
        /// Span 10 from 121911 to 121921, the start of the 4-unit LoadText2910.
        /// </summary>
        public static string LoadText2909()
        {
            return StringTable.Cache[2909] ?? StringTable.DecodeUtf8(2909, 121911, 10);
        }

        public static string LoadText2910()
        {
            return StringTable.Cache[2910] ?? StringTable.DecodeUtf8(2910, 121921, 4);
        }

        public static string LoadText2911()
        {
            return StringTable.Cache[2911] ?? StringTable.DecodeUtf8(2911, 121925, 11);
        }

        public static string LoadText2912()
        {
            return StringTable.Cache[2912] ?? StringTable.DecodeUtf8(2912, 121936, 9);
        }

        public static string LoadText2913()
        {
            return StringTable.Cache[2913] ?? StringTable.DecodeUtf8(2913, 121945, 10);
        }

        /// <summary>
        /// Spans 71, 85, 82 and 83 for entries 2914 to 2917 total 321, moving the position from
        /// 121955 to 122276. The 25-unit LoadText2918 then starts at 122276.
        /// </summary>
        public static string LoadText2914()
        {
            return StringTable.Cache[2914] ?? StringTable.DecodeUtf8(2914, 121955, 71);
        }

        public static string LoadText2915()
        {
            return StringTable.Cache[2915] ?? StringTable.DecodeUtf8(2915, 122026, 85);
        }

        public static string LoadText2916()
        {
            return StringTable.Cache[2916] ?? StringTable.DecodeUtf8(2916, 122111, 82);
        }

        public static string LoadText2917()
        {
            return StringTable.Cache[2917] ?? StringTable.DecodeUtf8(2917, 122193, 83);
        }

        public static string LoadText2918()
        {
            return StringTable.Cache[2918] ?? StringTable.DecodeUtf8(2918, 122276, 25);
        }

        public static string LoadText2919()
        {
            return StringTable.Cache[2919] ?? StringTable.DecodeUtf8(2919, 122301, 16);
        }

        public static string LoadText2920()
        {
            return StringTable.Cache[2920] ?? StringTable.DecodeUtf8(2920, 122317, 17);
        }

        public static string LoadText2921()
        {
            return StringTable.Cache[2921] ?? StringTable.DecodeUtf8(2921, 122334, 20);
        }

        public static string LoadText2922()
        {
            return StringTable.Cache[2922] ?? StringTable.DecodeUtf8(2922, 122354, 29);
        }

        public static string LoadText2923()
        {
            return StringTable.Cache[2923] ?? StringTable.DecodeUtf8(2923, 122383, 18);
        }

        public static string LoadText2924()
        {
            return StringTable.Cache[2924] ?? StringTable.DecodeUtf8(2924, 122401, 13);
        }

        public static string LoadText2925()
        {
            return StringTable.Cache[2925] ?? StringTable.DecodeUtf8(2925, 122414, 23);
        }

        /// <summary>
        /// Span 47: 122437 + 47 = 122484. The cache index and DecodeUtf8's first argument are both
        /// 2926, matching the method number as in every method of the block.
        /// </summary>
        public static string LoadText2926()
        {
            return StringTable.Cache[2926] ?? StringTable.DecodeUtf8(2926, 122437, 47);
        }

        public static string LoadText2927()
        {
            return StringTable.Cache[2927] ?? StringTable.DecodeUtf8(2927, 122484, 17);
        }

        public static string LoadText2928()
        {
            return StringTable.Cache[2928] ?? StringTable.DecodeUtf8(2928, 122501, 34);
        }

        public static string LoadText2929()
        {
            return StringTable.Cache[2929] ?? StringTable.DecodeUtf8(2929, 122535, 5);
        }

        public static string LoadText2930()
        {
            return StringTable.Cache[2930] ?? StringTable.DecodeUtf8(2930, 122540, 36);
        }

        public static string LoadText2931()
        {
            return StringTable.Cache[2931] ?? StringTable.DecodeUtf8(2931, 122576, 13);
        }

        /// <summary>
        /// Span 127: 122589 + 127 = 122716, the largest span since LoadText2863.
        /// </summary>
        public static string LoadText2932()
        {
            return StringTable.Cache[2932] ?? StringTable.DecodeUtf8(2932, 122589, 127);
        }

        public static string LoadText2933()
        {
            return StringTable.Cache[2933] ?? StringTable.DecodeUtf8(2933, 122716, 23);
        }

        public static string LoadText2934()
        {
            return StringTable.Cache[2934] ?? StringTable.DecodeUtf8(2934, 122739, 7);
        }

        public static string LoadText2935()
        {
            return StringTable.Cache[2935] ?? StringTable.DecodeUtf8(2935, 122746, 26);
        }

        public static string LoadText2936()
        {
            return StringTable.Cache[2936] ?? StringTable.DecodeUtf8(2936, 122772, 19);
        }

        public static string LoadText2937()
        {
            return StringTable.Cache[2937] ?? StringTable.DecodeUtf8(2937, 122791, 26);
        }

        /// <summary>
        /// LoadText2938 and LoadText2939 both use span 20, at 122817 and 122837. The pair ends at
        /// 122857, where the 55-unit LoadText2940 begins.
        /// </summary>
        public static string LoadText2938()
        {
            return StringTable.Cache[2938] ?? StringTable.DecodeUtf8(2938, 122817, 20);
        }

        public static string LoadText2939()
        {
            return StringTable.Cache[2939] ?? StringTable.DecodeUtf8(2939, 122837, 20);
        }

        public static string LoadText2940()
        {
            return StringTable.Cache[2940] ?? StringTable.DecodeUtf8(2940, 122857, 55);
        }

        public static string LoadText2941()
        {
            return StringTable.Cache[2941] ?? StringTable.DecodeUtf8(2941, 122912, 23);
        }

        public static string LoadText2942()
        {
            return StringTable.Cache[2942] ?? StringTable.DecodeUtf8(2942, 122935, 20);
        }

        public static string LoadText2943()
        {
            return StringTable.Cache[2943] ?? StringTable.DecodeUtf8(2943, 122955, 4);
        }

        public static string LoadText2944()
        {
            return StringTable.Cache[2944] ?? StringTable.DecodeUtf8(2944, 122959, 5);
        }

        /// <summary>
        /// Spans 4, 5 and 7 for entries 2943 to 2945 take the position from 122955 to 122971.
        /// </summary>
        public static string LoadText2945()
        {
            return StringTable.Cache[2945] ?? StringTable.DecodeUtf8(2945, 122964, 7);
        }

        public static string LoadText2946()
        {
            return StringTable.Cache[2946] ?? StringTable.DecodeUtf8(2946, 122971, 29);
        }

        public static string LoadText2947()
        {
            return StringTable.Cache[2947] ?? StringTable.DecodeUtf8(2947, 123000, 25);
        }

        public static string LoadText2948()
        {
            return StringTable.Cache[2948] ?? StringTable.DecodeUtf8(2948, 123025, 29);
        }

        public static string LoadText2949()
        {
            return StringTable.Cache[2949] ?? StringTable.DecodeUtf8(2949, 123054, 44);
        }

        public static string LoadText2950()
        {
            return StringTable.Cache[2950] ?? StringTable.DecodeUtf8(2950, 123098, 38);
        }

        public static string LoadText2951()
        {
            return StringTable.Cache[2951] ?? StringTable.DecodeUtf8(2951, 123136, 23);
        }

        public static string LoadText2952()
        {
            return StringTable.Cache[2952] ?? StringTable.DecodeUtf8(2952, 123159, 42);
        }

        /// <summary>
        /// Span 74 from 123201 to 123275. A cache hit here skips DecodeUtf8 entirely, so its
        /// arguments 2953, 123201 and 74 only matter on a miss.
        /// </summary>
        public static string LoadText2953()
        {
            return StringTable.Cache[2953] ?? StringTable.DecodeUtf8(2953, 123201, 74);
        }

        public static string LoadText2954()
        {
            return StringTable.Cache[2954] ?? StringTable.DecodeUtf8(2954, 123275, 19);
        }

        public static string LoadText2955()
        {
            return StringTable.Cache[2955] ?? StringTable.DecodeUtf8(2955, 123294, 24);
        }

        public static string LoadText2956()
        {
            return StringTable.Cache[2956] ?? StringTable.DecodeUtf8(2956, 123318, 20);
        }

        public static string LoadText2957()
        {
            return StringTable.Cache[2957] ?? StringTable.DecodeUtf8(2957, 123338, 28);
        }

        /// <summary>
        /// Span 7: 123366 + 7 = 123373, the start of LoadText2959.
        /// </summary>
        public static string LoadText2958()
        {
            return StringTable.Cache[2958] ?? StringTable.DecodeUtf8(2958, 123366, 7);
        }

        public static string LoadText2959()
        {
            return StringTable.Cache[2959] ?? StringTable.DecodeUtf8(2959, 123373, 19);
        }

        public static string LoadText2960()
        {
            return StringTable.Cache[2960] ?? StringTable.DecodeUtf8(2960, 123392, 21);
        }

        public static string LoadText2961()
        {
            return StringTable.Cache[2961] ?? StringTable.DecodeUtf8(2961, 123413, 72);
        }

        public static string LoadText2962()
        {
            return StringTable.Cache[2962] ?? StringTable.DecodeUtf8(2962, 123485, 20);
        }

        /// <summary>
        /// Span 102: 123505 + 102 = 123607, the first span above 100 since LoadText2932.
        /// </summary>
        public static string LoadText2963()
        {
            return StringTable.Cache[2963] ?? StringTable.DecodeUtf8(2963, 123505, 102);
        }

        public static string LoadText2964()
        {
            return StringTable.Cache[2964] ?? StringTable.DecodeUtf8(2964, 123607, 18);
        }

        public static string LoadText2965()
        {
            return StringTable.Cache[2965] ?? StringTable.DecodeUtf8(2965, 123625, 50);
        }

        public static string LoadText2966()
        {
            return StringTable.Cache[2966] ?? StringTable.DecodeUtf8(2966, 123675, 19);
        }

        public static string LoadText2967()
        {
            return StringTable.Cache[2967] ?? StringTable.DecodeUtf8(2967, 123694, 7);
        }

        /// <summary>
        /// LoadText2968 and LoadText2969 both span 20, at 123701 and 123721, ending at 123741.
        /// </summary>
        public static string LoadText2968()
        {
            return StringTable.Cache[2968] ?? StringTable.DecodeUtf8(2968, 123701, 20);
        }

        public static string LoadText2969()
        {
            return StringTable.Cache[2969] ?? StringTable.DecodeUtf8(2969, 123721, 20);
        }

        public static string LoadText2970()
        {
            return StringTable.Cache[2970] ?? StringTable.DecodeUtf8(2970, 123741, 13);
        }

        public static string LoadText2971()
        {
            return StringTable.Cache[2971] ?? StringTable.DecodeUtf8(2971, 123754, 20);
        }

        public static string LoadText2972()
        {
            return StringTable.Cache[2972] ?? StringTable.DecodeUtf8(2972, 123774, 10);
        }

        public static string LoadText2973()
        {
            return StringTable.Cache[2973] ?? StringTable.DecodeUtf8(2973, 123784, 24);
        }

        /// <summary>
        /// Span 101 from 123808 to 123909. LoadText2975 follows with 46 units, reaching 123955.
        /// </summary>
        public static string LoadText2974()
        {
            return StringTable.Cache[2974] ?? StringTable.DecodeUtf8(2974, 123808, 101);
        }

        public static string LoadText2975()
        {
            return StringTable.Cache[2975] ?? StringTable.DecodeUtf8(2975, 123909, 46);
        }

        public static string LoadText2976()
        {
            return StringTable.Cache[2976] ?? StringTable.DecodeUtf8(2976, 123955, 26);
        }

        public static string LoadText2977()
        {
            return StringTable.Cache[2977] ?? StringTable.DecodeUtf8(2977, 123981, 22);
        }

        public static string LoadText2978()
        {
            return StringTable.Cache[2978] ?? StringTable.DecodeUtf8(2978, 124003, 12);
        }

        public static string LoadText2979()
        {
            return StringTable.Cache[2979] ?? StringTable.DecodeUtf8(2979, 124015, 13);
        }

        /// <summary>
        /// Span 73: 124028 + 73 = 124101. It is the longest entry between LoadText2974 and
        /// LoadText2988.
        /// </summary>
        public static string LoadText2980()
        {
            return StringTable.Cache[2980] ?? StringTable.DecodeUtf8(2980, 124028, 73);
        }

        public static string LoadText2981()
        {
            return StringTable.Cache[2981] ?? StringTable.DecodeUtf8(2981, 124101, 14);
        }

        public static string LoadText2982()
        {
            return StringTable.Cache[2982] ?? StringTable.DecodeUtf8(2982, 124115, 13);
        }

        public static string LoadText2983()
        {
            return StringTable.Cache[2983] ?? StringTable.DecodeUtf8(2983, 124128, 18);
        }

        public static string LoadText2984()
        {
            return StringTable.Cache[2984] ?? StringTable.DecodeUtf8(2984, 124146, 9);
        }

        public static string LoadText2985()
        {
            return StringTable.Cache[2985] ?? StringTable.DecodeUtf8(2985, 124155, 20);
        }

        /// <summary>
        /// Entries 2985 and 2986 both span 20, at 124155 and 124175, reaching 124195 for
        /// LoadText2987.
        /// </summary>
        public static string LoadText2986()
        {
            return StringTable.Cache[2986] ?? StringTable.DecodeUtf8(2986, 124175, 20);
        }

        public static string LoadText2987()
        {
            return StringTable.Cache[2987] ?? StringTable.DecodeUtf8(2987, 124195, 25);
        }

        /// <summary>
        /// Span 82 from 124220 to 124302, followed by the 5-unit LoadText2989.
        /// </summary>
        public static string LoadText2988()
        {
            return StringTable.Cache[2988] ?? StringTable.DecodeUtf8(2988, 124220, 82);
        }

        public static string LoadText2989()
        {
            return StringTable.Cache[2989] ?? StringTable.DecodeUtf8(2989, 124302, 5);
        }

        public static string LoadText2990()
        {
            return StringTable.Cache[2990] ?? StringTable.DecodeUtf8(2990, 124307, 23);
        }

        public static string LoadText2991()
        {
            return StringTable.Cache[2991] ?? StringTable.DecodeUtf8(2991, 124330, 22);
        }

        public static string LoadText2992()
        {
            return StringTable.Cache[2992] ?? StringTable.DecodeUtf8(2992, 124352, 17);
        }

        public static string LoadText2993()
        {
            return StringTable.Cache[2993] ?? StringTable.DecodeUtf8(2993, 124369, 19);
        }

        public static string LoadText2994()
        {
            return StringTable.Cache[2994] ?? StringTable.DecodeUtf8(2994, 124388, 20);
        }

        /// <summary>
        /// Span 38: 124408 + 38 = 124446, after the 20-unit LoadText2994.
        /// </summary>
        public static string LoadText2995()
        {
            return StringTable.Cache[2995] ?? StringTable.DecodeUtf8(2995, 124408, 38);
        }

        public static string LoadText2996()
        {
            return StringTable.Cache[2996] ?? StringTable.DecodeUtf8(2996, 124446, 12);
        }

        public static string LoadText2997()
        {
            return StringTable.Cache[2997] ?? StringTable.DecodeUtf8(2997, 124458, 21);
        }

        public static string LoadText2998()
        {
            return StringTable.Cache[2998] ?? StringTable.DecodeUtf8(2998, 124479, 10);
        }

        public static string LoadText2999()
        {
            return StringTable.Cache[2999] ?? StringTable.DecodeUtf8(2999, 124489, 23);
        }

        /// <summary>
        /// Entry numbers and positions move independently. LoadText2737 is 263 entries back, and
        /// since then the position has grown from 114733 to 124512, 9779 units, because each step
        /// adds a span rather than a fixed width.
        /// </summary>
        public static string LoadText3000()
        {
            return StringTable.Cache[3000] ?? StringTable.DecodeUtf8(3000, 124512, 64);
        }

        public static string LoadText3001()
        {
            return StringTable.Cache[3001] ?? StringTable.DecodeUtf8(3001, 124576, 37);
        }

        public static string LoadText3002()
        {
            return StringTable.Cache[3002] ?? StringTable.DecodeUtf8(3002, 124613, 21);
        }

        public static string LoadText3003()
        {
            return StringTable.Cache[3003] ?? StringTable.DecodeUtf8(3003, 124634, 36);
        }

        public static string LoadText3004()
        {
            return StringTable.Cache[3004] ?? StringTable.DecodeUtf8(3004, 124670, 18);
        }

        public static string LoadText3005()
        {
            return StringTable.Cache[3005] ?? StringTable.DecodeUtf8(3005, 124688, 16);
        }

        public static string LoadText3006()
        {
            return StringTable.Cache[3006] ?? StringTable.DecodeUtf8(3006, 124704, 14);
        }

        public static string LoadText3007()
        {
            return StringTable.Cache[3007] ?? StringTable.DecodeUtf8(3007, 124718, 56);
        }

        public static string LoadText3008()
        {
            return StringTable.Cache[3008] ?? StringTable.DecodeUtf8(3008, 124774, 12);
        }

        public static string LoadText3009()
        {
            return StringTable.Cache[3009] ?? StringTable.DecodeUtf8(3009, 124786, 10);
        }

        public static string LoadText3010()
        {
            return StringTable.Cache[3010] ?? StringTable.DecodeUtf8(3010, 124796, 10);
        }

        public static string LoadText3011()
        {
            return StringTable.Cache[3011] ?? StringTable.DecodeUtf8(3011, 124806, 32);
        }

        /// <summary>
        /// Spans 93, 80 and 77 for entries 3012 to 3014 total 250, covering 124838 to 125088.
        /// </summary>
        public static string LoadText3012()
        {
            return StringTable.Cache[3012] ?? StringTable.DecodeUtf8(3012, 124838, 93);
        }

        public static string LoadText3013()
        {
            return StringTable.Cache[3013] ?? StringTable.DecodeUtf8(3013, 124931, 80);
        }

        public static string LoadText3014()
        {
            return StringTable.Cache[3014] ?? StringTable.DecodeUtf8(3014, 125011, 77);
        }

        public static string LoadText3015()
        {
            return StringTable.Cache[3015] ?? StringTable.DecodeUtf8(3015, 125088, 27);
        }

        public static string LoadText3016()
        {
            return StringTable.Cache[3016] ?? StringTable.DecodeUtf8(3016, 125115, 16);
        }

        public static string LoadText3017()
        {
            return StringTable.Cache[3017] ?? StringTable.DecodeUtf8(3017, 125131, 37);
        }

        /// <summary>
        /// Span 23 from 125168 to 125191. LoadText3019 then adds 37, reaching 125228.
        /// </summary>
        public static string LoadText3018()
        {
            return StringTable.Cache[3018] ?? StringTable.DecodeUtf8(3018, 125168, 23);
        }

        public static string LoadText3019()
        {
            return StringTable.Cache[3019] ?? StringTable.DecodeUtf8(3019, 125191, 37);
        }

        public static string LoadText3020()
        {
            return StringTable.Cache[3020] ?? StringTable.DecodeUtf8(3020, 125228, 17);
        }

        public static string LoadText3021()
        {
            return StringTable.Cache[3021] ?? StringTable.DecodeUtf8(3021, 125245, 22);
        }

        public static string LoadText3022()
        {
            return StringTable.Cache[3022] ?? StringTable.DecodeUtf8(3022, 125267, 8);
        }

        public static string LoadText3023()
        {
            return StringTable.Cache[3023] ?? StringTable.DecodeUtf8(3023, 125275, 9);
        }

        /// <summary>
        /// Span 2: 125284 + 2 = 125286. Spans 5, 3 and 2 for entries 3027 to 3029 later run from
        /// 125328 to 125338.
        /// </summary>
        public static string LoadText3024()
        {
            return StringTable.Cache[3024] ?? StringTable.DecodeUtf8(3024, 125284, 2);
        }

        public static string LoadText3025()
        {
            return StringTable.Cache[3025] ?? StringTable.DecodeUtf8(3025, 125286, 31);
        }

        public static string LoadText3026()
        {
            return StringTable.Cache[3026] ?? StringTable.DecodeUtf8(3026, 125317, 11);
        }

        public static string LoadText3027()
        {
            return StringTable.Cache[3027] ?? StringTable.DecodeUtf8(3027, 125328, 5);
        }

        public static string LoadText3028()
        {
            return StringTable.Cache[3028] ?? StringTable.DecodeUtf8(3028, 125333, 3);
        }

        public static string LoadText3029()
        {
            return StringTable.Cache[3029] ?? StringTable.DecodeUtf8(3029, 125336, 2);
        }

        /// <summary>
        /// Span 8 from 125338 to 125346, the start of the 21-unit LoadText3031.
        /// </summary>
        public static string LoadText3030()
        {
            return StringTable.Cache[3030] ?? StringTable.DecodeUtf8(3030, 125338, 8);
        }

        public static string LoadText3031()
        {
            return StringTable.Cache[3031] ?? StringTable.DecodeUtf8(3031, 125346, 21);
        }

        public static string LoadText3032()
        {
            return StringTable.Cache[3032] ?? StringTable.DecodeUtf8(3032, 125367, 8);
        }

        public static string LoadText3033()
        {
            return StringTable.Cache[3033] ?? StringTable.DecodeUtf8(3033, 125375, 24);
        }

        public static string LoadText3034()
        {
            return StringTable.Cache[3034] ?? StringTable.DecodeUtf8(3034, 125399, 43);
        }

        public static string LoadText3035()
        {
            return StringTable.Cache[3035] ?? StringTable.DecodeUtf8(3035, 125442, 8);
        }

        /// <summary>
        /// Span 60: 125450 + 60 = 125510.
        /// </summary>
        public static string LoadText3036()
        {
            return StringTable.Cache[3036] ?? StringTable.DecodeUtf8(3036, 125450, 60);
        }

        public static string LoadText3037()
        {
            return StringTable.Cache[3037] ?? StringTable.DecodeUtf8(3037, 125510, 8);
        }

        public static string LoadText3038()
        {
            return StringTable.Cache[3038] ?? StringTable.DecodeUtf8(3038, 125518, 5);
        }

        public static string LoadText3039()
        {
            return StringTable.Cache[3039] ?? StringTable.DecodeUtf8(3039, 125523, 11);
        }

        /// <summary>
        /// Span 44: 125534 + 44 = 125578, the start of LoadText3041.
        /// </summary>
        public static string LoadText3040()
        {
            return StringTable.Cache[3040] ?? StringTable.DecodeUtf8(3040, 125534, 44);
        }

        public static string LoadText3041()
        {
            return StringTable.Cache[3041] ?? StringTable.DecodeUtf8(3041, 125578, 9);
        }

        public static string LoadText3042()
        {
            return StringTable.Cache[3042] ?? StringTable.DecodeUtf8(3042, 125587, 17);
        }

        /// <summary>
        /// Span 458 is the only long entry near the end of the block: 125604 + 458 = 126062, where
        /// LoadText3044 starts.
        /// </summary>
        public static string LoadText3043()
        {
            return StringTable.Cache[3043] ?? StringTable.DecodeUtf8(3043, 125604, 458);
        }

        /// <summary>
        /// LoadText3044 and LoadText3045 both span 24, at 126062 and 126086, so LoadText3046 begins
        /// at 126110.
        /// </summary>
        public static string LoadText3044()
        {
            return StringTable.Cache[3044] ?? StringTable.DecodeUtf8(3044, 126062, 24);
        }

        public static string LoadText3045()
        {
            return StringTable.Cache[3045] ?? StringTable.DecodeUtf8(3045, 126086, 24);
        }

        public static string LoadText3046()
        {
            return StringTable.Cache[3046] ?? StringTable.DecodeUtf8(3046, 126110, 30);
        }

        public static string LoadText3047()
        {
            return StringTable.Cache[3047] ?? StringTable.DecodeUtf8(3047, 126140, 14);
        }

        public static string LoadText3048()
        {
            return StringTable.Cache[3048] ?? StringTable.DecodeUtf8(3048, 126154, 16);
        }

        public static string LoadText3049()
        {
            return StringTable.Cache[3049] ?? StringTable.DecodeUtf8(3049, 126170, 8);
        }

        public static string LoadText3050()
        {
            return StringTable.Cache[3050] ?? StringTable.DecodeUtf8(3050, 126178, 20);
        }

        public static string LoadText3051()
        {
            return StringTable.Cache[3051] ?? StringTable.DecodeUtf8(3051, 126198, 21);
        }

        public static string LoadText3052()
        {
            return StringTable.Cache[3052] ?? StringTable.DecodeUtf8(3052, 126219, 26);
        }

        /// <summary>
        /// Spans 49 and 45 for entries 3053 and 3054 run from 126245 to 126339.
        /// </summary>
        public static string LoadText3053()
        {
            return StringTable.Cache[3053] ?? StringTable.DecodeUtf8(3053, 126245, 49);
        }

        public static string LoadText3054()
        {
            return StringTable.Cache[3054] ?? StringTable.DecodeUtf8(3054, 126294, 45);
        }

        public static string LoadText3055()
        {
            return StringTable.Cache[3055] ?? StringTable.DecodeUtf8(3055, 126339, 8);
        }

        /// <summary>
        /// Span 84: 126347 + 84 = 126431. It is the largest of the final entries after
        /// LoadText3043.
        /// </summary>
        public static string LoadText3056()
        {
            return StringTable.Cache[3056] ?? StringTable.DecodeUtf8(3056, 126347, 84);
        }

        public static string LoadText3057()
        {
            return StringTable.Cache[3057] ?? StringTable.DecodeUtf8(3057, 126431, 6);
        }

        public static string LoadText3058()
        {
            return StringTable.Cache[3058] ?? StringTable.DecodeUtf8(3058, 126437, 10);
        }

        public static string LoadText3059()
        {
            return StringTable.Cache[3059] ?? StringTable.DecodeUtf8(3059, 126447, 5);
        }

        public static string LoadText3060()
        {
            return StringTable.Cache[3060] ?? StringTable.DecodeUtf8(3060, 126452, 10);
        }

        /// <summary>
        /// Span 29 from 126462 to 126491, the start of LoadText3062.
        /// </summary>
        public static string LoadText3061()
        {
            return StringTable.Cache[3061] ?? StringTable.DecodeUtf8(3061, 126462, 29);
        }

        public static string LoadText3062()
        {
            return StringTable.Cache[3062] ?? StringTable.DecodeUtf8(3062, 126491, 12);
        }

        public static string LoadText3063()
        {
            return StringTable.Cache[3063] ?? StringTable.DecodeUtf8(3063, 126503, 41);
        }

        public static string LoadText3064()
        {
            return StringTable.Cache[3064] ?? StringTable.DecodeUtf8(3064, 126544, 6);
        }

        public static string LoadText3065()
        {
            return StringTable.Cache[3065] ?? StringTable.DecodeUtf8(3065, 126550, 10);
        }

        /// <summary>
        /// LoadText3065 and LoadText3066 both span 10, at 126550 and 126560, so LoadText3067 starts
        /// at 126570.
        /// </summary>
        public static string LoadText3066()
        {
            return StringTable.Cache[3066] ?? StringTable.DecodeUtf8(3066, 126560, 10);
        }

        public static string LoadText3067()
        {
            return StringTable.Cache[3067] ?? StringTable.DecodeUtf8(3067, 126570, 13);
        }

        /// <summary>
        /// The block ends here: 126583 + 12 = 126595. Across all 332 entries the spans add up to
        /// 126595 - 114733 = 11862 units, about 36 per entry. An entry appended after this one
        /// would start at 126595.
        /// </summary>
        public static string LoadText3068()
        {
            return StringTable.Cache[3068] ?? StringTable.DecodeUtf8(3068, 126583, 12);
        }
    }
}
