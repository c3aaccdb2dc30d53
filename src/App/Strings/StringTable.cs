/*
 * Maps the ids 1059 through 1394 to text, one static accessor per id, 336 in all. Each accessor
 * reads the StringTable.Cache slot for its id. Only when that slot is null does it call
 * StringTable.DecodeUtf8 with the same id, a fixed offset and a fixed length. No accessor depends
 * on another having run first; they share only Cache and the data DecodeUtf8 reads. The offsets
 * are laid end to end, each entry starting where the previous one ends, so together they cover one
 * unbroken span from 31414 to 52548.
 */
namespace App.Strings
{
    internal partial class StringTable
    {
        /// <summary>
        /// The id 1059 appears twice, as the Cache index and as DecodeUtf8's first argument. Both
        /// must name the same entry, or a string cached under one id would be returned in place of
        /// the decoded text of another.
        /// </summary>
        public static string GetString1059()
        {
            // The ?? operator evaluates its right side only when Cache[1059] is null, so
            // DecodeUtf8 runs on a miss and is skipped on a hit. Whatever DecodeUtf8 returns is
            // passed straight back, with no second lookup or retry.
            return StringTable.Cache[1059] ?? StringTable.DecodeUtf8(1059, 31414, 26);
        }

        /// <summary>
        /// The offset 31440 is 31414 plus 26, the first entry's length. Every later offset is
        /// likewise the running sum of the lengths before it, so changing one length means shifting
        /// every offset after it.
        /// </summary>
        public static string GetString1060()
        {
            // Entry 1060 covers 31440 up to 31455, which is exactly where entry 1061 begins.
            return StringTable.Cache[1060] ?? StringTable.DecodeUtf8(1060, 31440, 15);
        }

        public static string GetString1061()
        {
            return StringTable.Cache[1061] ?? StringTable.DecodeUtf8(1061, 31455, 16);
        }

        /// <summary>
        /// 31471 plus 19 gives 31490, the start of entry 1063; the two ranges touch without
        /// overlapping.
        /// </summary>
        public static string GetString1062()
        {
            return StringTable.Cache[1062] ?? StringTable.DecodeUtf8(1062, 31471, 19);
        }

        /// <summary>
        /// Entry 1063 takes 14 from 31490, ending at 31504, where 1064 starts.
        /// </summary>
        public static string GetString1063()
        {
            return StringTable.Cache[1063] ?? StringTable.DecodeUtf8(1063, 31490, 14);
        }

        public static string GetString1064()
        {
            return StringTable.Cache[1064] ?? StringTable.DecodeUtf8(1064, 31504, 16);
        }

        public static string GetString1065()
        {
            return StringTable.Cache[1065] ?? StringTable.DecodeUtf8(1065, 31520, 20);
        }

        public static string GetString1066()
        {
            return StringTable.Cache[1066] ?? StringTable.DecodeUtf8(1066, 31540, 23);
        }

        /// <summary>
        /// 31563 plus 12 gives 31575, the offset passed for entry 1068.
        /// </summary>
        public static string GetString1067()
        {
            return StringTable.Cache[1067] ?? StringTable.DecodeUtf8(1067, 31563, 12);
        }

        public static string GetString1068()
        {
            return StringTable.Cache[1068] ?? StringTable.DecodeUtf8(1068, 31575, 18);
        }

        public static string GetString1069()
        {
            return StringTable.Cache[1069] ?? StringTable.DecodeUtf8(1069, 31593, 28);
        }

        /// <summary>
        /// At 70, this is the longest entry so far. It ends at 31691, where entry 1071 begins.
        /// </summary>
        public static string GetString1070()
        {
            return StringTable.Cache[1070] ?? StringTable.DecodeUtf8(1070, 31621, 70);
        }

        public static string GetString1071()
        {
            return StringTable.Cache[1071] ?? StringTable.DecodeUtf8(1071, 31691, 40);
        }

        public static string GetString1072()
        {
            return StringTable.Cache[1072] ?? StringTable.DecodeUtf8(1072, 31731, 14);
        }

        /// <summary>
        /// Entry 1073 takes 43 from 31745, ending at 31788, the offset used by 1074.
        /// </summary>
        public static string GetString1073()
        {
            return StringTable.Cache[1073] ?? StringTable.DecodeUtf8(1073, 31745, 43);
        }

        public static string GetString1074()
        {
            return StringTable.Cache[1074] ?? StringTable.DecodeUtf8(1074, 31788, 27);
        }

        public static string GetString1075()
        {
            return StringTable.Cache[1075] ?? StringTable.DecodeUtf8(1075, 31815, 29);
        }

        public static string GetString1076()
        {
            return StringTable.Cache[1076] ?? StringTable.DecodeUtf8(1076, 31844, 15);
        }

        public static string GetString1077()
        {
            return StringTable.Cache[1077] ?? StringTable.DecodeUtf8(1077, 31859, 20);
        }

        /// <summary>
        /// 31879 plus 36 gives 31915, where the three-long entry 1079 begins.
        /// </summary>
        public static string GetString1078()
        {
            return StringTable.Cache[1078] ?? StringTable.DecodeUtf8(1078, 31879, 36);
        }

        /// <summary>
        /// With a length of only 3, this entry spans 31915 to 31918. Entry 1080 picks up at 31918.
        /// </summary>
        public static string GetString1079()
        {
            return StringTable.Cache[1079] ?? StringTable.DecodeUtf8(1079, 31915, 3);
        }

        public static string GetString1080()
        {
            return StringTable.Cache[1080] ?? StringTable.DecodeUtf8(1080, 31918, 44);
        }

        public static string GetString1081()
        {
            return StringTable.Cache[1081] ?? StringTable.DecodeUtf8(1081, 31962, 12);
        }

        /// <summary>
        /// Entry 1082 takes 80 from 31974 and ends at 32054, the next offset.
        /// </summary>
        public static string GetString1082()
        {
            return StringTable.Cache[1082] ?? StringTable.DecodeUtf8(1082, 31974, 80);
        }

        public static string GetString1083()
        {
            return StringTable.Cache[1083] ?? StringTable.DecodeUtf8(1083, 32054, 19);
        }

        /// <summary>
        /// Entries 1084 and 1085 are each 2 long. They sit at 32073 and 32075, and 1086 begins at
        /// 32077.
        /// </summary>
        public static string GetString1084()
        {
            return StringTable.Cache[1084] ?? StringTable.DecodeUtf8(1084, 32073, 2);
        }

        /// <summary>
        /// Like 1084, this entry has length 2 and starts where the previous two-long range ends.
        /// </summary>
        public static string GetString1085()
        {
            return StringTable.Cache[1085] ?? StringTable.DecodeUtf8(1085, 32075, 2);
        }

        public static string GetString1086()
        {
            return StringTable.Cache[1086] ?? StringTable.DecodeUtf8(1086, 32077, 15);
        }

        /// <summary>
        /// 32092 plus 28 gives 32120, the start of entry 1088.
        /// </summary>
        public static string GetString1087()
        {
            return StringTable.Cache[1087] ?? StringTable.DecodeUtf8(1087, 32092, 28);
        }

        public static string GetString1088()
        {
            return StringTable.Cache[1088] ?? StringTable.DecodeUtf8(1088, 32120, 27);
        }

        public static string GetString1089()
        {
            return StringTable.Cache[1089] ?? StringTable.DecodeUtf8(1089, 32147, 19);
        }

        public static string GetString1090()
        {
            return StringTable.Cache[1090] ?? StringTable.DecodeUtf8(1090, 32166, 27);
        }

        public static string GetString1091()
        {
            return StringTable.Cache[1091] ?? StringTable.DecodeUtf8(1091, 32193, 8);
        }

        /// <summary>
        /// Entry 1092 ends at 32238, where the two-long entries 1093 and 1094 begin, at 32238 and
        /// 32240.
        /// </summary>
        public static string GetString1092()
        {
            return StringTable.Cache[1092] ?? StringTable.DecodeUtf8(1092, 32201, 37);
        }

        public static string GetString1093()
        {
            return StringTable.Cache[1093] ?? StringTable.DecodeUtf8(1093, 32238, 2);
        }

        public static string GetString1094()
        {
            return StringTable.Cache[1094] ?? StringTable.DecodeUtf8(1094, 32240, 2);
        }

        /// <summary>
        /// At 145 long, entry 1095 runs from 32242 to 32387, where entry 1096 starts.
        /// </summary>
        public static string GetString1095()
        {
            return StringTable.Cache[1095] ?? StringTable.DecodeUtf8(1095, 32242, 145);
        }

        /// <summary>
        /// 32387 plus 76 gives 32463, the offset for entry 1097.
        /// </summary>
        public static string GetString1096()
        {
            return StringTable.Cache[1096] ?? StringTable.DecodeUtf8(1096, 32387, 76);
        }

        public static string GetString1097()
        {
            return StringTable.Cache[1097] ?? StringTable.DecodeUtf8(1097, 32463, 13);
        }

        public static string GetString1098()
        {
            return StringTable.Cache[1098] ?? StringTable.DecodeUtf8(1098, 32476, 11);
        }

        public static string GetString1099()
        {
            return StringTable.Cache[1099] ?? StringTable.DecodeUtf8(1099, 32487, 12);
        }

        public static string GetString1100()
        {
            return StringTable.Cache[1100] ?? StringTable.DecodeUtf8(1100, 32499, 16);
        }

        /// <summary>
        /// Entries 1101, 1102 and 1103 each have length 15, so their offsets step by 15: 32515,
        /// 32530, 32545. Entry 1104 then begins at 32560.
        /// </summary>
        public static string GetString1101()
        {
            return StringTable.Cache[1101] ?? StringTable.DecodeUtf8(1101, 32515, 15);
        }

        public static string GetString1102()
        {
            return StringTable.Cache[1102] ?? StringTable.DecodeUtf8(1102, 32530, 15);
        }

        public static string GetString1103()
        {
            return StringTable.Cache[1103] ?? StringTable.DecodeUtf8(1103, 32545, 15);
        }

        public static string GetString1104()
        {
            return StringTable.Cache[1104] ?? StringTable.DecodeUtf8(1104, 32560, 14);
        }

        public static string GetString1105()
        {
            return StringTable.Cache[1105] ?? StringTable.DecodeUtf8(1105, 32574, 15);
        }

        public static string GetString1106()
        {
            return StringTable.Cache[1106] ?? StringTable.DecodeUtf8(1106, 32589, 19);
        }

        public static string GetString1107()
        {
            return StringTable.Cache[1107] ?? StringTable.DecodeUtf8(1107, 32608, 11);
        }

        /// <summary>
        /// Entry 1108 takes 29 from 32619 and ends at 32648, where 1109 starts.
        /// </summary>
        public static string GetString1108()
        {
            return StringTable.Cache[1108] ?? StringTable.DecodeUtf8(1108, 32619, 29);
        }

        public static string GetString1109()
        {
            return StringTable.Cache[1109] ?? StringTable.DecodeUtf8(1109, 32648, 22);
        }

        public static string GetString1110()
        {
            return StringTable.Cache[1110] ?? StringTable.DecodeUtf8(1110, 32670, 30);
        }

        public static string GetString1111()
        {
            return StringTable.Cache[1111] ?? StringTable.DecodeUtf8(1111, 32700, 38);
        }

        public static string GetString1112()
        {
            return StringTable.Cache[1112] ?? StringTable.DecodeUtf8(1112, 32738, 25);
        }

        /// <summary>
        /// At 241 long, entry 1113 runs from 32763 to 33004, the offset that 1114 receives.
        /// </summary>
        public static string GetString1113()
        {
            return StringTable.Cache[1113] ?? StringTable.DecodeUtf8(1113, 32763, 241);
        }

        /// <summary>
        /// Entry 1114 takes 134 from 33004, ending at 33138. Entry 1115 adds 122, ending at 33260.
        /// </summary>
        public static string GetString1114()
        {
            return StringTable.Cache[1114] ?? StringTable.DecodeUtf8(1114, 33004, 134);
        }

        public static string GetString1115()
        {
            return StringTable.Cache[1115] ?? StringTable.DecodeUtf8(1115, 33138, 122);
        }

        public static string GetString1116()
        {
            return StringTable.Cache[1116] ?? StringTable.DecodeUtf8(1116, 33260, 7);
        }

        public static string GetString1117()
        {
            return StringTable.Cache[1117] ?? StringTable.DecodeUtf8(1117, 33267, 9);
        }

        /// <summary>
        /// A length of 1 is the smallest in the file. This entry occupies only offset 33276, and
        /// 1119 starts at 33277.
        /// </summary>
        public static string GetString1118()
        {
            return StringTable.Cache[1118] ?? StringTable.DecodeUtf8(1118, 33276, 1);
        }

        public static string GetString1119()
        {
            return StringTable.Cache[1119] ?? StringTable.DecodeUtf8(1119, 33277, 2);
        }

        /// <summary>
        /// Entry 1120 takes 179 from 33279, ending at 33458, where the 331-long entry 1121 begins.
        /// </summary>
        public static string GetString1120()
        {
            return StringTable.Cache[1120] ?? StringTable.DecodeUtf8(1120, 33279, 179);
        }

        /// <summary>
        /// 33458 plus 331 gives 33789, the offset for entry 1122.
        /// </summary>
        public static string GetString1121()
        {
            return StringTable.Cache[1121] ?? StringTable.DecodeUtf8(1121, 33458, 331);
        }

        public static string GetString1122()
        {
            return StringTable.Cache[1122] ?? StringTable.DecodeUtf8(1122, 33789, 24);
        }

        public static string GetString1123()
        {
            return StringTable.Cache[1123] ?? StringTable.DecodeUtf8(1123, 33813, 15);
        }

        /// <summary>
        /// Entry 1124 takes 61 from 33828, ending at 33889. Entry 1125 adds 178, reaching 34067.
        /// </summary>
        public static string GetString1124()
        {
            return StringTable.Cache[1124] ?? StringTable.DecodeUtf8(1124, 33828, 61);
        }

        public static string GetString1125()
        {
            return StringTable.Cache[1125] ?? StringTable.DecodeUtf8(1125, 33889, 178);
        }

        public static string GetString1126()
        {
            return StringTable.Cache[1126] ?? StringTable.DecodeUtf8(1126, 34067, 30);
        }

        /// <summary>
        /// Entries 1127, 1128 and 1129 run back to back. 34097 plus 165 is 34262, plus 208 is
        /// 34470, plus 290 is 34760.
        /// </summary>
        public static string GetString1127()
        {
            return StringTable.Cache[1127] ?? StringTable.DecodeUtf8(1127, 34097, 165);
        }

        public static string GetString1128()
        {
            return StringTable.Cache[1128] ?? StringTable.DecodeUtf8(1128, 34262, 208);
        }

        public static string GetString1129()
        {
            return StringTable.Cache[1129] ?? StringTable.DecodeUtf8(1129, 34470, 290);
        }

        public static string GetString1130()
        {
            return StringTable.Cache[1130] ?? StringTable.DecodeUtf8(1130, 34760, 37);
        }

        public static string GetString1131()
        {
            return StringTable.Cache[1131] ?? StringTable.DecodeUtf8(1131, 34797, 43);
        }

        public static string GetString1132()
        {
            return StringTable.Cache[1132] ?? StringTable.DecodeUtf8(1132, 34840, 61);
        }

        /// <summary>
        /// At 591 long, entry 1133 covers 34901 to 35492, the offset handed to 1134.
        /// </summary>
        public static string GetString1133()
        {
            return StringTable.Cache[1133] ?? StringTable.DecodeUtf8(1133, 34901, 591);
        }

        public static string GetString1134()
        {
            return StringTable.Cache[1134] ?? StringTable.DecodeUtf8(1134, 35492, 29);
        }

        /// <summary>
        /// 35521 plus 112 gives 35633, the start of entry 1136.
        /// </summary>
        public static string GetString1135()
        {
            return StringTable.Cache[1135] ?? StringTable.DecodeUtf8(1135, 35521, 112);
        }

        public static string GetString1136()
        {
            return StringTable.Cache[1136] ?? StringTable.DecodeUtf8(1136, 35633, 63);
        }

        /// <summary>
        /// Entry 1137 takes 109 from 35696 and ends at 35805, where 1138 begins.
        /// </summary>
        public static string GetString1137()
        {
            return StringTable.Cache[1137] ?? StringTable.DecodeUtf8(1137, 35696, 109);
        }

        public static string GetString1138()
        {
            return StringTable.Cache[1138] ?? StringTable.DecodeUtf8(1138, 35805, 21);
        }

        public static string GetString1139()
        {
            return StringTable.Cache[1139] ?? StringTable.DecodeUtf8(1139, 35826, 58);
        }

        public static string GetString1140()
        {
            return StringTable.Cache[1140] ?? StringTable.DecodeUtf8(1140, 35884, 82);
        }

        /// <summary>
        /// Entry 1141 is 256 long, from 35966 to 36222, where entry 1142 starts.
        /// </summary>
        public static string GetString1141()
        {
            return StringTable.Cache[1141] ?? StringTable.DecodeUtf8(1141, 35966, 256);
        }

        public static string GetString1142()
        {
            return StringTable.Cache[1142] ?? StringTable.DecodeUtf8(1142, 36222, 34);
        }

        public static string GetString1143()
        {
            return StringTable.Cache[1143] ?? StringTable.DecodeUtf8(1143, 36256, 36);
        }

        /// <summary>
        /// 36292 plus 132 gives 36424, the offset for entry 1145.
        /// </summary>
        public static string GetString1144()
        {
            return StringTable.Cache[1144] ?? StringTable.DecodeUtf8(1144, 36292, 132);
        }

        public static string GetString1145()
        {
            return StringTable.Cache[1145] ?? StringTable.DecodeUtf8(1145, 36424, 12);
        }

        public static string GetString1146()
        {
            return StringTable.Cache[1146] ?? StringTable.DecodeUtf8(1146, 36436, 37);
        }

        public static string GetString1147()
        {
            return StringTable.Cache[1147] ?? StringTable.DecodeUtf8(1147, 36473, 15);
        }

        public static string GetString1148()
        {
            return StringTable.Cache[1148] ?? StringTable.DecodeUtf8(1148, 36488, 15);
        }

        public static string GetString1149()
        {
            return StringTable.Cache[1149] ?? StringTable.DecodeUtf8(1149, 36503, 7);
        }

        public static string GetString1150()
        {
            return StringTable.Cache[1150] ?? StringTable.DecodeUtf8(1150, 36510, 18);
        }

        public static string GetString1151()
        {
            return StringTable.Cache[1151] ?? StringTable.DecodeUtf8(1151, 36528, 11);
        }

        public static string GetString1152()
        {
            return StringTable.Cache[1152] ?? StringTable.DecodeUtf8(1152, 36539, 7);
        }

        public static string GetString1153()
        {
            return StringTable.Cache[1153] ?? StringTable.DecodeUtf8(1153, 36546, 6);
        }

        public static string GetString1154()
        {
            return StringTable.Cache[1154] ?? StringTable.DecodeUtf8(1154, 36552, 11);
        }

        public static string GetString1155()
        {
            return StringTable.Cache[1155] ?? StringTable.DecodeUtf8(1155, 36563, 12);
        }

        public static string GetString1156()
        {
            return StringTable.Cache[1156] ?? StringTable.DecodeUtf8(1156, 36575, 11);
        }

        /// <summary>
        /// Entry 1157 takes 73 from 36586, ending at 36659, where 1158 begins.
        /// </summary>
        public static string GetString1157()
        {
            return StringTable.Cache[1157] ?? StringTable.DecodeUtf8(1157, 36586, 73);
        }

        public static string GetString1158()
        {
            return StringTable.Cache[1158] ?? StringTable.DecodeUtf8(1158, 36659, 15);
        }

        public static string GetString1159()
        {
            return StringTable.Cache[1159] ?? StringTable.DecodeUtf8(1159, 36674, 13);
        }

        public static string GetString1160()
        {
            return StringTable.Cache[1160] ?? StringTable.DecodeUtf8(1160, 36687, 40);
        }

        public static string GetString1161()
        {
            return StringTable.Cache[1161] ?? StringTable.DecodeUtf8(1161, 36727, 7);
        }

        /// <summary>
        /// 36734 plus 64 gives 36798, the offset for entry 1163.
        /// </summary>
        public static string GetString1162()
        {
            return StringTable.Cache[1162] ?? StringTable.DecodeUtf8(1162, 36734, 64);
        }

        public static string GetString1163()
        {
            return StringTable.Cache[1163] ?? StringTable.DecodeUtf8(1163, 36798, 16);
        }

        public static string GetString1164()
        {
            return StringTable.Cache[1164] ?? StringTable.DecodeUtf8(1164, 36814, 14);
        }

        public static string GetString1165()
        {
            return StringTable.Cache[1165] ?? StringTable.DecodeUtf8(1165, 36828, 66);
        }

        public static string GetString1166()
        {
            return StringTable.Cache[1166] ?? StringTable.DecodeUtf8(1166, 36894, 10);
        }

        public static string GetString1167()
        {
            return StringTable.Cache[1167] ?? StringTable.DecodeUtf8(1167, 36904, 8);
        }

        /// <summary>
        /// Entry 1168 takes 104 from 36912 and ends at 37016, the start of 1169.
        /// </summary>
        public static string GetString1168()
        {
            return StringTable.Cache[1168] ?? StringTable.DecodeUtf8(1168, 36912, 104);
        }

        public static string GetString1169()
        {
            return StringTable.Cache[1169] ?? StringTable.DecodeUtf8(1169, 37016, 7);
        }

        public static string GetString1170()
        {
            return StringTable.Cache[1170] ?? StringTable.DecodeUtf8(1170, 37023, 6);
        }

        public static string GetString1171()
        {
            return StringTable.Cache[1171] ?? StringTable.DecodeUtf8(1171, 37029, 24);
        }

        public static string GetString1172()
        {
            return StringTable.Cache[1172] ?? StringTable.DecodeUtf8(1172, 37053, 16);
        }

        public static string GetString1173()
        {
            return StringTable.Cache[1173] ?? StringTable.DecodeUtf8(1173, 37069, 15);
        }

        public static string GetString1174()
        {
            return StringTable.Cache[1174] ?? StringTable.DecodeUtf8(1174, 37084, 39);
        }

        /// <summary>
        /// At 521 long, this entry spans 37123 to 37644, where the four-long entry 1176 begins.
        /// </summary>
        public static string GetString1175()
        {
            return StringTable.Cache[1175] ?? StringTable.DecodeUtf8(1175, 37123, 521);
        }

        /// <summary>
        /// Entry 1176 covers 37644 to 37648, which matches the offset passed by 1177.
        /// </summary>
        public static string GetString1176()
        {
            return StringTable.Cache[1176] ?? StringTable.DecodeUtf8(1176, 37644, 4);
        }

        public static string GetString1177()
        {
            return StringTable.Cache[1177] ?? StringTable.DecodeUtf8(1177, 37648, 13);
        }

        /// <summary>
        /// Entry 1178 takes 487 from 37661, ending at 38148, the offset for 1179.
        /// </summary>
        public static string GetString1178()
        {
            return StringTable.Cache[1178] ?? StringTable.DecodeUtf8(1178, 37661, 487);
        }

        public static string GetString1179()
        {
            return StringTable.Cache[1179] ?? StringTable.DecodeUtf8(1179, 38148, 17);
        }

        public static string GetString1180()
        {
            return StringTable.Cache[1180] ?? StringTable.DecodeUtf8(1180, 38165, 11);
        }

        public static string GetString1181()
        {
            return StringTable.Cache[1181] ?? StringTable.DecodeUtf8(1181, 38176, 7);
        }

        /// <summary>
        /// 38183 plus 115 is 38298, where 1183 starts. Adding 103 more gives 38401, the start of
        /// entry 1184.
        /// </summary>
        public static string GetString1182()
        {
            return StringTable.Cache[1182] ?? StringTable.DecodeUtf8(1182, 38183, 115);
        }

        public static string GetString1183()
        {
            return StringTable.Cache[1183] ?? StringTable.DecodeUtf8(1183, 38298, 103);
        }

        /// <summary>
        /// This two-long entry spans 38401 to 38403. The three-long entry 1186 later covers 38410
        /// to 38413.
        /// </summary>
        public static string GetString1184()
        {
            return StringTable.Cache[1184] ?? StringTable.DecodeUtf8(1184, 38401, 2);
        }

        public static string GetString1185()
        {
            return StringTable.Cache[1185] ?? StringTable.DecodeUtf8(1185, 38403, 7);
        }

        public static string GetString1186()
        {
            return StringTable.Cache[1186] ?? StringTable.DecodeUtf8(1186, 38410, 3);
        }

        public static string GetString1187()
        {
            return StringTable.Cache[1187] ?? StringTable.DecodeUtf8(1187, 38413, 15);
        }

        public static string GetString1188()
        {
            return StringTable.Cache[1188] ?? StringTable.DecodeUtf8(1188, 38428, 11);
        }

        public static string GetString1189()
        {
            return StringTable.Cache[1189] ?? StringTable.DecodeUtf8(1189, 38439, 15);
        }

        public static string GetString1190()
        {
            return StringTable.Cache[1190] ?? StringTable.DecodeUtf8(1190, 38454, 14);
        }

        public static string GetString1191()
        {
            return StringTable.Cache[1191] ?? StringTable.DecodeUtf8(1191, 38468, 27);
        }

        /// <summary>
        /// Entry 1192 has length 2, from 38495 to 38497, where 1193 begins.
        /// </summary>
        public static string GetString1192()
        {
            return StringTable.Cache[1192] ?? StringTable.DecodeUtf8(1192, 38495, 2);
        }

        public static string GetString1193()
        {
            return StringTable.Cache[1193] ?? StringTable.DecodeUtf8(1193, 38497, 9);
        }

        public static string GetString1194()
        {
            return StringTable.Cache[1194] ?? StringTable.DecodeUtf8(1194, 38506, 8);
        }

        public static string GetString1195()
        {
            return StringTable.Cache[1195] ?? StringTable.DecodeUtf8(1195, 38514, 10);
        }

        public static string GetString1196()
        {
            return StringTable.Cache[1196] ?? StringTable.DecodeUtf8(1196, 38524, 15);
        }

        /// <summary>
        /// Entry 1197 takes 134 from 38539 and ends at 38673, the next offset.
        /// </summary>
        public static string GetString1197()
        {
            return StringTable.Cache[1197] ?? StringTable.DecodeUtf8(1197, 38539, 134);
        }

        public static string GetString1198()
        {
            return StringTable.Cache[1198] ?? StringTable.DecodeUtf8(1198, 38673, 18);
        }

        public static string GetString1199()
        {
            return StringTable.Cache[1199] ?? StringTable.DecodeUtf8(1199, 38691, 16);
        }

        public static string GetString1200()
        {
            return StringTable.Cache[1200] ?? StringTable.DecodeUtf8(1200, 38707, 18);
        }

        public static string GetString1201()
        {
            return StringTable.Cache[1201] ?? StringTable.DecodeUtf8(1201, 38725, 16);
        }

        public static string GetString1202()
        {
            return StringTable.Cache[1202] ?? StringTable.DecodeUtf8(1202, 38741, 15);
        }

        public static string GetString1203()
        {
            return StringTable.Cache[1203] ?? StringTable.DecodeUtf8(1203, 38756, 13);
        }

        public static string GetString1204()
        {
            return StringTable.Cache[1204] ?? StringTable.DecodeUtf8(1204, 38769, 28);
        }

        public static string GetString1205()
        {
            return StringTable.Cache[1205] ?? StringTable.DecodeUtf8(1205, 38797, 28);
        }

        public static string GetString1206()
        {
            return StringTable.Cache[1206] ?? StringTable.DecodeUtf8(1206, 38825, 38);
        }

        public static string GetString1207()
        {
            return StringTable.Cache[1207] ?? StringTable.DecodeUtf8(1207, 38863, 39);
        }

        /// <summary>
        /// 38902 plus 58 gives 38960, the start of entry 1209.
        /// </summary>
        public static string GetString1208()
        {
            return StringTable.Cache[1208] ?? StringTable.DecodeUtf8(1208, 38902, 58);
        }

        public static string GetString1209()
        {
            return StringTable.Cache[1209] ?? StringTable.DecodeUtf8(1209, 38960, 29);
        }

        /// <summary>
        /// Entries 1210 and 1211 each have length 1, at 38989 and 38990, so entry 1212 begins at
        /// 38991.
        /// </summary>
        public static string GetString1210()
        {
            return StringTable.Cache[1210] ?? StringTable.DecodeUtf8(1210, 38989, 1);
        }

        public static string GetString1211()
        {
            return StringTable.Cache[1211] ?? StringTable.DecodeUtf8(1211, 38990, 1);
        }

        public static string GetString1212()
        {
            return StringTable.Cache[1212] ?? StringTable.DecodeUtf8(1212, 38991, 5);
        }

        public static string GetString1213()
        {
            return StringTable.Cache[1213] ?? StringTable.DecodeUtf8(1213, 38996, 7);
        }

        public static string GetString1214()
        {
            return StringTable.Cache[1214] ?? StringTable.DecodeUtf8(1214, 39003, 4);
        }

        /// <summary>
        /// Entries 1215 and 1216 are also one long, at 39007 and 39008. Entry 1217 then takes 3
        /// from 39009.
        /// </summary>
        public static string GetString1215()
        {
            return StringTable.Cache[1215] ?? StringTable.DecodeUtf8(1215, 39007, 1);
        }

        public static string GetString1216()
        {
            return StringTable.Cache[1216] ?? StringTable.DecodeUtf8(1216, 39008, 1);
        }

        public static string GetString1217()
        {
            return StringTable.Cache[1217] ?? StringTable.DecodeUtf8(1217, 39009, 3);
        }

        public static string GetString1218()
        {
            return StringTable.Cache[1218] ?? StringTable.DecodeUtf8(1218, 39012, 22);
        }

        /// <summary>
        /// This two-long entry occupies 39034 to 39036, where entry 1220 begins.
        /// </summary>
        public static string GetString1219()
        {
            return StringTable.Cache[1219] ?? StringTable.DecodeUtf8(1219, 39034, 2);
        }

        public static string GetString1220()
        {
            return StringTable.Cache[1220] ?? StringTable.DecodeUtf8(1220, 39036, 13);
        }

        public static string GetString1221()
        {
            return StringTable.Cache[1221] ?? StringTable.DecodeUtf8(1221, 39049, 25);
        }

        public static string GetString1222()
        {
            return StringTable.Cache[1222] ?? StringTable.DecodeUtf8(1222, 39074, 17);
        }

        /// <summary>
        /// Entry 1223 is 533 long, from 39091 to 39624, the offset for 1224.
        /// </summary>
        public static string GetString1223()
        {
            return StringTable.Cache[1223] ?? StringTable.DecodeUtf8(1223, 39091, 533);
        }

        public static string GetString1224()
        {
            return StringTable.Cache[1224] ?? StringTable.DecodeUtf8(1224, 39624, 12);
        }

        public static string GetString1225()
        {
            return StringTable.Cache[1225] ?? StringTable.DecodeUtf8(1225, 39636, 9);
        }

        public static string GetString1226()
        {
            return StringTable.Cache[1226] ?? StringTable.DecodeUtf8(1226, 39645, 22);
        }

        public static string GetString1227()
        {
            return StringTable.Cache[1227] ?? StringTable.DecodeUtf8(1227, 39667, 20);
        }

        public static string GetString1228()
        {
            return StringTable.Cache[1228] ?? StringTable.DecodeUtf8(1228, 39687, 40);
        }

        public static string GetString1229()
        {
            return StringTable.Cache[1229] ?? StringTable.DecodeUtf8(1229, 39727, 6);
        }

        public static string GetString1230()
        {
            return StringTable.Cache[1230] ?? StringTable.DecodeUtf8(1230, 39733, 29);
        }

        public static string GetString1231()
        {
            return StringTable.Cache[1231] ?? StringTable.DecodeUtf8(1231, 39762, 9);
        }

        public static string GetString1232()
        {
            return StringTable.Cache[1232] ?? StringTable.DecodeUtf8(1232, 39771, 5);
        }

        public static string GetString1233()
        {
            return StringTable.Cache[1233] ?? StringTable.DecodeUtf8(1233, 39776, 25);
        }

        /// <summary>
        /// 39801 plus 239 gives 40040, where entry 1235 starts.
        /// </summary>
        public static string GetString1234()
        {
            return StringTable.Cache[1234] ?? StringTable.DecodeUtf8(1234, 39801, 239);
        }

        public static string GetString1235()
        {
            return StringTable.Cache[1235] ?? StringTable.DecodeUtf8(1235, 40040, 51);
        }

        public static string GetString1236()
        {
            return StringTable.Cache[1236] ?? StringTable.DecodeUtf8(1236, 40091, 43);
        }

        /// <summary>
        /// Entry 1237 takes 854 from 40134, ending at 40988, which is where entry 1238 begins.
        /// </summary>
        public static string GetString1237()
        {
            return StringTable.Cache[1237] ?? StringTable.DecodeUtf8(1237, 40134, 854);
        }

        /// <summary>
        /// At 1344 long, this is the second longest entry in the file. It runs from 40988 to 42332,
        /// the offset for entry 1239.
        /// </summary>
        public static string GetString1238()
        {
            return StringTable.Cache[1238] ?? StringTable.DecodeUtf8(1238, 40988, 1344);
        }

        /// <summary>
        /// 42332 plus 195 gives 42527, the start of entry 1240.
        /// </summary>
        public static string GetString1239()
        {
            return StringTable.Cache[1239] ?? StringTable.DecodeUtf8(1239, 42332, 195);
        }

        public static string GetString1240()
        {
            return StringTable.Cache[1240] ?? StringTable.DecodeUtf8(1240, 42527, 28);
        }

        public static string GetString1241()
        {
            return StringTable.Cache[1241] ?? StringTable.DecodeUtf8(1241, 42555, 67);
        }

        /// <summary>
        /// Entries 1242, 1243 and 1244 grow by one each: 6, 7 and 8. That puts them at 42622, 42628
        /// and 42635, with 1245 at 42643.
        /// </summary>
        public static string GetString1242()
        {
            return StringTable.Cache[1242] ?? StringTable.DecodeUtf8(1242, 42622, 6);
        }

        public static string GetString1243()
        {
            return StringTable.Cache[1243] ?? StringTable.DecodeUtf8(1243, 42628, 7);
        }

        public static string GetString1244()
        {
            return StringTable.Cache[1244] ?? StringTable.DecodeUtf8(1244, 42635, 8);
        }

        public static string GetString1245()
        {
            return StringTable.Cache[1245] ?? StringTable.DecodeUtf8(1245, 42643, 15);
        }

        public static string GetString1246()
        {
            return StringTable.Cache[1246] ?? StringTable.DecodeUtf8(1246, 42658, 7);
        }

        public static string GetString1247()
        {
            return StringTable.Cache[1247] ?? StringTable.DecodeUtf8(1247, 42665, 13);
        }

        public static string GetString1248()
        {
            return StringTable.Cache[1248] ?? StringTable.DecodeUtf8(1248, 42678, 15);
        }

        public static string GetString1249()
        {
            return StringTable.Cache[1249] ?? StringTable.DecodeUtf8(1249, 42693, 9);
        }

        public static string GetString1250()
        {
            return StringTable.Cache[1250] ?? StringTable.DecodeUtf8(1250, 42702, 9);
        }

        public static string GetString1251()
        {
            return StringTable.Cache[1251] ?? StringTable.DecodeUtf8(1251, 42711, 11);
        }

        public static string GetString1252()
        {
            return StringTable.Cache[1252] ?? StringTable.DecodeUtf8(1252, 42722, 10);
        }

        public static string GetString1253()
        {
            return StringTable.Cache[1253] ?? StringTable.DecodeUtf8(1253, 42732, 9);
        }

        public static string GetString1254()
        {
            return StringTable.Cache[1254] ?? StringTable.DecodeUtf8(1254, 42741, 17);
        }

        public static string GetString1255()
        {
            return StringTable.Cache[1255] ?? StringTable.DecodeUtf8(1255, 42758, 9);
        }

        public static string GetString1256()
        {
            return StringTable.Cache[1256] ?? StringTable.DecodeUtf8(1256, 42767, 13);
        }

        public static string GetString1257()
        {
            return StringTable.Cache[1257] ?? StringTable.DecodeUtf8(1257, 42780, 19);
        }

        public static string GetString1258()
        {
            return StringTable.Cache[1258] ?? StringTable.DecodeUtf8(1258, 42799, 17);
        }

        public static string GetString1259()
        {
            return StringTable.Cache[1259] ?? StringTable.DecodeUtf8(1259, 42816, 21);
        }

        public static string GetString1260()
        {
            return StringTable.Cache[1260] ?? StringTable.DecodeUtf8(1260, 42837, 20);
        }

        public static string GetString1261()
        {
            return StringTable.Cache[1261] ?? StringTable.DecodeUtf8(1261, 42857, 14);
        }

        public static string GetString1262()
        {
            return StringTable.Cache[1262] ?? StringTable.DecodeUtf8(1262, 42871, 9);
        }

        public static string GetString1263()
        {
            return StringTable.Cache[1263] ?? StringTable.DecodeUtf8(1263, 42880, 16);
        }

        public static string GetString1264()
        {
            return StringTable.Cache[1264] ?? StringTable.DecodeUtf8(1264, 42896, 9);
        }

        public static string GetString1265()
        {
            return StringTable.Cache[1265] ?? StringTable.DecodeUtf8(1265, 42905, 18);
        }

        public static string GetString1266()
        {
            return StringTable.Cache[1266] ?? StringTable.DecodeUtf8(1266, 42923, 19);
        }

        public static string GetString1267()
        {
            return StringTable.Cache[1267] ?? StringTable.DecodeUtf8(1267, 42942, 10);
        }

        public static string GetString1268()
        {
            return StringTable.Cache[1268] ?? StringTable.DecodeUtf8(1268, 42952, 13);
        }

        public static string GetString1269()
        {
            return StringTable.Cache[1269] ?? StringTable.DecodeUtf8(1269, 42965, 12);
        }

        public static string GetString1270()
        {
            return StringTable.Cache[1270] ?? StringTable.DecodeUtf8(1270, 42977, 21);
        }

        public static string GetString1271()
        {
            return StringTable.Cache[1271] ?? StringTable.DecodeUtf8(1271, 42998, 10);
        }

        public static string GetString1272()
        {
            return StringTable.Cache[1272] ?? StringTable.DecodeUtf8(1272, 43008, 16);
        }

        public static string GetString1273()
        {
            return StringTable.Cache[1273] ?? StringTable.DecodeUtf8(1273, 43024, 20);
        }

        public static string GetString1274()
        {
            return StringTable.Cache[1274] ?? StringTable.DecodeUtf8(1274, 43044, 8);
        }

        public static string GetString1275()
        {
            return StringTable.Cache[1275] ?? StringTable.DecodeUtf8(1275, 43052, 8);
        }

        public static string GetString1276()
        {
            return StringTable.Cache[1276] ?? StringTable.DecodeUtf8(1276, 43060, 23);
        }

        public static string GetString1277()
        {
            return StringTable.Cache[1277] ?? StringTable.DecodeUtf8(1277, 43083, 16);
        }

        public static string GetString1278()
        {
            return StringTable.Cache[1278] ?? StringTable.DecodeUtf8(1278, 43099, 16);
        }

        public static string GetString1279()
        {
            return StringTable.Cache[1279] ?? StringTable.DecodeUtf8(1279, 43115, 13);
        }

        public static string GetString1280()
        {
            return StringTable.Cache[1280] ?? StringTable.DecodeUtf8(1280, 43128, 14);
        }

        public static string GetString1281()
        {
            return StringTable.Cache[1281] ?? StringTable.DecodeUtf8(1281, 43142, 19);
        }

        public static string GetString1282()
        {
            return StringTable.Cache[1282] ?? StringTable.DecodeUtf8(1282, 43161, 14);
        }

        public static string GetString1283()
        {
            return StringTable.Cache[1283] ?? StringTable.DecodeUtf8(1283, 43175, 16);
        }

        public static string GetString1284()
        {
            return StringTable.Cache[1284] ?? StringTable.DecodeUtf8(1284, 43191, 12);
        }

        public static string GetString1285()
        {
            return StringTable.Cache[1285] ?? StringTable.DecodeUtf8(1285, 43203, 10);
        }

        public static string GetString1286()
        {
            return StringTable.Cache[1286] ?? StringTable.DecodeUtf8(1286, 43213, 9);
        }

        /// <summary>
        /// Entry 1287 takes 50 from 43222, ending at 43272, where 1288 begins.
        /// </summary>
        public static string GetString1287()
        {
            return StringTable.Cache[1287] ?? StringTable.DecodeUtf8(1287, 43222, 50);
        }

        public static string GetString1288()
        {
            return StringTable.Cache[1288] ?? StringTable.DecodeUtf8(1288, 43272, 24);
        }

        public static string GetString1289()
        {
            return StringTable.Cache[1289] ?? StringTable.DecodeUtf8(1289, 43296, 13);
        }

        public static string GetString1290()
        {
            return StringTable.Cache[1290] ?? StringTable.DecodeUtf8(1290, 43309, 9);
        }

        public static string GetString1291()
        {
            return StringTable.Cache[1291] ?? StringTable.DecodeUtf8(1291, 43318, 9);
        }

        /// <summary>
        /// This four-long entry spans 43327 to 43331, the offset passed by entry 1293.
        /// </summary>
        public static string GetString1292()
        {
            return StringTable.Cache[1292] ?? StringTable.DecodeUtf8(1292, 43327, 4);
        }

        public static string GetString1293()
        {
            return StringTable.Cache[1293] ?? StringTable.DecodeUtf8(1293, 43331, 9);
        }

        public static string GetString1294()
        {
            return StringTable.Cache[1294] ?? StringTable.DecodeUtf8(1294, 43340, 10);
        }

        public static string GetString1295()
        {
            return StringTable.Cache[1295] ?? StringTable.DecodeUtf8(1295, 43350, 26);
        }

        public static string GetString1296()
        {
            return StringTable.Cache[1296] ?? StringTable.DecodeUtf8(1296, 43376, 18);
        }

        /// <summary>
        /// Another one-long entry, at 43394 only. Entry 1298 starts at 43395.
        /// </summary>
        public static string GetString1297()
        {
            return StringTable.Cache[1297] ?? StringTable.DecodeUtf8(1297, 43394, 1);
        }

        public static string GetString1298()
        {
            return StringTable.Cache[1298] ?? StringTable.DecodeUtf8(1298, 43395, 48);
        }

        public static string GetString1299()
        {
            return StringTable.Cache[1299] ?? StringTable.DecodeUtf8(1299, 43443, 38);
        }

        public static string GetString1300()
        {
            return StringTable.Cache[1300] ?? StringTable.DecodeUtf8(1300, 43481, 64);
        }

        public static string GetString1301()
        {
            return StringTable.Cache[1301] ?? StringTable.DecodeUtf8(1301, 43545, 10);
        }

        public static string GetString1302()
        {
            return StringTable.Cache[1302] ?? StringTable.DecodeUtf8(1302, 43555, 10);
        }

        public static string GetString1303()
        {
            return StringTable.Cache[1303] ?? StringTable.DecodeUtf8(1303, 43565, 22);
        }

        public static string GetString1304()
        {
            return StringTable.Cache[1304] ?? StringTable.DecodeUtf8(1304, 43587, 10);
        }

        public static string GetString1305()
        {
            return StringTable.Cache[1305] ?? StringTable.DecodeUtf8(1305, 43597, 13);
        }

        /// <summary>
        /// Entry 1306 takes 119 from 43610, ending at 43729. Entry 1307 then adds 65, reaching
        /// 43794.
        /// </summary>
        public static string GetString1306()
        {
            return StringTable.Cache[1306] ?? StringTable.DecodeUtf8(1306, 43610, 119);
        }

        public static string GetString1307()
        {
            return StringTable.Cache[1307] ?? StringTable.DecodeUtf8(1307, 43729, 65);
        }

        /// <summary>
        /// 43794 plus 223 gives 44017, the offset for entry 1309.
        /// </summary>
        public static string GetString1308()
        {
            return StringTable.Cache[1308] ?? StringTable.DecodeUtf8(1308, 43794, 223);
        }

        public static string GetString1309()
        {
            return StringTable.Cache[1309] ?? StringTable.DecodeUtf8(1309, 44017, 49);
        }

        public static string GetString1310()
        {
            return StringTable.Cache[1310] ?? StringTable.DecodeUtf8(1310, 44066, 41);
        }

        public static string GetString1311()
        {
            return StringTable.Cache[1311] ?? StringTable.DecodeUtf8(1311, 44107, 60);
        }

        public static string GetString1312()
        {
            return StringTable.Cache[1312] ?? StringTable.DecodeUtf8(1312, 44167, 49);
        }

        public static string GetString1313()
        {
            return StringTable.Cache[1313] ?? StringTable.DecodeUtf8(1313, 44216, 25);
        }

        public static string GetString1314()
        {
            return StringTable.Cache[1314] ?? StringTable.DecodeUtf8(1314, 44241, 31);
        }

        /// <summary>
        /// Entries 1315 and 1316 run 44272 to 44406 to 44603, lengths 134 and 197.
        /// </summary>
        public static string GetString1315()
        {
            return StringTable.Cache[1315] ?? StringTable.DecodeUtf8(1315, 44272, 134);
        }

        public static string GetString1316()
        {
            return StringTable.Cache[1316] ?? StringTable.DecodeUtf8(1316, 44406, 197);
        }

        public static string GetString1317()
        {
            return StringTable.Cache[1317] ?? StringTable.DecodeUtf8(1317, 44603, 70);
        }

        /// <summary>
        /// Entry 1318 takes 333 from 44673, ending at 45006. Entry 1319 adds 151, reaching 45157.
        /// </summary>
        public static string GetString1318()
        {
            return StringTable.Cache[1318] ?? StringTable.DecodeUtf8(1318, 44673, 333);
        }

        public static string GetString1319()
        {
            return StringTable.Cache[1319] ?? StringTable.DecodeUtf8(1319, 45006, 151);
        }

        public static string GetString1320()
        {
            return StringTable.Cache[1320] ?? StringTable.DecodeUtf8(1320, 45157, 38);
        }

        public static string GetString1321()
        {
            return StringTable.Cache[1321] ?? StringTable.DecodeUtf8(1321, 45195, 53);
        }

        /// <summary>
        /// Entries 1322 and 1323 are one long each, at 45248 and 45249, so entry 1324 begins at
        /// 45250.
        /// </summary>
        public static string GetString1322()
        {
            return StringTable.Cache[1322] ?? StringTable.DecodeUtf8(1322, 45248, 1);
        }

        public static string GetString1323()
        {
            return StringTable.Cache[1323] ?? StringTable.DecodeUtf8(1323, 45249, 1);
        }

        public static string GetString1324()
        {
            return StringTable.Cache[1324] ?? StringTable.DecodeUtf8(1324, 45250, 11);
        }

        public static string GetString1325()
        {
            return StringTable.Cache[1325] ?? StringTable.DecodeUtf8(1325, 45261, 14);
        }

        /// <summary>
        /// Entry 1326 takes 243 from 45275, ending at 45518. Entry 1327 adds 352, reaching 45870.
        /// </summary>
        public static string GetString1326()
        {
            return StringTable.Cache[1326] ?? StringTable.DecodeUtf8(1326, 45275, 243);
        }

        public static string GetString1327()
        {
            return StringTable.Cache[1327] ?? StringTable.DecodeUtf8(1327, 45518, 352);
        }

        public static string GetString1328()
        {
            return StringTable.Cache[1328] ?? StringTable.DecodeUtf8(1328, 45870, 45);
        }

        public static string GetString1329()
        {
            return StringTable.Cache[1329] ?? StringTable.DecodeUtf8(1329, 45915, 37);
        }

        public static string GetString1330()
        {
            return StringTable.Cache[1330] ?? StringTable.DecodeUtf8(1330, 45952, 49);
        }

        public static string GetString1331()
        {
            return StringTable.Cache[1331] ?? StringTable.DecodeUtf8(1331, 46001, 45);
        }

        /// <summary>
        /// 46046 plus 217 gives 46263, where four two-long entries, 1333 to 1336, begin.
        /// </summary>
        public static string GetString1332()
        {
            return StringTable.Cache[1332] ?? StringTable.DecodeUtf8(1332, 46046, 217);
        }

        /// <summary>
        /// Entries 1333 to 1336 step by 2: 46263, 46265, 46267, 46269. Entry 1337 therefore starts
        /// at 46271.
        /// </summary>
        public static string GetString1333()
        {
            return StringTable.Cache[1333] ?? StringTable.DecodeUtf8(1333, 46263, 2);
        }

        public static string GetString1334()
        {
            return StringTable.Cache[1334] ?? StringTable.DecodeUtf8(1334, 46265, 2);
        }

        public static string GetString1335()
        {
            return StringTable.Cache[1335] ?? StringTable.DecodeUtf8(1335, 46267, 2);
        }

        public static string GetString1336()
        {
            return StringTable.Cache[1336] ?? StringTable.DecodeUtf8(1336, 46269, 2);
        }

        /// <summary>
        /// Entry 1337 takes 130 from 46271, ending at 46401. Entries 1338 and 1339 each take 4 from
        /// there.
        /// </summary>
        public static string GetString1337()
        {
            return StringTable.Cache[1337] ?? StringTable.DecodeUtf8(1337, 46271, 130);
        }

        public static string GetString1338()
        {
            return StringTable.Cache[1338] ?? StringTable.DecodeUtf8(1338, 46401, 4);
        }

        public static string GetString1339()
        {
            return StringTable.Cache[1339] ?? StringTable.DecodeUtf8(1339, 46405, 4);
        }

        /// <summary>
        /// Entry 1340 starts at 46409, after the two four-long entries, and takes 135, ending at
        /// 46544.
        /// </summary>
        public static string GetString1340()
        {
            return StringTable.Cache[1340] ?? StringTable.DecodeUtf8(1340, 46409, 135);
        }

        public static string GetString1341()
        {
            return StringTable.Cache[1341] ?? StringTable.DecodeUtf8(1341, 46544, 32);
        }

        public static string GetString1342()
        {
            return StringTable.Cache[1342] ?? StringTable.DecodeUtf8(1342, 46576, 72);
        }

        public static string GetString1343()
        {
            return StringTable.Cache[1343] ?? StringTable.DecodeUtf8(1343, 46648, 90);
        }

        public static string GetString1344()
        {
            return StringTable.Cache[1344] ?? StringTable.DecodeUtf8(1344, 46738, 15);
        }

        /// <summary>
        /// Entry 1345 takes 238 from 46753, ending at 46991. Entry 1346 adds 517, reaching 47508.
        /// </summary>
        public static string GetString1345()
        {
            return StringTable.Cache[1345] ?? StringTable.DecodeUtf8(1345, 46753, 238);
        }

        public static string GetString1346()
        {
            return StringTable.Cache[1346] ?? StringTable.DecodeUtf8(1346, 46991, 517);
        }

        /// <summary>
        /// At 1462 long, entry 1347 covers 47508 to 48970, the offset for 1348.
        /// </summary>
        public static string GetString1347()
        {
            return StringTable.Cache[1347] ?? StringTable.DecodeUtf8(1347, 47508, 1462);
        }

        public static string GetString1348()
        {
            return StringTable.Cache[1348] ?? StringTable.DecodeUtf8(1348, 48970, 29);
        }

        public static string GetString1349()
        {
            return StringTable.Cache[1349] ?? StringTable.DecodeUtf8(1349, 48999, 56);
        }

        public static string GetString1350()
        {
            return StringTable.Cache[1350] ?? StringTable.DecodeUtf8(1350, 49055, 46);
        }

        public static string GetString1351()
        {
            return StringTable.Cache[1351] ?? StringTable.DecodeUtf8(1351, 49101, 47);
        }

        public static string GetString1352()
        {
            return StringTable.Cache[1352] ?? StringTable.DecodeUtf8(1352, 49148, 65);
        }

        /// <summary>
        /// 49213 plus 619 gives 49832, where a run of three-long entries begins.
        /// </summary>
        public static string GetString1353()
        {
            return StringTable.Cache[1353] ?? StringTable.DecodeUtf8(1353, 49213, 619);
        }

        /// <summary>
        /// Entries 1354 through 1365 all have length 3, so each offset is 3 past the last. Entry
        /// 1354 is at 49832, 1355 at 49835, and so on up to 1365 at 49865.
        /// </summary>
        public static string GetString1354()
        {
            return StringTable.Cache[1354] ?? StringTable.DecodeUtf8(1354, 49832, 3);
        }

        public static string GetString1355()
        {
            return StringTable.Cache[1355] ?? StringTable.DecodeUtf8(1355, 49835, 3);
        }

        public static string GetString1356()
        {
            return StringTable.Cache[1356] ?? StringTable.DecodeUtf8(1356, 49838, 3);
        }

        public static string GetString1357()
        {
            return StringTable.Cache[1357] ?? StringTable.DecodeUtf8(1357, 49841, 3);
        }

        public static string GetString1358()
        {
            return StringTable.Cache[1358] ?? StringTable.DecodeUtf8(1358, 49844, 3);
        }

        public static string GetString1359()
        {
            return StringTable.Cache[1359] ?? StringTable.DecodeUtf8(1359, 49847, 3);
        }

        public static string GetString1360()
        {
            return StringTable.Cache[1360] ?? StringTable.DecodeUtf8(1360, 49850, 3);
        }

        public static string GetString1361()
        {
            return StringTable.Cache[1361] ?? StringTable.DecodeUtf8(1361, 49853, 3);
        }

        public static string GetString1362()
        {
            return StringTable.Cache[1362] ?? StringTable.DecodeUtf8(1362, 49856, 3);
        }

        public static string GetString1363()
        {
            return StringTable.Cache[1363] ?? StringTable.DecodeUtf8(1363, 49859, 3);
        }

        public static string GetString1364()
        {
            return StringTable.Cache[1364] ?? StringTable.DecodeUtf8(1364, 49862, 3);
        }

        public static string GetString1365()
        {
            return StringTable.Cache[1365] ?? StringTable.DecodeUtf8(1365, 49865, 3);
        }

        /// <summary>
        /// Entry 1366 breaks the run with length 4, at 49868. Entry 1367 therefore starts at 49872,
        /// not 49871.
        /// </summary>
        public static string GetString1366()
        {
            return StringTable.Cache[1366] ?? StringTable.DecodeUtf8(1366, 49868, 4);
        }

        public static string GetString1367()
        {
            return StringTable.Cache[1367] ?? StringTable.DecodeUtf8(1367, 49872, 3);
        }

        public static string GetString1368()
        {
            return StringTable.Cache[1368] ?? StringTable.DecodeUtf8(1368, 49875, 3);
        }

        /// <summary>
        /// Entries 1369 and 1370 are four long, at 49878 and 49882, so entry 1371 begins at 49886.
        /// </summary>
        public static string GetString1369()
        {
            return StringTable.Cache[1369] ?? StringTable.DecodeUtf8(1369, 49878, 4);
        }

        public static string GetString1370()
        {
            return StringTable.Cache[1370] ?? StringTable.DecodeUtf8(1370, 49882, 4);
        }

        public static string GetString1371()
        {
            return StringTable.Cache[1371] ?? StringTable.DecodeUtf8(1371, 49886, 3);
        }

        /// <summary>
        /// Entry 1372 takes 6 from 49889, ending at 49895, where the 47-long entry 1373 begins.
        /// </summary>
        public static string GetString1372()
        {
            return StringTable.Cache[1372] ?? StringTable.DecodeUtf8(1372, 49889, 6);
        }

        public static string GetString1373()
        {
            return StringTable.Cache[1373] ?? StringTable.DecodeUtf8(1373, 49895, 47);
        }

        public static string GetString1374()
        {
            return StringTable.Cache[1374] ?? StringTable.DecodeUtf8(1374, 49942, 34);
        }

        public static string GetString1375()
        {
            return StringTable.Cache[1375] ?? StringTable.DecodeUtf8(1375, 49976, 50);
        }

        public static string GetString1376()
        {
            return StringTable.Cache[1376] ?? StringTable.DecodeUtf8(1376, 50026, 20);
        }

        public static string GetString1377()
        {
            return StringTable.Cache[1377] ?? StringTable.DecodeUtf8(1377, 50046, 28);
        }

        public static string GetString1378()
        {
            return StringTable.Cache[1378] ?? StringTable.DecodeUtf8(1378, 50074, 12);
        }

        public static string GetString1379()
        {
            return StringTable.Cache[1379] ?? StringTable.DecodeUtf8(1379, 50086, 16);
        }

        public static string GetString1380()
        {
            return StringTable.Cache[1380] ?? StringTable.DecodeUtf8(1380, 50102, 18);
        }

        public static string GetString1381()
        {
            return StringTable.Cache[1381] ?? StringTable.DecodeUtf8(1381, 50120, 16);
        }

        public static string GetString1382()
        {
            return StringTable.Cache[1382] ?? StringTable.DecodeUtf8(1382, 50136, 19);
        }

        public static string GetString1383()
        {
            return StringTable.Cache[1383] ?? StringTable.DecodeUtf8(1383, 50155, 26);
        }

        public static string GetString1384()
        {
            return StringTable.Cache[1384] ?? StringTable.DecodeUtf8(1384, 50181, 25);
        }

        public static string GetString1385()
        {
            return StringTable.Cache[1385] ?? StringTable.DecodeUtf8(1385, 50206, 26);
        }

        public static string GetString1386()
        {
            return StringTable.Cache[1386] ?? StringTable.DecodeUtf8(1386, 50232, 21);
        }

        public static string GetString1387()
        {
            return StringTable.Cache[1387] ?? StringTable.DecodeUtf8(1387, 50253, 16);
        }

        public static string GetString1388()
        {
            return StringTable.Cache[1388] ?? StringTable.DecodeUtf8(1388, 50269, 20);
        }

        /// <summary>
        /// This two-long entry spans 50289 to 50291, where the longest entry in the file starts.
        /// </summary>
        public static string GetString1389()
        {
            return StringTable.Cache[1389] ?? StringTable.DecodeUtf8(1389, 50289, 2);
        }

        /// <summary>
        /// At 1552 long, entry 1390 is the longest here. It runs from 50291 to 51843, the offset
        /// for 1391.
        /// </summary>
        public static string GetString1390()
        {
            return StringTable.Cache[1390] ?? StringTable.DecodeUtf8(1390, 50291, 1552);
        }

        /// <summary>
        /// 51843 plus 121 gives 51964. Entries 1392 and 1393 then add 240 and 198, reaching 52204
        /// and then 52402.
        /// </summary>
        public static string GetString1391()
        {
            return StringTable.Cache[1391] ?? StringTable.DecodeUtf8(1391, 51843, 121);
        }

        public static string GetString1392()
        {
            return StringTable.Cache[1392] ?? StringTable.DecodeUtf8(1392, 51964, 240);
        }

        public static string GetString1393()
        {
            return StringTable.Cache[1393] ?? StringTable.DecodeUtf8(1393, 52204, 198);
        }

        /// <summary>
        /// Entry 1394 is the last id here. 52402 plus 146 gives 52548, the end of the span these
        /// accessors cover. An entry added after it in the same layout would start at 52548.
        /// </summary>
        public static string GetString1394()
        {
            // If two threads both find Cache[1394] null before either result is visible, both
            // evaluate the right side of ??, so DecodeUtf8 can be called more than once for the
            // same id.
            return StringTable.Cache[1394] ?? StringTable.DecodeUtf8(1394, 52402, 146);
        }
    }
}
