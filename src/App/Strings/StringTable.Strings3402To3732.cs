/*
 * Returns fixed interface texts by number, each through its own static accessor that checks a
 * shared static Cache slot first and calls DecodeUtf8 only when that slot is null. Every accessor
 * passes DecodeUtf8 three values: its own number, which is also its Cache index; the start offset
 * of its text in the stored block; and the text's length. The spans sit end to end, so each start
 * equals the previous start plus the previous length. Entries 3402 through 3732 therefore cover
 * one unbroken run from offset 145692 up to 154403, which is 8711 units in all. Cache must accept
 * every index up to 3732.
 */
namespace App.Strings;

internal partial class StringTable
{
    /// <summary>
    /// Every accessor below has this same shape, and its number appears in four places: the method
    /// name, both Cache indexings, and the first DecodeUtf8 argument. All four must agree. If the
    /// Cache index and the DecodeUtf8 number differ, the null test and the decode refer to
    /// different entries. The ternary evaluates DecodeUtf8 only on the null branch, so on a hit the
    /// offset and length literals are never used. Because the class is internal, these public
    /// methods are reachable only inside the assembly.
    /// </summary>
    public static string GetString3402()
    {
        // Start 145692 with length 25 ends just before 145717, which is exactly where
        // GetString3403 begins. This first start anchors the whole run, so moving it means moving
        // every later start as well.
        return ((StringTable.Cache[3402] == null) ? StringTable.DecodeUtf8(3402, 145692, 25) : StringTable.Cache[3402]);
    }

    public static string GetString3403()
    {
        // 145717 + 41 = 145758, the start used by GetString3404. Any change to this length without
        // matching changes to the later starts would leave a gap or an overlap.
        return ((StringTable.Cache[3403] == null) ? StringTable.DecodeUtf8(3403, 145717, 41) : StringTable.Cache[3403]);
    }

    public static string GetString3404()
    {
        // 145758 + 10 = 145768, the start of GetString3405. On a miss, the result is whatever
        // DecodeUtf8 returns for this span.
        return ((StringTable.Cache[3404] == null) ? StringTable.DecodeUtf8(3404, 145758, 10) : StringTable.Cache[3404]);
    }

    public static string GetString3405()
    {
        // Length 8 covers offsets 145768 through 145775, so GetString3406 starts at 145776.
        return ((StringTable.Cache[3405] == null) ? StringTable.DecodeUtf8(3405, 145768, 8) : StringTable.Cache[3405]);
    }

    public static string GetString3406()
    {
        // 145776 + 14 = 145790, the start of GetString3407.
        return ((StringTable.Cache[3406] == null) ? StringTable.DecodeUtf8(3406, 145776, 14) : StringTable.Cache[3406]);
    }

    public static string GetString3407()
    {
        // A 5-unit span, 145790 through 145794. When Cache[3407] is non-null, these numbers are
        // skipped and the stored value is returned instead.
        return ((StringTable.Cache[3407] == null) ? StringTable.DecodeUtf8(3407, 145790, 5) : StringTable.Cache[3407]);
    }

    public static string GetString3408()
    {
        // 145795 + 8 = 145803, which is where GetString3409 begins.
        return ((StringTable.Cache[3408] == null) ? StringTable.DecodeUtf8(3408, 145795, 8) : StringTable.Cache[3408]);
    }

    public static string GetString3409()
    {
        // 145803 + 12 = 145815, the start of GetString3410.
        return ((StringTable.Cache[3409] == null) ? StringTable.DecodeUtf8(3409, 145803, 12) : StringTable.Cache[3409]);
    }

    public static string GetString3410()
    {
        // A 4-unit span ends at 145819, the start of GetString3411.
        return ((StringTable.Cache[3410] == null) ? StringTable.DecodeUtf8(3410, 145815, 4) : StringTable.Cache[3410]);
    }

    public static string GetString3411()
    {
        // 145819 + 8 = 145827, the start of GetString3412.
        return ((StringTable.Cache[3411] == null) ? StringTable.DecodeUtf8(3411, 145819, 8) : StringTable.Cache[3411]);
    }

    public static string GetString3412()
    {
        // Length 2 is one of the two shortest spans in this run; the other belongs to
        // GetString3656. It covers 145827 and 145828, and GetString3413 starts at 145829. No entry
        // here has length zero.
        return ((StringTable.Cache[3412] == null) ? StringTable.DecodeUtf8(3412, 145827, 2) : StringTable.Cache[3412]);
    }

    public static string GetString3413()
    {
        // 145829 + 23 = 145852, the start of GetString3414.
        return ((StringTable.Cache[3413] == null) ? StringTable.DecodeUtf8(3413, 145829, 23) : StringTable.Cache[3413]);
    }

    public static string GetString3414()
    {
        // 145852 + 24 = 145876, the start of GetString3415.
        return ((StringTable.Cache[3414] == null) ? StringTable.DecodeUtf8(3414, 145852, 24) : StringTable.Cache[3414]);
    }

    public static string GetString3415()
    {
        // 145876 + 51 = 145927, the start of GetString3416. Longer spans follow the same
        // null-check path as short ones; nothing here branches on length.
        return ((StringTable.Cache[3415] == null) ? StringTable.DecodeUtf8(3415, 145876, 51) : StringTable.Cache[3415]);
    }

    public static string GetString3416()
    {
        // 145927 + 59 = 145986, the start of GetString3417.
        return ((StringTable.Cache[3416] == null) ? StringTable.DecodeUtf8(3416, 145927, 59) : StringTable.Cache[3416]);
    }

    public static string GetString3417()
    {
        // A 152-unit span, one of the longest here, runs from 145986 to 146137. GetString3418
        // therefore starts at 146138.
        return ((StringTable.Cache[3417] == null) ? StringTable.DecodeUtf8(3417, 145986, 152) : StringTable.Cache[3417]);
    }

    public static string GetString3418()
    {
        // 146138 + 27 = 146165, the start of GetString3419.
        return ((StringTable.Cache[3418] == null) ? StringTable.DecodeUtf8(3418, 146138, 27) : StringTable.Cache[3418]);
    }

    public static string GetString3419()
    {
        // 146165 + 11 = 146176, the start of GetString3420.
        return ((StringTable.Cache[3419] == null) ? StringTable.DecodeUtf8(3419, 146165, 11) : StringTable.Cache[3419]);
    }

    public static string GetString3420()
    {
        // 146176 + 24 = 146200, the start of GetString3421.
        return ((StringTable.Cache[3420] == null) ? StringTable.DecodeUtf8(3420, 146176, 24) : StringTable.Cache[3420]);
    }

    public static string GetString3421()
    {
        // 146200 + 16 = 146216, the start of GetString3422.
        return ((StringTable.Cache[3421] == null) ? StringTable.DecodeUtf8(3421, 146200, 16) : StringTable.Cache[3421]);
    }

    public static string GetString3422()
    {
        // 146216 + 35 = 146251, the start of GetString3423.
        return ((StringTable.Cache[3422] == null) ? StringTable.DecodeUtf8(3422, 146216, 35) : StringTable.Cache[3422]);
    }

    public static string GetString3423()
    {
        return ((StringTable.Cache[3423] == null) ? StringTable.DecodeUtf8(3423, 146251, 17) : StringTable.Cache[3423]);
    }

    public static string GetString3424()
    {
        // 146268 + 61 = 146329, the start of GetString3425.
        return ((StringTable.Cache[3424] == null) ? StringTable.DecodeUtf8(3424, 146268, 61) : StringTable.Cache[3424]);
    }

    public static string GetString3425()
    {
        return ((StringTable.Cache[3425] == null) ? StringTable.DecodeUtf8(3425, 146329, 33) : StringTable.Cache[3425]);
    }

    public static string GetString3426()
    {
        // 146362 + 8 = 146370, the start of GetString3427.
        return ((StringTable.Cache[3426] == null) ? StringTable.DecodeUtf8(3426, 146362, 8) : StringTable.Cache[3426]);
    }

    public static string GetString3427()
    {
        return ((StringTable.Cache[3427] == null) ? StringTable.DecodeUtf8(3427, 146370, 29) : StringTable.Cache[3427]);
    }

    public static string GetString3428()
    {
        // 146399 + 27 = 146426, the start of GetString3429.
        return ((StringTable.Cache[3428] == null) ? StringTable.DecodeUtf8(3428, 146399, 27) : StringTable.Cache[3428]);
    }

    public static string GetString3429()
    {
        return ((StringTable.Cache[3429] == null) ? StringTable.DecodeUtf8(3429, 146426, 15) : StringTable.Cache[3429]);
    }

    public static string GetString3430()
    {
        // 146441 + 38 = 146479, the start of GetString3431.
        return ((StringTable.Cache[3430] == null) ? StringTable.DecodeUtf8(3430, 146441, 38) : StringTable.Cache[3430]);
    }

    public static string GetString3431()
    {
        // 146479 + 47 = 146526, the start of GetString3432.
        return ((StringTable.Cache[3431] == null) ? StringTable.DecodeUtf8(3431, 146479, 47) : StringTable.Cache[3431]);
    }

    public static string GetString3432()
    {
        return ((StringTable.Cache[3432] == null) ? StringTable.DecodeUtf8(3432, 146526, 11) : StringTable.Cache[3432]);
    }

    public static string GetString3433()
    {
        // A 3-unit span, 146537 through 146539, so GetString3434 starts at 146540.
        return ((StringTable.Cache[3433] == null) ? StringTable.DecodeUtf8(3433, 146537, 3) : StringTable.Cache[3433]);
    }

    public static string GetString3434()
    {
        return ((StringTable.Cache[3434] == null) ? StringTable.DecodeUtf8(3434, 146540, 8) : StringTable.Cache[3434]);
    }

    public static string GetString3435()
    {
        return ((StringTable.Cache[3435] == null) ? StringTable.DecodeUtf8(3435, 146548, 11) : StringTable.Cache[3435]);
    }

    public static string GetString3436()
    {
        return ((StringTable.Cache[3436] == null) ? StringTable.DecodeUtf8(3436, 146559, 17) : StringTable.Cache[3436]);
    }

    public static string GetString3437()
    {
        // 146576 + 6 = 146582, the start of GetString3438.
        return ((StringTable.Cache[3437] == null) ? StringTable.DecodeUtf8(3437, 146576, 6) : StringTable.Cache[3437]);
    }

    public static string GetString3438()
    {
        return ((StringTable.Cache[3438] == null) ? StringTable.DecodeUtf8(3438, 146582, 28) : StringTable.Cache[3438]);
    }

    public static string GetString3439()
    {
        // This entry has the same length of 28 as GetString3438, yet the two starts differ: 146582
        // there and 146610 here. An equal length never means a shared span. 146610 + 28 = 146638.
        return ((StringTable.Cache[3439] == null) ? StringTable.DecodeUtf8(3439, 146610, 28) : StringTable.Cache[3439]);
    }

    public static string GetString3440()
    {
        // 146638 + 39 = 146677, the start of GetString3441.
        return ((StringTable.Cache[3440] == null) ? StringTable.DecodeUtf8(3440, 146638, 39) : StringTable.Cache[3440]);
    }

    public static string GetString3441()
    {
        return ((StringTable.Cache[3441] == null) ? StringTable.DecodeUtf8(3441, 146677, 22) : StringTable.Cache[3441]);
    }

    public static string GetString3442()
    {
        return ((StringTable.Cache[3442] == null) ? StringTable.DecodeUtf8(3442, 146699, 19) : StringTable.Cache[3442]);
    }

    public static string GetString3443()
    {
        return ((StringTable.Cache[3443] == null) ? StringTable.DecodeUtf8(3443, 146718, 13) : StringTable.Cache[3443]);
    }

    public static string GetString3444()
    {
        // 146731 + 109 = 146840, the start of GetString3445.
        return ((StringTable.Cache[3444] == null) ? StringTable.DecodeUtf8(3444, 146731, 109) : StringTable.Cache[3444]);
    }

    public static string GetString3445()
    {
        return ((StringTable.Cache[3445] == null) ? StringTable.DecodeUtf8(3445, 146840, 30) : StringTable.Cache[3445]);
    }

    public static string GetString3446()
    {
        return ((StringTable.Cache[3446] == null) ? StringTable.DecodeUtf8(3446, 146870, 21) : StringTable.Cache[3446]);
    }

    public static string GetString3447()
    {
        // 146891 + 34 = 146925, the start of GetString3448.
        return ((StringTable.Cache[3447] == null) ? StringTable.DecodeUtf8(3447, 146891, 34) : StringTable.Cache[3447]);
    }

    public static string GetString3448()
    {
        return ((StringTable.Cache[3448] == null) ? StringTable.DecodeUtf8(3448, 146925, 15) : StringTable.Cache[3448]);
    }

    public static string GetString3449()
    {
        // A 149-unit span from 146940 ends before 147089, the start of GetString3450.
        return ((StringTable.Cache[3449] == null) ? StringTable.DecodeUtf8(3449, 146940, 149) : StringTable.Cache[3449]);
    }

    public static string GetString3450()
    {
        return ((StringTable.Cache[3450] == null) ? StringTable.DecodeUtf8(3450, 147089, 13) : StringTable.Cache[3450]);
    }

    public static string GetString3451()
    {
        // 147102 + 16 = 147118, the start of GetString3452.
        return ((StringTable.Cache[3451] == null) ? StringTable.DecodeUtf8(3451, 147102, 16) : StringTable.Cache[3451]);
    }

    public static string GetString3452()
    {
        return ((StringTable.Cache[3452] == null) ? StringTable.DecodeUtf8(3452, 147118, 30) : StringTable.Cache[3452]);
    }

    public static string GetString3453()
    {
        return ((StringTable.Cache[3453] == null) ? StringTable.DecodeUtf8(3453, 147148, 14) : StringTable.Cache[3453]);
    }

    public static string GetString3454()
    {
        return ((StringTable.Cache[3454] == null) ? StringTable.DecodeUtf8(3454, 147162, 17) : StringTable.Cache[3454]);
    }

    public static string GetString3455()
    {
        // A 3-unit span, 147179 through 147181, so GetString3456 starts at 147182.
        return ((StringTable.Cache[3455] == null) ? StringTable.DecodeUtf8(3455, 147179, 3) : StringTable.Cache[3455]);
    }

    public static string GetString3456()
    {
        return ((StringTable.Cache[3456] == null) ? StringTable.DecodeUtf8(3456, 147182, 25) : StringTable.Cache[3456]);
    }

    public static string GetString3457()
    {
        return ((StringTable.Cache[3457] == null) ? StringTable.DecodeUtf8(3457, 147207, 17) : StringTable.Cache[3457]);
    }

    public static string GetString3458()
    {
        // 147224 + 7 = 147231, the start of GetString3459.
        return ((StringTable.Cache[3458] == null) ? StringTable.DecodeUtf8(3458, 147224, 7) : StringTable.Cache[3458]);
    }

    public static string GetString3459()
    {
        return ((StringTable.Cache[3459] == null) ? StringTable.DecodeUtf8(3459, 147231, 6) : StringTable.Cache[3459]);
    }

    public static string GetString3460()
    {
        return ((StringTable.Cache[3460] == null) ? StringTable.DecodeUtf8(3460, 147237, 10) : StringTable.Cache[3460]);
    }

    public static string GetString3461()
    {
        // 147247 + 12 = 147259. GetString3462 also has length 12 and starts there, ending at
        // 147271.
        return ((StringTable.Cache[3461] == null) ? StringTable.DecodeUtf8(3461, 147247, 12) : StringTable.Cache[3461]);
    }

    public static string GetString3462()
    {
        return ((StringTable.Cache[3462] == null) ? StringTable.DecodeUtf8(3462, 147259, 12) : StringTable.Cache[3462]);
    }

    public static string GetString3463()
    {
        return ((StringTable.Cache[3463] == null) ? StringTable.DecodeUtf8(3463, 147271, 10) : StringTable.Cache[3463]);
    }

    public static string GetString3464()
    {
        return ((StringTable.Cache[3464] == null) ? StringTable.DecodeUtf8(3464, 147281, 23) : StringTable.Cache[3464]);
    }

    public static string GetString3465()
    {
        return ((StringTable.Cache[3465] == null) ? StringTable.DecodeUtf8(3465, 147304, 18) : StringTable.Cache[3465]);
    }

    public static string GetString3466()
    {
        return ((StringTable.Cache[3466] == null) ? StringTable.DecodeUtf8(3466, 147322, 17) : StringTable.Cache[3466]);
    }

    public static string GetString3467()
    {
        // 147339 + 40 = 147379, the start of GetString3468.
        return ((StringTable.Cache[3467] == null) ? StringTable.DecodeUtf8(3467, 147339, 40) : StringTable.Cache[3467]);
    }

    public static string GetString3468()
    {
        return ((StringTable.Cache[3468] == null) ? StringTable.DecodeUtf8(3468, 147379, 25) : StringTable.Cache[3468]);
    }

    public static string GetString3469()
    {
        // GetString3468 and this entry are both 25 long: 147379 to 147404, then 147404 to 147429.
        return ((StringTable.Cache[3469] == null) ? StringTable.DecodeUtf8(3469, 147404, 25) : StringTable.Cache[3469]);
    }

    public static string GetString3470()
    {
        return ((StringTable.Cache[3470] == null) ? StringTable.DecodeUtf8(3470, 147429, 32) : StringTable.Cache[3470]);
    }

    public static string GetString3471()
    {
        // 147461 + 106 = 147567, the start of GetString3472.
        return ((StringTable.Cache[3471] == null) ? StringTable.DecodeUtf8(3471, 147461, 106) : StringTable.Cache[3471]);
    }

    public static string GetString3472()
    {
        return ((StringTable.Cache[3472] == null) ? StringTable.DecodeUtf8(3472, 147567, 6) : StringTable.Cache[3472]);
    }

    public static string GetString3473()
    {
        return ((StringTable.Cache[3473] == null) ? StringTable.DecodeUtf8(3473, 147573, 35) : StringTable.Cache[3473]);
    }

    public static string GetString3474()
    {
        // 147608 + 122 = 147730, the start of GetString3475.
        return ((StringTable.Cache[3474] == null) ? StringTable.DecodeUtf8(3474, 147608, 122) : StringTable.Cache[3474]);
    }

    public static string GetString3475()
    {
        return ((StringTable.Cache[3475] == null) ? StringTable.DecodeUtf8(3475, 147730, 6) : StringTable.Cache[3475]);
    }

    public static string GetString3476()
    {
        return ((StringTable.Cache[3476] == null) ? StringTable.DecodeUtf8(3476, 147736, 11) : StringTable.Cache[3476]);
    }

    public static string GetString3477()
    {
        return ((StringTable.Cache[3477] == null) ? StringTable.DecodeUtf8(3477, 147747, 34) : StringTable.Cache[3477]);
    }

    public static string GetString3478()
    {
        // 147781 + 76 = 147857, the start of GetString3479.
        return ((StringTable.Cache[3478] == null) ? StringTable.DecodeUtf8(3478, 147781, 76) : StringTable.Cache[3478]);
    }

    public static string GetString3479()
    {
        return ((StringTable.Cache[3479] == null) ? StringTable.DecodeUtf8(3479, 147857, 8) : StringTable.Cache[3479]);
    }

    public static string GetString3480()
    {
        // A 4-unit span, 147865 through 147868, so GetString3481 starts at 147869.
        return ((StringTable.Cache[3480] == null) ? StringTable.DecodeUtf8(3480, 147865, 4) : StringTable.Cache[3480]);
    }

    public static string GetString3481()
    {
        return ((StringTable.Cache[3481] == null) ? StringTable.DecodeUtf8(3481, 147869, 17) : StringTable.Cache[3481]);
    }

    public static string GetString3482()
    {
        return ((StringTable.Cache[3482] == null) ? StringTable.DecodeUtf8(3482, 147886, 17) : StringTable.Cache[3482]);
    }

    public static string GetString3483()
    {
        return ((StringTable.Cache[3483] == null) ? StringTable.DecodeUtf8(3483, 147903, 5) : StringTable.Cache[3483]);
    }

    public static string GetString3484()
    {
        return ((StringTable.Cache[3484] == null) ? StringTable.DecodeUtf8(3484, 147908, 8) : StringTable.Cache[3484]);
    }

    public static string GetString3485()
    {
        return ((StringTable.Cache[3485] == null) ? StringTable.DecodeUtf8(3485, 147916, 15) : StringTable.Cache[3485]);
    }

    public static string GetString3486()
    {
        return ((StringTable.Cache[3486] == null) ? StringTable.DecodeUtf8(3486, 147931, 9) : StringTable.Cache[3486]);
    }

    public static string GetString3487()
    {
        // 147940 + 36 = 147976, the start of GetString3488.
        return ((StringTable.Cache[3487] == null) ? StringTable.DecodeUtf8(3487, 147940, 36) : StringTable.Cache[3487]);
    }

    public static string GetString3488()
    {
        return ((StringTable.Cache[3488] == null) ? StringTable.DecodeUtf8(3488, 147976, 13) : StringTable.Cache[3488]);
    }

    public static string GetString3489()
    {
        return ((StringTable.Cache[3489] == null) ? StringTable.DecodeUtf8(3489, 147989, 8) : StringTable.Cache[3489]);
    }

    public static string GetString3490()
    {
        return ((StringTable.Cache[3490] == null) ? StringTable.DecodeUtf8(3490, 147997, 18) : StringTable.Cache[3490]);
    }

    public static string GetString3491()
    {
        return ((StringTable.Cache[3491] == null) ? StringTable.DecodeUtf8(3491, 148015, 21) : StringTable.Cache[3491]);
    }

    public static string GetString3492()
    {
        // 148036 + 54 = 148090, the start of GetString3493.
        return ((StringTable.Cache[3492] == null) ? StringTable.DecodeUtf8(3492, 148036, 54) : StringTable.Cache[3492]);
    }

    public static string GetString3493()
    {
        return ((StringTable.Cache[3493] == null) ? StringTable.DecodeUtf8(3493, 148090, 18) : StringTable.Cache[3493]);
    }

    public static string GetString3494()
    {
        return ((StringTable.Cache[3494] == null) ? StringTable.DecodeUtf8(3494, 148108, 29) : StringTable.Cache[3494]);
    }

    public static string GetString3495()
    {
        // 148137 + 58 = 148195, the start of GetString3496.
        return ((StringTable.Cache[3495] == null) ? StringTable.DecodeUtf8(3495, 148137, 58) : StringTable.Cache[3495]);
    }

    public static string GetString3496()
    {
        return ((StringTable.Cache[3496] == null) ? StringTable.DecodeUtf8(3496, 148195, 4) : StringTable.Cache[3496]);
    }

    public static string GetString3497()
    {
        return ((StringTable.Cache[3497] == null) ? StringTable.DecodeUtf8(3497, 148199, 19) : StringTable.Cache[3497]);
    }

    public static string GetString3498()
    {
        return ((StringTable.Cache[3498] == null) ? StringTable.DecodeUtf8(3498, 148218, 4) : StringTable.Cache[3498]);
    }

    public static string GetString3499()
    {
        // 148222 + 5 = 148227, the start of GetString3500. At this point the run from 145692 has
        // covered 2535 units across 98 entries.
        return ((StringTable.Cache[3499] == null) ? StringTable.DecodeUtf8(3499, 148222, 5) : StringTable.Cache[3499]);
    }

    public static string GetString3500()
    {
        // 148227 + 107 = 148334, the start of GetString3501.
        return ((StringTable.Cache[3500] == null) ? StringTable.DecodeUtf8(3500, 148227, 107) : StringTable.Cache[3500]);
    }

    public static string GetString3501()
    {
        return ((StringTable.Cache[3501] == null) ? StringTable.DecodeUtf8(3501, 148334, 32) : StringTable.Cache[3501]);
    }

    public static string GetString3502()
    {
        return ((StringTable.Cache[3502] == null) ? StringTable.DecodeUtf8(3502, 148366, 12) : StringTable.Cache[3502]);
    }

    public static string GetString3503()
    {
        // 148378 + 68 = 148446, the start of GetString3504.
        return ((StringTable.Cache[3503] == null) ? StringTable.DecodeUtf8(3503, 148378, 68) : StringTable.Cache[3503]);
    }

    public static string GetString3504()
    {
        return ((StringTable.Cache[3504] == null) ? StringTable.DecodeUtf8(3504, 148446, 17) : StringTable.Cache[3504]);
    }

    public static string GetString3505()
    {
        return ((StringTable.Cache[3505] == null) ? StringTable.DecodeUtf8(3505, 148463, 13) : StringTable.Cache[3505]);
    }

    public static string GetString3506()
    {
        // GetString3506 and GetString3507 are each 4 long: 148476 to 148480, then 148480 to
        // 148484.
        return ((StringTable.Cache[3506] == null) ? StringTable.DecodeUtf8(3506, 148476, 4) : StringTable.Cache[3506]);
    }

    public static string GetString3507()
    {
        return ((StringTable.Cache[3507] == null) ? StringTable.DecodeUtf8(3507, 148480, 4) : StringTable.Cache[3507]);
    }

    public static string GetString3508()
    {
        return ((StringTable.Cache[3508] == null) ? StringTable.DecodeUtf8(3508, 148484, 23) : StringTable.Cache[3508]);
    }

    public static string GetString3509()
    {
        return ((StringTable.Cache[3509] == null) ? StringTable.DecodeUtf8(3509, 148507, 9) : StringTable.Cache[3509]);
    }

    public static string GetString3510()
    {
        // 148516 + 33 = 148549. That is where the 3-unit span of GetString3511 begins; that span
        // ends at 148552.
        return ((StringTable.Cache[3510] == null) ? StringTable.DecodeUtf8(3510, 148516, 33) : StringTable.Cache[3510]);
    }

    public static string GetString3511()
    {
        return ((StringTable.Cache[3511] == null) ? StringTable.DecodeUtf8(3511, 148549, 3) : StringTable.Cache[3511]);
    }

    public static string GetString3512()
    {
        return ((StringTable.Cache[3512] == null) ? StringTable.DecodeUtf8(3512, 148552, 9) : StringTable.Cache[3512]);
    }

    public static string GetString3513()
    {
        return ((StringTable.Cache[3513] == null) ? StringTable.DecodeUtf8(3513, 148561, 18) : StringTable.Cache[3513]);
    }

    public static string GetString3514()
    {
        return ((StringTable.Cache[3514] == null) ? StringTable.DecodeUtf8(3514, 148579, 11) : StringTable.Cache[3514]);
    }

    public static string GetString3515()
    {
        // 148590 + 17 = 148607, the start of GetString3516.
        return ((StringTable.Cache[3515] == null) ? StringTable.DecodeUtf8(3515, 148590, 17) : StringTable.Cache[3515]);
    }

    public static string GetString3516()
    {
        return ((StringTable.Cache[3516] == null) ? StringTable.DecodeUtf8(3516, 148607, 14) : StringTable.Cache[3516]);
    }

    public static string GetString3517()
    {
        return ((StringTable.Cache[3517] == null) ? StringTable.DecodeUtf8(3517, 148621, 12) : StringTable.Cache[3517]);
    }

    public static string GetString3518()
    {
        return ((StringTable.Cache[3518] == null) ? StringTable.DecodeUtf8(3518, 148633, 10) : StringTable.Cache[3518]);
    }

    public static string GetString3519()
    {
        // 148643 + 19 = 148662, the start of GetString3520.
        return ((StringTable.Cache[3519] == null) ? StringTable.DecodeUtf8(3519, 148643, 19) : StringTable.Cache[3519]);
    }

    public static string GetString3520()
    {
        return ((StringTable.Cache[3520] == null) ? StringTable.DecodeUtf8(3520, 148662, 11) : StringTable.Cache[3520]);
    }

    public static string GetString3521()
    {
        return ((StringTable.Cache[3521] == null) ? StringTable.DecodeUtf8(3521, 148673, 16) : StringTable.Cache[3521]);
    }

    public static string GetString3522()
    {
        return ((StringTable.Cache[3522] == null) ? StringTable.DecodeUtf8(3522, 148689, 8) : StringTable.Cache[3522]);
    }

    public static string GetString3523()
    {
        return ((StringTable.Cache[3523] == null) ? StringTable.DecodeUtf8(3523, 148697, 32) : StringTable.Cache[3523]);
    }

    public static string GetString3524()
    {
        // 148729 + 49 = 148778, the start of GetString3525.
        return ((StringTable.Cache[3524] == null) ? StringTable.DecodeUtf8(3524, 148729, 49) : StringTable.Cache[3524]);
    }

    public static string GetString3525()
    {
        return ((StringTable.Cache[3525] == null) ? StringTable.DecodeUtf8(3525, 148778, 27) : StringTable.Cache[3525]);
    }

    public static string GetString3526()
    {
        // 148805 + 42 = 148847, the start of GetString3527.
        return ((StringTable.Cache[3526] == null) ? StringTable.DecodeUtf8(3526, 148805, 42) : StringTable.Cache[3526]);
    }

    public static string GetString3527()
    {
        return ((StringTable.Cache[3527] == null) ? StringTable.DecodeUtf8(3527, 148847, 19) : StringTable.Cache[3527]);
    }

    public static string GetString3528()
    {
        return ((StringTable.Cache[3528] == null) ? StringTable.DecodeUtf8(3528, 148866, 11) : StringTable.Cache[3528]);
    }

    public static string GetString3529()
    {
        return ((StringTable.Cache[3529] == null) ? StringTable.DecodeUtf8(3529, 148877, 16) : StringTable.Cache[3529]);
    }

    public static string GetString3530()
    {
        return ((StringTable.Cache[3530] == null) ? StringTable.DecodeUtf8(3530, 148893, 24) : StringTable.Cache[3530]);
    }

    public static string GetString3531()
    {
        return ((StringTable.Cache[3531] == null) ? StringTable.DecodeUtf8(3531, 148917, 20) : StringTable.Cache[3531]);
    }

    public static string GetString3532()
    {
        // 148937 + 23 = 148960, the start of GetString3533.
        return ((StringTable.Cache[3532] == null) ? StringTable.DecodeUtf8(3532, 148937, 23) : StringTable.Cache[3532]);
    }

    public static string GetString3533()
    {
        return ((StringTable.Cache[3533] == null) ? StringTable.DecodeUtf8(3533, 148960, 13) : StringTable.Cache[3533]);
    }

    public static string GetString3534()
    {
        return ((StringTable.Cache[3534] == null) ? StringTable.DecodeUtf8(3534, 148973, 8) : StringTable.Cache[3534]);
    }

    public static string GetString3535()
    {
        return ((StringTable.Cache[3535] == null) ? StringTable.DecodeUtf8(3535, 148981, 7) : StringTable.Cache[3535]);
    }

    public static string GetString3536()
    {
        return ((StringTable.Cache[3536] == null) ? StringTable.DecodeUtf8(3536, 148988, 5) : StringTable.Cache[3536]);
    }

    public static string GetString3537()
    {
        // GetString3536 and this entry are each 5 long: 148988 to 148993, then 148993 to 148998.
        return ((StringTable.Cache[3537] == null) ? StringTable.DecodeUtf8(3537, 148993, 5) : StringTable.Cache[3537]);
    }

    public static string GetString3538()
    {
        return ((StringTable.Cache[3538] == null) ? StringTable.DecodeUtf8(3538, 148998, 6) : StringTable.Cache[3538]);
    }

    public static string GetString3539()
    {
        return ((StringTable.Cache[3539] == null) ? StringTable.DecodeUtf8(3539, 149004, 18) : StringTable.Cache[3539]);
    }

    public static string GetString3540()
    {
        // 149022 + 47 = 149069, the start of GetString3541.
        return ((StringTable.Cache[3540] == null) ? StringTable.DecodeUtf8(3540, 149022, 47) : StringTable.Cache[3540]);
    }

    public static string GetString3541()
    {
        return ((StringTable.Cache[3541] == null) ? StringTable.DecodeUtf8(3541, 149069, 18) : StringTable.Cache[3541]);
    }

    public static string GetString3542()
    {
        return ((StringTable.Cache[3542] == null) ? StringTable.DecodeUtf8(3542, 149087, 39) : StringTable.Cache[3542]);
    }

    public static string GetString3543()
    {
        // 149126 + 101 = 149227, which is exactly where GetString3544's 87-unit span starts; that
        // span ends at 149314.
        return ((StringTable.Cache[3543] == null) ? StringTable.DecodeUtf8(3543, 149126, 101) : StringTable.Cache[3543]);
    }

    public static string GetString3544()
    {
        return ((StringTable.Cache[3544] == null) ? StringTable.DecodeUtf8(3544, 149227, 87) : StringTable.Cache[3544]);
    }

    public static string GetString3545()
    {
        return ((StringTable.Cache[3545] == null) ? StringTable.DecodeUtf8(3545, 149314, 12) : StringTable.Cache[3545]);
    }

    public static string GetString3546()
    {
        // 149326 + 66 = 149392, the start of GetString3547.
        return ((StringTable.Cache[3546] == null) ? StringTable.DecodeUtf8(3546, 149326, 66) : StringTable.Cache[3546]);
    }

    public static string GetString3547()
    {
        return ((StringTable.Cache[3547] == null) ? StringTable.DecodeUtf8(3547, 149392, 12) : StringTable.Cache[3547]);
    }

    public static string GetString3548()
    {
        return ((StringTable.Cache[3548] == null) ? StringTable.DecodeUtf8(3548, 149404, 11) : StringTable.Cache[3548]);
    }

    public static string GetString3549()
    {
        return ((StringTable.Cache[3549] == null) ? StringTable.DecodeUtf8(3549, 149415, 9) : StringTable.Cache[3549]);
    }

    public static string GetString3550()
    {
        return ((StringTable.Cache[3550] == null) ? StringTable.DecodeUtf8(3550, 149424, 10) : StringTable.Cache[3550]);
    }

    public static string GetString3551()
    {
        // GetString3550 and this entry are both 10 long: 149424 to 149434, then 149434 to 149444.
        return ((StringTable.Cache[3551] == null) ? StringTable.DecodeUtf8(3551, 149434, 10) : StringTable.Cache[3551]);
    }

    public static string GetString3552()
    {
        return ((StringTable.Cache[3552] == null) ? StringTable.DecodeUtf8(3552, 149444, 11) : StringTable.Cache[3552]);
    }

    public static string GetString3553()
    {
        // A 4-unit span, 149455 through 149458, so GetString3554 starts at 149459.
        return ((StringTable.Cache[3553] == null) ? StringTable.DecodeUtf8(3553, 149455, 4) : StringTable.Cache[3553]);
    }

    public static string GetString3554()
    {
        return ((StringTable.Cache[3554] == null) ? StringTable.DecodeUtf8(3554, 149459, 10) : StringTable.Cache[3554]);
    }

    public static string GetString3555()
    {
        return ((StringTable.Cache[3555] == null) ? StringTable.DecodeUtf8(3555, 149469, 11) : StringTable.Cache[3555]);
    }

    public static string GetString3556()
    {
        return ((StringTable.Cache[3556] == null) ? StringTable.DecodeUtf8(3556, 149480, 7) : StringTable.Cache[3556]);
    }

    public static string GetString3557()
    {
        return ((StringTable.Cache[3557] == null) ? StringTable.DecodeUtf8(3557, 149487, 6) : StringTable.Cache[3557]);
    }

    public static string GetString3558()
    {
        // GetString3557 and this entry are both 6 long: 149487 to 149493, then 149493 to 149499.
        return ((StringTable.Cache[3558] == null) ? StringTable.DecodeUtf8(3558, 149493, 6) : StringTable.Cache[3558]);
    }

    public static string GetString3559()
    {
        return ((StringTable.Cache[3559] == null) ? StringTable.DecodeUtf8(3559, 149499, 5) : StringTable.Cache[3559]);
    }

    public static string GetString3560()
    {
        return ((StringTable.Cache[3560] == null) ? StringTable.DecodeUtf8(3560, 149504, 11) : StringTable.Cache[3560]);
    }

    public static string GetString3561()
    {
        // 149515 + 37 = 149552, the start of GetString3562.
        return ((StringTable.Cache[3561] == null) ? StringTable.DecodeUtf8(3561, 149515, 37) : StringTable.Cache[3561]);
    }

    public static string GetString3562()
    {
        return ((StringTable.Cache[3562] == null) ? StringTable.DecodeUtf8(3562, 149552, 24) : StringTable.Cache[3562]);
    }

    public static string GetString3563()
    {
        return ((StringTable.Cache[3563] == null) ? StringTable.DecodeUtf8(3563, 149576, 26) : StringTable.Cache[3563]);
    }

    public static string GetString3564()
    {
        return ((StringTable.Cache[3564] == null) ? StringTable.DecodeUtf8(3564, 149602, 21) : StringTable.Cache[3564]);
    }

    public static string GetString3565()
    {
        return ((StringTable.Cache[3565] == null) ? StringTable.DecodeUtf8(3565, 149623, 18) : StringTable.Cache[3565]);
    }

    public static string GetString3566()
    {
        return ((StringTable.Cache[3566] == null) ? StringTable.DecodeUtf8(3566, 149641, 20) : StringTable.Cache[3566]);
    }

    public static string GetString3567()
    {
        // 149661 + 62 = 149723, the start of GetString3568.
        return ((StringTable.Cache[3567] == null) ? StringTable.DecodeUtf8(3567, 149661, 62) : StringTable.Cache[3567]);
    }

    public static string GetString3568()
    {
        return ((StringTable.Cache[3568] == null) ? StringTable.DecodeUtf8(3568, 149723, 51) : StringTable.Cache[3568]);
    }

    public static string GetString3569()
    {
        // 149774 + 44 = 149818, the start of GetString3570.
        return ((StringTable.Cache[3569] == null) ? StringTable.DecodeUtf8(3569, 149774, 44) : StringTable.Cache[3569]);
    }

    public static string GetString3570()
    {
        return ((StringTable.Cache[3570] == null) ? StringTable.DecodeUtf8(3570, 149818, 28) : StringTable.Cache[3570]);
    }

    public static string GetString3571()
    {
        return ((StringTable.Cache[3571] == null) ? StringTable.DecodeUtf8(3571, 149846, 21) : StringTable.Cache[3571]);
    }

    public static string GetString3572()
    {
        // 149867 + 94 = 149961, the start of GetString3573.
        return ((StringTable.Cache[3572] == null) ? StringTable.DecodeUtf8(3572, 149867, 94) : StringTable.Cache[3572]);
    }

    public static string GetString3573()
    {
        return ((StringTable.Cache[3573] == null) ? StringTable.DecodeUtf8(3573, 149961, 24) : StringTable.Cache[3573]);
    }

    public static string GetString3574()
    {
        // 149985 + 33 = 150018. That makes GetString3575 the first entry in this run whose start
        // passes 150000.
        return ((StringTable.Cache[3574] == null) ? StringTable.DecodeUtf8(3574, 149985, 33) : StringTable.Cache[3574]);
    }

    public static string GetString3575()
    {
        return ((StringTable.Cache[3575] == null) ? StringTable.DecodeUtf8(3575, 150018, 12) : StringTable.Cache[3575]);
    }

    public static string GetString3576()
    {
        return ((StringTable.Cache[3576] == null) ? StringTable.DecodeUtf8(3576, 150030, 13) : StringTable.Cache[3576]);
    }

    public static string GetString3577()
    {
        return ((StringTable.Cache[3577] == null) ? StringTable.DecodeUtf8(3577, 150043, 15) : StringTable.Cache[3577]);
    }

    public static string GetString3578()
    {
        return ((StringTable.Cache[3578] == null) ? StringTable.DecodeUtf8(3578, 150058, 6) : StringTable.Cache[3578]);
    }

    public static string GetString3579()
    {
        // 150064 + 44 = 150108, the start of GetString3580, whose own 45 units end at 150153.
        return ((StringTable.Cache[3579] == null) ? StringTable.DecodeUtf8(3579, 150064, 44) : StringTable.Cache[3579]);
    }

    public static string GetString3580()
    {
        return ((StringTable.Cache[3580] == null) ? StringTable.DecodeUtf8(3580, 150108, 45) : StringTable.Cache[3580]);
    }

    public static string GetString3581()
    {
        return ((StringTable.Cache[3581] == null) ? StringTable.DecodeUtf8(3581, 150153, 27) : StringTable.Cache[3581]);
    }

    public static string GetString3582()
    {
        return ((StringTable.Cache[3582] == null) ? StringTable.DecodeUtf8(3582, 150180, 35) : StringTable.Cache[3582]);
    }

    public static string GetString3583()
    {
        return ((StringTable.Cache[3583] == null) ? StringTable.DecodeUtf8(3583, 150215, 5) : StringTable.Cache[3583]);
    }

    public static string GetString3584()
    {
        return ((StringTable.Cache[3584] == null) ? StringTable.DecodeUtf8(3584, 150220, 23) : StringTable.Cache[3584]);
    }

    public static string GetString3585()
    {
        return ((StringTable.Cache[3585] == null) ? StringTable.DecodeUtf8(3585, 150243, 27) : StringTable.Cache[3585]);
    }

    public static string GetString3586()
    {
        // 150270 + 107 = 150377, the start of GetString3587. That entry's 101 units then end at
        // 150478.
        return ((StringTable.Cache[3586] == null) ? StringTable.DecodeUtf8(3586, 150270, 107) : StringTable.Cache[3586]);
    }

    public static string GetString3587()
    {
        return ((StringTable.Cache[3587] == null) ? StringTable.DecodeUtf8(3587, 150377, 101) : StringTable.Cache[3587]);
    }

    public static string GetString3588()
    {
        return ((StringTable.Cache[3588] == null) ? StringTable.DecodeUtf8(3588, 150478, 19) : StringTable.Cache[3588]);
    }

    public static string GetString3589()
    {
        return ((StringTable.Cache[3589] == null) ? StringTable.DecodeUtf8(3589, 150497, 16) : StringTable.Cache[3589]);
    }

    public static string GetString3590()
    {
        return ((StringTable.Cache[3590] == null) ? StringTable.DecodeUtf8(3590, 150513, 7) : StringTable.Cache[3590]);
    }

    public static string GetString3591()
    {
        return ((StringTable.Cache[3591] == null) ? StringTable.DecodeUtf8(3591, 150520, 12) : StringTable.Cache[3591]);
    }

    public static string GetString3592()
    {
        // 150532 + 66 = 150598, the start of GetString3593.
        return ((StringTable.Cache[3592] == null) ? StringTable.DecodeUtf8(3592, 150532, 66) : StringTable.Cache[3592]);
    }

    public static string GetString3593()
    {
        return ((StringTable.Cache[3593] == null) ? StringTable.DecodeUtf8(3593, 150598, 8) : StringTable.Cache[3593]);
    }

    public static string GetString3594()
    {
        return ((StringTable.Cache[3594] == null) ? StringTable.DecodeUtf8(3594, 150606, 12) : StringTable.Cache[3594]);
    }

    public static string GetString3595()
    {
        return ((StringTable.Cache[3595] == null) ? StringTable.DecodeUtf8(3595, 150618, 9) : StringTable.Cache[3595]);
    }

    public static string GetString3596()
    {
        return ((StringTable.Cache[3596] == null) ? StringTable.DecodeUtf8(3596, 150627, 11) : StringTable.Cache[3596]);
    }

    public static string GetString3597()
    {
        return ((StringTable.Cache[3597] == null) ? StringTable.DecodeUtf8(3597, 150638, 12) : StringTable.Cache[3597]);
    }

    public static string GetString3598()
    {
        return ((StringTable.Cache[3598] == null) ? StringTable.DecodeUtf8(3598, 150650, 8) : StringTable.Cache[3598]);
    }

    public static string GetString3599()
    {
        // GetString3598 and this entry are both 8 long: 150650 to 150658, then 150658 to 150666.
        return ((StringTable.Cache[3599] == null) ? StringTable.DecodeUtf8(3599, 150658, 8) : StringTable.Cache[3599]);
    }

    public static string GetString3600()
    {
        // 150666 + 15 = 150681, the start of GetString3601.
        return ((StringTable.Cache[3600] == null) ? StringTable.DecodeUtf8(3600, 150666, 15) : StringTable.Cache[3600]);
    }

    public static string GetString3601()
    {
        return ((StringTable.Cache[3601] == null) ? StringTable.DecodeUtf8(3601, 150681, 8) : StringTable.Cache[3601]);
    }

    public static string GetString3602()
    {
        return ((StringTable.Cache[3602] == null) ? StringTable.DecodeUtf8(3602, 150689, 5) : StringTable.Cache[3602]);
    }

    public static string GetString3603()
    {
        return ((StringTable.Cache[3603] == null) ? StringTable.DecodeUtf8(3603, 150694, 11) : StringTable.Cache[3603]);
    }

    public static string GetString3604()
    {
        return ((StringTable.Cache[3604] == null) ? StringTable.DecodeUtf8(3604, 150705, 7) : StringTable.Cache[3604]);
    }

    public static string GetString3605()
    {
        // 150712 + 19 = 150731, the start of GetString3606.
        return ((StringTable.Cache[3605] == null) ? StringTable.DecodeUtf8(3605, 150712, 19) : StringTable.Cache[3605]);
    }

    public static string GetString3606()
    {
        return ((StringTable.Cache[3606] == null) ? StringTable.DecodeUtf8(3606, 150731, 7) : StringTable.Cache[3606]);
    }

    public static string GetString3607()
    {
        return ((StringTable.Cache[3607] == null) ? StringTable.DecodeUtf8(3607, 150738, 8) : StringTable.Cache[3607]);
    }

    public static string GetString3608()
    {
        return ((StringTable.Cache[3608] == null) ? StringTable.DecodeUtf8(3608, 150746, 12) : StringTable.Cache[3608]);
    }

    public static string GetString3609()
    {
        return ((StringTable.Cache[3609] == null) ? StringTable.DecodeUtf8(3609, 150758, 5) : StringTable.Cache[3609]);
    }

    public static string GetString3610()
    {
        // 150763 + 13 = 150776, the start of GetString3611.
        return ((StringTable.Cache[3610] == null) ? StringTable.DecodeUtf8(3610, 150763, 13) : StringTable.Cache[3610]);
    }

    public static string GetString3611()
    {
        return ((StringTable.Cache[3611] == null) ? StringTable.DecodeUtf8(3611, 150776, 8) : StringTable.Cache[3611]);
    }

    public static string GetString3612()
    {
        return ((StringTable.Cache[3612] == null) ? StringTable.DecodeUtf8(3612, 150784, 14) : StringTable.Cache[3612]);
    }

    public static string GetString3613()
    {
        return ((StringTable.Cache[3613] == null) ? StringTable.DecodeUtf8(3613, 150798, 5) : StringTable.Cache[3613]);
    }

    public static string GetString3614()
    {
        return ((StringTable.Cache[3614] == null) ? StringTable.DecodeUtf8(3614, 150803, 13) : StringTable.Cache[3614]);
    }

    public static string GetString3615()
    {
        return ((StringTable.Cache[3615] == null) ? StringTable.DecodeUtf8(3615, 150816, 12) : StringTable.Cache[3615]);
    }

    public static string GetString3616()
    {
        // A 4-unit span, 150828 through 150831, so GetString3617 starts at 150832.
        return ((StringTable.Cache[3616] == null) ? StringTable.DecodeUtf8(3616, 150828, 4) : StringTable.Cache[3616]);
    }

    public static string GetString3617()
    {
        return ((StringTable.Cache[3617] == null) ? StringTable.DecodeUtf8(3617, 150832, 7) : StringTable.Cache[3617]);
    }

    public static string GetString3618()
    {
        return ((StringTable.Cache[3618] == null) ? StringTable.DecodeUtf8(3618, 150839, 17) : StringTable.Cache[3618]);
    }

    public static string GetString3619()
    {
        return ((StringTable.Cache[3619] == null) ? StringTable.DecodeUtf8(3619, 150856, 11) : StringTable.Cache[3619]);
    }

    public static string GetString3620()
    {
        return ((StringTable.Cache[3620] == null) ? StringTable.DecodeUtf8(3620, 150867, 8) : StringTable.Cache[3620]);
    }

    public static string GetString3621()
    {
        return ((StringTable.Cache[3621] == null) ? StringTable.DecodeUtf8(3621, 150875, 4) : StringTable.Cache[3621]);
    }

    public static string GetString3622()
    {
        // 150879 + 32 = 150911, the start of GetString3623.
        return ((StringTable.Cache[3622] == null) ? StringTable.DecodeUtf8(3622, 150879, 32) : StringTable.Cache[3622]);
    }

    public static string GetString3623()
    {
        // 150911 + 118 = 151029, the start of GetString3624.
        return ((StringTable.Cache[3623] == null) ? StringTable.DecodeUtf8(3623, 150911, 118) : StringTable.Cache[3623]);
    }

    public static string GetString3624()
    {
        return ((StringTable.Cache[3624] == null) ? StringTable.DecodeUtf8(3624, 151029, 56) : StringTable.Cache[3624]);
    }

    public static string GetString3625()
    {
        return ((StringTable.Cache[3625] == null) ? StringTable.DecodeUtf8(3625, 151085, 22) : StringTable.Cache[3625]);
    }

    public static string GetString3626()
    {
        return ((StringTable.Cache[3626] == null) ? StringTable.DecodeUtf8(3626, 151107, 35) : StringTable.Cache[3626]);
    }

    public static string GetString3627()
    {
        return ((StringTable.Cache[3627] == null) ? StringTable.DecodeUtf8(3627, 151142, 18) : StringTable.Cache[3627]);
    }

    public static string GetString3628()
    {
        return ((StringTable.Cache[3628] == null) ? StringTable.DecodeUtf8(3628, 151160, 15) : StringTable.Cache[3628]);
    }

    public static string GetString3629()
    {
        // 151175 + 64 = 151239, the start of GetString3630.
        return ((StringTable.Cache[3629] == null) ? StringTable.DecodeUtf8(3629, 151175, 64) : StringTable.Cache[3629]);
    }

    public static string GetString3630()
    {
        return ((StringTable.Cache[3630] == null) ? StringTable.DecodeUtf8(3630, 151239, 28) : StringTable.Cache[3630]);
    }

    public static string GetString3631()
    {
        return ((StringTable.Cache[3631] == null) ? StringTable.DecodeUtf8(3631, 151267, 20) : StringTable.Cache[3631]);
    }

    public static string GetString3632()
    {
        // At 163 units, from 151287 to 151449, this is the longest span here. GetString3633 starts
        // at 151450.
        return ((StringTable.Cache[3632] == null) ? StringTable.DecodeUtf8(3632, 151287, 163) : StringTable.Cache[3632]);
    }

    public static string GetString3633()
    {
        return ((StringTable.Cache[3633] == null) ? StringTable.DecodeUtf8(3633, 151450, 25) : StringTable.Cache[3633]);
    }

    public static string GetString3634()
    {
        return ((StringTable.Cache[3634] == null) ? StringTable.DecodeUtf8(3634, 151475, 5) : StringTable.Cache[3634]);
    }

    public static string GetString3635()
    {
        // A 3-unit span, 151480 through 151482, so GetString3636 starts at 151483.
        return ((StringTable.Cache[3635] == null) ? StringTable.DecodeUtf8(3635, 151480, 3) : StringTable.Cache[3635]);
    }

    public static string GetString3636()
    {
        return ((StringTable.Cache[3636] == null) ? StringTable.DecodeUtf8(3636, 151483, 22) : StringTable.Cache[3636]);
    }

    public static string GetString3637()
    {
        return ((StringTable.Cache[3637] == null) ? StringTable.DecodeUtf8(3637, 151505, 37) : StringTable.Cache[3637]);
    }

    public static string GetString3638()
    {
        return ((StringTable.Cache[3638] == null) ? StringTable.DecodeUtf8(3638, 151542, 21) : StringTable.Cache[3638]);
    }

    public static string GetString3639()
    {
        // 151563 + 53 = 151616, the start of GetString3640.
        return ((StringTable.Cache[3639] == null) ? StringTable.DecodeUtf8(3639, 151563, 53) : StringTable.Cache[3639]);
    }

    public static string GetString3640()
    {
        return ((StringTable.Cache[3640] == null) ? StringTable.DecodeUtf8(3640, 151616, 19) : StringTable.Cache[3640]);
    }

    public static string GetString3641()
    {
        return ((StringTable.Cache[3641] == null) ? StringTable.DecodeUtf8(3641, 151635, 26) : StringTable.Cache[3641]);
    }

    public static string GetString3642()
    {
        return ((StringTable.Cache[3642] == null) ? StringTable.DecodeUtf8(3642, 151661, 10) : StringTable.Cache[3642]);
    }

    public static string GetString3643()
    {
        return ((StringTable.Cache[3643] == null) ? StringTable.DecodeUtf8(3643, 151671, 14) : StringTable.Cache[3643]);
    }

    public static string GetString3644()
    {
        // 151685 + 59 = 151744, the start of GetString3645.
        return ((StringTable.Cache[3644] == null) ? StringTable.DecodeUtf8(3644, 151685, 59) : StringTable.Cache[3644]);
    }

    public static string GetString3645()
    {
        return ((StringTable.Cache[3645] == null) ? StringTable.DecodeUtf8(3645, 151744, 32) : StringTable.Cache[3645]);
    }

    public static string GetString3646()
    {
        return ((StringTable.Cache[3646] == null) ? StringTable.DecodeUtf8(3646, 151776, 18) : StringTable.Cache[3646]);
    }

    public static string GetString3647()
    {
        return ((StringTable.Cache[3647] == null) ? StringTable.DecodeUtf8(3647, 151794, 18) : StringTable.Cache[3647]);
    }

    public static string GetString3648()
    {
        // 151812 + 26 = 151838, the start of GetString3649.
        return ((StringTable.Cache[3648] == null) ? StringTable.DecodeUtf8(3648, 151812, 26) : StringTable.Cache[3648]);
    }

    public static string GetString3649()
    {
        return ((StringTable.Cache[3649] == null) ? StringTable.DecodeUtf8(3649, 151838, 34) : StringTable.Cache[3649]);
    }

    public static string GetString3650()
    {
        return ((StringTable.Cache[3650] == null) ? StringTable.DecodeUtf8(3650, 151872, 14) : StringTable.Cache[3650]);
    }

    public static string GetString3651()
    {
        // GetString3650 and this entry are both 14 long: 151872 to 151886, then 151886 to 151900.
        return ((StringTable.Cache[3651] == null) ? StringTable.DecodeUtf8(3651, 151886, 14) : StringTable.Cache[3651]);
    }

    public static string GetString3652()
    {
        return ((StringTable.Cache[3652] == null) ? StringTable.DecodeUtf8(3652, 151900, 28) : StringTable.Cache[3652]);
    }

    public static string GetString3653()
    {
        return ((StringTable.Cache[3653] == null) ? StringTable.DecodeUtf8(3653, 151928, 20) : StringTable.Cache[3653]);
    }

    public static string GetString3654()
    {
        return ((StringTable.Cache[3654] == null) ? StringTable.DecodeUtf8(3654, 151948, 25) : StringTable.Cache[3654]);
    }

    public static string GetString3655()
    {
        // 151973 + 34 = 152007, the start of GetString3656.
        return ((StringTable.Cache[3655] == null) ? StringTable.DecodeUtf8(3655, 151973, 34) : StringTable.Cache[3655]);
    }

    public static string GetString3656()
    {
        // This 2-unit span, 152007 and 152008, matches the shortest length in the run, shared with
        // GetString3412. It decodes through the same path as every other entry.
        return ((StringTable.Cache[3656] == null) ? StringTable.DecodeUtf8(3656, 152007, 2) : StringTable.Cache[3656]);
    }

    public static string GetString3657()
    {
        return ((StringTable.Cache[3657] == null) ? StringTable.DecodeUtf8(3657, 152009, 12) : StringTable.Cache[3657]);
    }

    public static string GetString3658()
    {
        // GetString3657 and this entry are both 12 long: 152009 to 152021, then 152021 to 152033.
        return ((StringTable.Cache[3658] == null) ? StringTable.DecodeUtf8(3658, 152021, 12) : StringTable.Cache[3658]);
    }

    public static string GetString3659()
    {
        return ((StringTable.Cache[3659] == null) ? StringTable.DecodeUtf8(3659, 152033, 24) : StringTable.Cache[3659]);
    }

    public static string GetString3660()
    {
        return ((StringTable.Cache[3660] == null) ? StringTable.DecodeUtf8(3660, 152057, 21) : StringTable.Cache[3660]);
    }

    public static string GetString3661()
    {
        return ((StringTable.Cache[3661] == null) ? StringTable.DecodeUtf8(3661, 152078, 5) : StringTable.Cache[3661]);
    }

    public static string GetString3662()
    {
        // 152083 + 34 = 152117, the start of GetString3663.
        return ((StringTable.Cache[3662] == null) ? StringTable.DecodeUtf8(3662, 152083, 34) : StringTable.Cache[3662]);
    }

    public static string GetString3663()
    {
        return ((StringTable.Cache[3663] == null) ? StringTable.DecodeUtf8(3663, 152117, 16) : StringTable.Cache[3663]);
    }

    public static string GetString3664()
    {
        return ((StringTable.Cache[3664] == null) ? StringTable.DecodeUtf8(3664, 152133, 34) : StringTable.Cache[3664]);
    }

    public static string GetString3665()
    {
        return ((StringTable.Cache[3665] == null) ? StringTable.DecodeUtf8(3665, 152167, 11) : StringTable.Cache[3665]);
    }

    public static string GetString3666()
    {
        return ((StringTable.Cache[3666] == null) ? StringTable.DecodeUtf8(3666, 152178, 15) : StringTable.Cache[3666]);
    }

    public static string GetString3667()
    {
        // GetString3666 and this entry are both 15 long: 152178 to 152193, then 152193 to 152208.
        return ((StringTable.Cache[3667] == null) ? StringTable.DecodeUtf8(3667, 152193, 15) : StringTable.Cache[3667]);
    }

    public static string GetString3668()
    {
        return ((StringTable.Cache[3668] == null) ? StringTable.DecodeUtf8(3668, 152208, 9) : StringTable.Cache[3668]);
    }

    public static string GetString3669()
    {
        return ((StringTable.Cache[3669] == null) ? StringTable.DecodeUtf8(3669, 152217, 16) : StringTable.Cache[3669]);
    }

    public static string GetString3670()
    {
        return ((StringTable.Cache[3670] == null) ? StringTable.DecodeUtf8(3670, 152233, 13) : StringTable.Cache[3670]);
    }

    public static string GetString3671()
    {
        return ((StringTable.Cache[3671] == null) ? StringTable.DecodeUtf8(3671, 152246, 21) : StringTable.Cache[3671]);
    }

    public static string GetString3672()
    {
        return ((StringTable.Cache[3672] == null) ? StringTable.DecodeUtf8(3672, 152267, 19) : StringTable.Cache[3672]);
    }

    public static string GetString3673()
    {
        return ((StringTable.Cache[3673] == null) ? StringTable.DecodeUtf8(3673, 152286, 8) : StringTable.Cache[3673]);
    }

    public static string GetString3674()
    {
        // GetString3673, this entry and GetString3675 are each 8 long. Their starts are 152286,
        // 152294 and 152302, and the three spans end together at 152310.
        return ((StringTable.Cache[3674] == null) ? StringTable.DecodeUtf8(3674, 152294, 8) : StringTable.Cache[3674]);
    }

    public static string GetString3675()
    {
        return ((StringTable.Cache[3675] == null) ? StringTable.DecodeUtf8(3675, 152302, 8) : StringTable.Cache[3675]);
    }

    public static string GetString3676()
    {
        // 152310 + 154 = 152464, the start of GetString3677.
        return ((StringTable.Cache[3676] == null) ? StringTable.DecodeUtf8(3676, 152310, 154) : StringTable.Cache[3676]);
    }

    public static string GetString3677()
    {
        return ((StringTable.Cache[3677] == null) ? StringTable.DecodeUtf8(3677, 152464, 13) : StringTable.Cache[3677]);
    }

    public static string GetString3678()
    {
        // 152477 + 55 = 152532, the start of GetString3679.
        return ((StringTable.Cache[3678] == null) ? StringTable.DecodeUtf8(3678, 152477, 55) : StringTable.Cache[3678]);
    }

    public static string GetString3679()
    {
        return ((StringTable.Cache[3679] == null) ? StringTable.DecodeUtf8(3679, 152532, 4) : StringTable.Cache[3679]);
    }

    public static string GetString3680()
    {
        return ((StringTable.Cache[3680] == null) ? StringTable.DecodeUtf8(3680, 152536, 10) : StringTable.Cache[3680]);
    }

    public static string GetString3681()
    {
        return ((StringTable.Cache[3681] == null) ? StringTable.DecodeUtf8(3681, 152546, 23) : StringTable.Cache[3681]);
    }

    public static string GetString3682()
    {
        return ((StringTable.Cache[3682] == null) ? StringTable.DecodeUtf8(3682, 152569, 6) : StringTable.Cache[3682]);
    }

    public static string GetString3683()
    {
        // 152575 + 35 = 152610, the start of GetString3684.
        return ((StringTable.Cache[3683] == null) ? StringTable.DecodeUtf8(3683, 152575, 35) : StringTable.Cache[3683]);
    }

    public static string GetString3684()
    {
        return ((StringTable.Cache[3684] == null) ? StringTable.DecodeUtf8(3684, 152610, 23) : StringTable.Cache[3684]);
    }

    public static string GetString3685()
    {
        return ((StringTable.Cache[3685] == null) ? StringTable.DecodeUtf8(3685, 152633, 26) : StringTable.Cache[3685]);
    }

    public static string GetString3686()
    {
        return ((StringTable.Cache[3686] == null) ? StringTable.DecodeUtf8(3686, 152659, 62) : StringTable.Cache[3686]);
    }

    public static string GetString3687()
    {
        // 152721 + 63 = 152784, the start of GetString3688.
        return ((StringTable.Cache[3687] == null) ? StringTable.DecodeUtf8(3687, 152721, 63) : StringTable.Cache[3687]);
    }

    public static string GetString3688()
    {
        // 152784 + 145 = 152929, the start of GetString3689.
        return ((StringTable.Cache[3688] == null) ? StringTable.DecodeUtf8(3688, 152784, 145) : StringTable.Cache[3688]);
    }

    public static string GetString3689()
    {
        // 152929 + 148 = 153077, the start of GetString3690.
        return ((StringTable.Cache[3689] == null) ? StringTable.DecodeUtf8(3689, 152929, 148) : StringTable.Cache[3689]);
    }

    public static string GetString3690()
    {
        return ((StringTable.Cache[3690] == null) ? StringTable.DecodeUtf8(3690, 153077, 53) : StringTable.Cache[3690]);
    }

    public static string GetString3691()
    {
        // GetString3690 and this entry are both 53 long: 153077 to 153130, then 153130 to 153183.
        return ((StringTable.Cache[3691] == null) ? StringTable.DecodeUtf8(3691, 153130, 53) : StringTable.Cache[3691]);
    }

    public static string GetString3692()
    {
        return ((StringTable.Cache[3692] == null) ? StringTable.DecodeUtf8(3692, 153183, 58) : StringTable.Cache[3692]);
    }

    public static string GetString3693()
    {
        // 153241 + 83 = 153324, the start of GetString3694.
        return ((StringTable.Cache[3693] == null) ? StringTable.DecodeUtf8(3693, 153241, 83) : StringTable.Cache[3693]);
    }

    public static string GetString3694()
    {
        // 153324 + 86 = 153410, the start of GetString3695.
        return ((StringTable.Cache[3694] == null) ? StringTable.DecodeUtf8(3694, 153324, 86) : StringTable.Cache[3694]);
    }

    public static string GetString3695()
    {
        return ((StringTable.Cache[3695] == null) ? StringTable.DecodeUtf8(3695, 153410, 68) : StringTable.Cache[3695]);
    }

    public static string GetString3696()
    {
        return ((StringTable.Cache[3696] == null) ? StringTable.DecodeUtf8(3696, 153478, 28) : StringTable.Cache[3696]);
    }

    public static string GetString3697()
    {
        return ((StringTable.Cache[3697] == null) ? StringTable.DecodeUtf8(3697, 153506, 21) : StringTable.Cache[3697]);
    }

    public static string GetString3698()
    {
        return ((StringTable.Cache[3698] == null) ? StringTable.DecodeUtf8(3698, 153527, 31) : StringTable.Cache[3698]);
    }

    public static string GetString3699()
    {
        // 153558 + 55 = 153613, the start of GetString3700.
        return ((StringTable.Cache[3699] == null) ? StringTable.DecodeUtf8(3699, 153558, 55) : StringTable.Cache[3699]);
    }

    public static string GetString3700()
    {
        return ((StringTable.Cache[3700] == null) ? StringTable.DecodeUtf8(3700, 153613, 29) : StringTable.Cache[3700]);
    }

    public static string GetString3701()
    {
        return ((StringTable.Cache[3701] == null) ? StringTable.DecodeUtf8(3701, 153642, 32) : StringTable.Cache[3701]);
    }

    public static string GetString3702()
    {
        // 153674 + 42 = 153716, the start of GetString3703.
        return ((StringTable.Cache[3702] == null) ? StringTable.DecodeUtf8(3702, 153674, 42) : StringTable.Cache[3702]);
    }

    public static string GetString3703()
    {
        return ((StringTable.Cache[3703] == null) ? StringTable.DecodeUtf8(3703, 153716, 11) : StringTable.Cache[3703]);
    }

    public static string GetString3704()
    {
        return ((StringTable.Cache[3704] == null) ? StringTable.DecodeUtf8(3704, 153727, 41) : StringTable.Cache[3704]);
    }

    public static string GetString3705()
    {
        return ((StringTable.Cache[3705] == null) ? StringTable.DecodeUtf8(3705, 153768, 14) : StringTable.Cache[3705]);
    }

    public static string GetString3706()
    {
        return ((StringTable.Cache[3706] == null) ? StringTable.DecodeUtf8(3706, 153782, 16) : StringTable.Cache[3706]);
    }

    public static string GetString3707()
    {
        return ((StringTable.Cache[3707] == null) ? StringTable.DecodeUtf8(3707, 153798, 21) : StringTable.Cache[3707]);
    }

    public static string GetString3708()
    {
        // 153819 + 38 = 153857, the start of GetString3709.
        return ((StringTable.Cache[3708] == null) ? StringTable.DecodeUtf8(3708, 153819, 38) : StringTable.Cache[3708]);
    }

    public static string GetString3709()
    {
        return ((StringTable.Cache[3709] == null) ? StringTable.DecodeUtf8(3709, 153857, 18) : StringTable.Cache[3709]);
    }

    public static string GetString3710()
    {
        return ((StringTable.Cache[3710] == null) ? StringTable.DecodeUtf8(3710, 153875, 10) : StringTable.Cache[3710]);
    }

    public static string GetString3711()
    {
        return ((StringTable.Cache[3711] == null) ? StringTable.DecodeUtf8(3711, 153885, 17) : StringTable.Cache[3711]);
    }

    public static string GetString3712()
    {
        return ((StringTable.Cache[3712] == null) ? StringTable.DecodeUtf8(3712, 153902, 16) : StringTable.Cache[3712]);
    }

    public static string GetString3713()
    {
        // 153918 + 79 = 153997, the start of GetString3714.
        return ((StringTable.Cache[3713] == null) ? StringTable.DecodeUtf8(3713, 153918, 79) : StringTable.Cache[3713]);
    }

    public static string GetString3714()
    {
        return ((StringTable.Cache[3714] == null) ? StringTable.DecodeUtf8(3714, 153997, 8) : StringTable.Cache[3714]);
    }

    public static string GetString3715()
    {
        // 154005 + 67 = 154072, the start of GetString3716.
        return ((StringTable.Cache[3715] == null) ? StringTable.DecodeUtf8(3715, 154005, 67) : StringTable.Cache[3715]);
    }

    public static string GetString3716()
    {
        return ((StringTable.Cache[3716] == null) ? StringTable.DecodeUtf8(3716, 154072, 28) : StringTable.Cache[3716]);
    }

    public static string GetString3717()
    {
        return ((StringTable.Cache[3717] == null) ? StringTable.DecodeUtf8(3717, 154100, 10) : StringTable.Cache[3717]);
    }

    public static string GetString3718()
    {
        return ((StringTable.Cache[3718] == null) ? StringTable.DecodeUtf8(3718, 154110, 6) : StringTable.Cache[3718]);
    }

    public static string GetString3719()
    {
        // 154116 + 57 = 154173, the start of GetString3720.
        return ((StringTable.Cache[3719] == null) ? StringTable.DecodeUtf8(3719, 154116, 57) : StringTable.Cache[3719]);
    }

    public static string GetString3720()
    {
        return ((StringTable.Cache[3720] == null) ? StringTable.DecodeUtf8(3720, 154173, 44) : StringTable.Cache[3720]);
    }

    public static string GetString3721()
    {
        return ((StringTable.Cache[3721] == null) ? StringTable.DecodeUtf8(3721, 154217, 19) : StringTable.Cache[3721]);
    }

    public static string GetString3722()
    {
        // 154236 + 66 = 154302, the start of GetString3723.
        return ((StringTable.Cache[3722] == null) ? StringTable.DecodeUtf8(3722, 154236, 66) : StringTable.Cache[3722]);
    }

    public static string GetString3723()
    {
        return ((StringTable.Cache[3723] == null) ? StringTable.DecodeUtf8(3723, 154302, 23) : StringTable.Cache[3723]);
    }

    public static string GetString3724()
    {
        return ((StringTable.Cache[3724] == null) ? StringTable.DecodeUtf8(3724, 154325, 15) : StringTable.Cache[3724]);
    }

    public static string GetString3725()
    {
        return ((StringTable.Cache[3725] == null) ? StringTable.DecodeUtf8(3725, 154340, 17) : StringTable.Cache[3725]);
    }

    public static string GetString3726()
    {
        return ((StringTable.Cache[3726] == null) ? StringTable.DecodeUtf8(3726, 154357, 6) : StringTable.Cache[3726]);
    }

    public static string GetString3727()
    {
        // GetString3727 and GetString3728 are each 5 long: 154363 to 154368, then 154368 to
        // 154373.
        return ((StringTable.Cache[3727] == null) ? StringTable.DecodeUtf8(3727, 154363, 5) : StringTable.Cache[3727]);
    }

    public static string GetString3728()
    {
        return ((StringTable.Cache[3728] == null) ? StringTable.DecodeUtf8(3728, 154368, 5) : StringTable.Cache[3728]);
    }

    public static string GetString3729()
    {
        return ((StringTable.Cache[3729] == null) ? StringTable.DecodeUtf8(3729, 154373, 9) : StringTable.Cache[3729]);
    }

    public static string GetString3730()
    {
        return ((StringTable.Cache[3730] == null) ? StringTable.DecodeUtf8(3730, 154382, 5) : StringTable.Cache[3730]);
    }

    public static string GetString3731()
    {
        // 154387 + 9 = 154396, which is where the last entry in this run begins.
        return ((StringTable.Cache[3731] == null) ? StringTable.DecodeUtf8(3731, 154387, 9) : StringTable.Cache[3731]);
    }

    /// <summary>
    /// This is the highest number in the run, so Cache must accept index 3732 for this accessor to
    /// work.
    /// </summary>
    public static string GetString3732()
    {
        // 154396 + 7 = 154403 closes the run. No later start follows it here, so this is the span
        // whose end bounds the 8711 units used since 145692.
        return ((StringTable.Cache[3732] == null) ? StringTable.DecodeUtf8(3732, 154396, 7) : StringTable.Cache[3732]);
    }
}
