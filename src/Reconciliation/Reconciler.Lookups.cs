/*
 * Holds the static lookup tables and regular expressions the Reconciler class shares, plus three
 * helpers that test a token, score a row and lay grouped cells out as a DataTable. Every field is
 * built once, in textual order within this file, when the Reconciler type initialises. Many tables
 * reuse the same resource calls, so one call often feeds several sets or maps, and changing its
 * value shifts all of them together. BuildDataTable, HasMatchingToken and ComputeScore all read
 * one shape: a Group whose Items each carry Text and a box whose CenterY is the word's height.
 * BuildDataTable takes pages of rows of such groups and routes every item to a column through a
 * selector the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;

using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace Reconciliation
{
    public static partial class Reconciler
    {
        /// <summary>
        /// Compiled and case-insensitive, and built once per process as a static field. If the
        /// pattern string is malformed, the Regex constructor throws during type initialisation.
        /// That surfaces as a TypeInitializationException on the first use of any Reconciler
        /// member, not just this field. The same applies to every Regex field below.
        /// </summary>
        private static readonly Regex WordPattern = new(Resources.Messages.JS(), RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex WordPatternAlt = new(Resources.Messages.Js(), RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// RegexOptions.Compiled makes construction slower in exchange for faster repeated
        /// matching. Each field declared this way pays that cost once, when the type initialises.
        /// </summary>
        private static readonly Regex PhrasePattern = new(Resources.Messages.JT(), RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex PhrasePatternAlt = new(Resources.Messages.Jt(), RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// A collection-expression HashSet with the default comparer, so membership is ordinal and
        /// case-sensitive, and callers must present text in the exact case stored. Add silently
        /// ignores duplicates, so a repeated value here raises no error. Several of these calls
        /// also feed StopWords, PrefixTerms, ProperNouns, ExtendedTerms and ExcludedTerms.
        /// </summary>
        private static readonly HashSet<string> OrdinalKeywordSet =
        [
            Resources.Messages.JU(),
            Resources.Messages.Ju(),
            Resources.Messages.JV(),
            Resources.Messages.Jv(),
            Resources.Messages.JW(),
            Resources.Messages.Jw(),
            Resources.Messages.JX(),
            Resources.Messages.Jx(),
            Resources.Messages.JY(),
            Resources.Messages.Jy(),
            Resources.Messages.eO(),
            Resources.Messages.JZ(),
            Resources.Messages.Jz(),
            Resources.Messages.jA(),
            Resources.Messages.ja(),
            Resources.Messages.jB(),
            Resources.Messages.jb(),
            Resources.Messages.jC(),
            Resources.Messages.jc(),
            Resources.Messages.jD(),
            Resources.Messages.jd(),
            Resources.Messages.jE(),
            Resources.Messages.je(),
            Resources.Messages.jF(),
            Resources.Messages.jf(),
            Resources.Messages.jG(),
            Resources.Messages.jg(),
            Resources.Messages.jH(),
            Resources.Messages.jh(),
            Resources.Messages.jI(),
            Resources.Messages.ji(),
            Resources.Messages.jJ(),
            Resources.Messages.jj(),
            Resources.Messages.jK(),
            Resources.Messages.jk(),
            Resources.Messages.jL(),
            Resources.Messages.jl(),
            Resources.Messages.jM()
        ];

        /// <summary>
        /// Obtained once during type initialisation and shared by every member of the class that
        /// reads it.
        /// </summary>
        private static string DefaultText = Resources.Messages.s();

        private static readonly Regex NumericPattern = new(Resources.Messages.jm(), RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// An ordinal, case-sensitive map from a key to its replacement. The indexer-style
        /// initialiser assigns through the setter, so a key repeated further down would silently
        /// overwrite the earlier value instead of throwing as Add would. A few entries use the same
        /// call on both sides, such as jN and KT. A lookup leaves those keys unchanged, yet
        /// TryGetValue or ContainsKey still finds them. Every key except NJ of TokenAliases also
        /// appears here.
        /// </summary>
        private static readonly Dictionary<string, string> ReplacementMap = new(StringComparer.Ordinal)
        {
            [Resources.Messages.jN()] = Resources.Messages.jN(),
            [Resources.Messages.jn()] = Resources.Messages.fO(),

            [Resources.Messages.jO()] = Resources.Messages.jo(),

            [Resources.Messages.jP()] = Resources.Messages.jp(),

            [Resources.Messages.jQ()] = Resources.Messages.jq(),

            [Resources.Messages.jR()] = Resources.Messages.jr(),

            [Resources.Messages.jS()] = Resources.Messages.js(),

            [Resources.Messages.jT()] = Resources.Messages.jt(),

            [Resources.Messages.jU()] = Resources.Messages.ju(),

            [Resources.Messages.jV()] = Resources.Messages.jv(),

            [Resources.Messages.jW()] = Resources.Messages.jw(),

            [Resources.Messages.jX()] = Resources.Messages.jx(),

            [Resources.Messages.jY()] = Resources.Messages.jy(),

            [Resources.Messages.jZ()] = Resources.Messages.jz(),

            [Resources.Messages.KA()] = Resources.Messages.Ka(),

            [Resources.Messages.KB()] = Resources.Messages.Kb(),

            [Resources.Messages.KC()] = Resources.Messages.Kc(),

            [Resources.Messages.KD()] = Resources.Messages.Kd(),

            [Resources.Messages.KE()] = Resources.Messages.Ke(),

            [Resources.Messages.KF()] = Resources.Messages.Kf(),

            [Resources.Messages.KG()] = Resources.Messages.Kg(),

            [Resources.Messages.KH()] = Resources.Messages.Kh(),

            [Resources.Messages.KI()] = Resources.Messages.Ki(),

            [Resources.Messages.KJ()] = Resources.Messages.Kj(),

            [Resources.Messages.KK()] = Resources.Messages.Kk(),

            [Resources.Messages.KL()] = Resources.Messages.Kl(),

            [Resources.Messages.KM()] = Resources.Messages.Km(),

            [Resources.Messages.KN()] = Resources.Messages.Kn(),

            [Resources.Messages.KO()] = Resources.Messages.Ko(),

            [Resources.Messages.KP()] = Resources.Messages.Kp(),

            [Resources.Messages.KQ()] = Resources.Messages.Kq(),

            [Resources.Messages.KR()] = Resources.Messages.Kr(),

            [Resources.Messages.KS()] = Resources.Messages.Ks(),

            [Resources.Messages.KT()] = Resources.Messages.KT(),

            [Resources.Messages.Kt()] = Resources.Messages.KU(),

            [Resources.Messages.Ku()] = Resources.Messages.KV(),

            [Resources.Messages.Kv()] = Resources.Messages.KW(),

            [Resources.Messages.Kw()] = Resources.Messages.KX(),

            [Resources.Messages.Kx()] = Resources.Messages.KY(),

            [Resources.Messages.Ky()] = Resources.Messages.KZ(),

            [Resources.Messages.Kz()] = Resources.Messages.kA(),

            [Resources.Messages.ka()] = Resources.Messages.kB(),

            [Resources.Messages.kb()] = Resources.Messages.kC(),

            [Resources.Messages.kc()] = Resources.Messages.kD()
        };

        /// <summary>
        /// An ordered array of pairs rather than a dictionary, so declaration order is kept and the
        /// same Text could appear twice without error. The Canonical side reuses calls that are
        /// values in ReplacementMap. For example, the first row's Canonical jp is also what
        /// ReplacementMap holds for key jP. So a Text here and a key there can resolve to the same
        /// canonical string.
        /// </summary>
        private static readonly (string Text, string Canonical)[] PairTable =
        [
            (Resources.Messages.kd(), Resources.Messages.jp()),
            (Resources.Messages.kE(), Resources.Messages.Kd()),
            (Resources.Messages.ke(), Resources.Messages.jw()),
            (Resources.Messages.kF(), Resources.Messages.jq()),
            (Resources.Messages.kf(), Resources.Messages.Kh()),
            (Resources.Messages.kG(), Resources.Messages.js()),
            (Resources.Messages.kg(), Resources.Messages.jr()),
            (Resources.Messages.kH(), Resources.Messages.Kf()),
            (Resources.Messages.kh(), Resources.Messages.Kc()),
            (Resources.Messages.kI(), Resources.Messages.jN()),
            (Resources.Messages.ki(), Resources.Messages.fO()),
            (Resources.Messages.kJ(), Resources.Messages.jo()),
            (Resources.Messages.kj(), Resources.Messages.ju()),
            (Resources.Messages.kK(), Resources.Messages.jv()),
            (Resources.Messages.kk(), Resources.Messages.jx()),
            (Resources.Messages.kL(), Resources.Messages.jy()),
            (Resources.Messages.kl(), Resources.Messages.jz()),
            (Resources.Messages.kM(), Resources.Messages.Ka()),
            (Resources.Messages.km(), Resources.Messages.Kb()),
            (Resources.Messages.kN(), Resources.Messages.Ke()),
            (Resources.Messages.kn(), Resources.Messages.Kg()),
            (Resources.Messages.kO(), Resources.Messages.Ki()),
            (Resources.Messages.ko(), Resources.Messages.Kj()),
            (Resources.Messages.kP(), Resources.Messages.Kk()),
            (Resources.Messages.kp(), Resources.Messages.Kl()),
            (Resources.Messages.kQ(), Resources.Messages.jt())
        ];

        /// <summary>
        /// Built without RegexOptions.IgnoreCase, so letter case in the pattern is significant.
        /// JoinPattern and PercentRegex are built the same way.
        /// </summary>
        private static readonly Regex SplitPattern = new(Resources.Messages.kq(), RegexOptions.Compiled);

        private static readonly Regex JoinPattern = new(Resources.Messages.kR(), RegexOptions.Compiled);

        private static readonly Regex PercentRegex = new(Resources.Messages.kr(), RegexOptions.Compiled);

        /// <summary>
        /// A single instance shared across the class, so successive draws continue one sequence
        /// instead of each starting from a fresh seed.
        /// </summary>
        private static readonly Random RandomSource = new();

        /// <summary>
        /// Uses the same case-sensitive default comparer as the other sets. It overlaps heavily
        /// with other tables: every entry of ShortTerms is here, and several calls here are also in
        /// OrdinalKeywordSet, ProperNouns and ExtendedTerms. A string can therefore be a member of
        /// several sets at once, and nothing in these declarations gives one set precedence over
        /// another.
        /// </summary>
        private static readonly HashSet<string> StopWords =
        [
            Resources.Messages.Hy(),
            Resources.Messages.kS(),
            Resources.Messages.ks(),
            Resources.Messages.kT(),
            Resources.Messages.kt(),
            Resources.Messages.kU(),
            Resources.Messages.ku(),
            Resources.Messages.kV(),
            Resources.Messages.kv(),
            Resources.Messages.gC(),
            Resources.Messages.gD(),
            Resources.Messages.kW(),
            Resources.Messages.kw(),
            Resources.Messages.kX(),
            Resources.Messages.kx(),
            Resources.Messages.kY(),
            Resources.Messages.ky(),
            Resources.Messages.kZ(),
            Resources.Messages.kz(),
            Resources.Messages.LA(),
            Resources.Messages.La(),
            Resources.Messages.em(),
            Resources.Messages.eo(),
            Resources.Messages.cF(),
            Resources.Messages.eO(),
            Resources.Messages.LB(),
            Resources.Messages.Lb(),
            Resources.Messages.gb(),
            Resources.Messages.LC(),
            Resources.Messages.Lc(),
            Resources.Messages.LD(),
            Resources.Messages.Ld(),
            Resources.Messages.LE(),
            Resources.Messages.Le(),
            Resources.Messages.LF(),
            Resources.Messages.Lf(),
            Resources.Messages.LG(),
            Resources.Messages.Lg(),
            Resources.Messages.LH(),
            Resources.Messages.Lh(),
            Resources.Messages.LI(),
            Resources.Messages.Li(),
            Resources.Messages.LJ(),
            Resources.Messages.Lj(),
            Resources.Messages.LK(),
            Resources.Messages.Lk(),
            Resources.Messages.LL(),
            Resources.Messages.Ll(),
            Resources.Messages.LM(),
            Resources.Messages.Lm(),
            Resources.Messages.LN(),
            Resources.Messages.Ln(),
            Resources.Messages.LO(),
            Resources.Messages.Lo(),
            Resources.Messages.LP(),
            Resources.Messages.Lp(),
            Resources.Messages.LQ(),
            Resources.Messages.Lq(),
            Resources.Messages.LR(),
            Resources.Messages.Lr(),
            Resources.Messages.LS(),
            Resources.Messages.Ls(),
            Resources.Messages.LT(),
            Resources.Messages.Lt(),
            Resources.Messages.LU(),
            Resources.Messages.Lu(),
            Resources.Messages.LV(),
            Resources.Messages.Lv(),
            Resources.Messages.LW(),
            Resources.Messages.Lw(),
            Resources.Messages.LX(),
            Resources.Messages.jG(),
            Resources.Messages.jg(),
            Resources.Messages.Lx(),
            Resources.Messages.LY(),
            Resources.Messages.Ly(),
            Resources.Messages.LZ(),
            Resources.Messages.Lz(),
            Resources.Messages.lA(),
            Resources.Messages.la(),
            Resources.Messages.lB(),
            Resources.Messages.lb(),
            Resources.Messages.jC(),
            Resources.Messages.lC(),
            Resources.Messages.jc(),
            Resources.Messages.jb(),
            Resources.Messages.lc(),
            Resources.Messages.jA(),
            Resources.Messages.JZ(),
            Resources.Messages.Jz(),
            Resources.Messages.ja(),
            Resources.Messages.jL(),
            Resources.Messages.jD(),
            Resources.Messages.jd(),
            Resources.Messages.lD(),
            Resources.Messages.ld(),
            Resources.Messages.lE(),
            Resources.Messages.le(),
            Resources.Messages.lF(),
            Resources.Messages.lf(),
            Resources.Messages.lG(),
            Resources.Messages.lg(),
            Resources.Messages.lH(),
            Resources.Messages.lh(),
            Resources.Messages.lI(),
            Resources.Messages.li(),
            Resources.Messages.lJ(),
            Resources.Messages.lj(),
            Resources.Messages.lK(),
            Resources.Messages.lk(),
            Resources.Messages.lL(),
            Resources.Messages.ll(),
            Resources.Messages.lM(),
            Resources.Messages.lm(),
            Resources.Messages.lN(),
            Resources.Messages.ln(),
            Resources.Messages.lO(),
            Resources.Messages.lo(),
            Resources.Messages.lP(),
            Resources.Messages.lp(),
            Resources.Messages.lQ()
        ];

        /// <summary>
        /// Case-sensitive like SplitPattern, since only RegexOptions.Compiled is passed.
        /// </summary>
        private static readonly Regex NumberPattern = new(Resources.Messages.lq(), RegexOptions.Compiled);

        /// <summary>
        /// Four of its calls (Jv, JW, lR, JY) are also in SuffixTerms and SkipTerms, and JV, Jv, JW
        /// and JY also appear in OrdinalKeywordSet. Editing one of those resource values changes
        /// several sets together.
        /// </summary>
        private static readonly HashSet<string> ExcludedTerms =
        [
            Resources.Messages.Jv(),
            Resources.Messages.JW(),
            Resources.Messages.JV(),
            Resources.Messages.lR(),
            Resources.Messages.JY(),
            Resources.Messages.lr()
        ];

        /// <summary>
        /// The largest term set here. A few of its calls also feed other sets: lc is in StopWords
        /// and ProperNouns, jE is in OrdinalKeywordSet, and MM and MK are in ProperNouns. Seven
        /// entries (MP, Mo, Mp, MQ, Mq, MR, Mr) also appear in SuffixTerms.
        /// </summary>
        private static readonly HashSet<string> ExtendedTerms =
        [
            Resources.Messages.lc(),
            Resources.Messages.lS(),
            Resources.Messages.ls(),
            Resources.Messages.lT(),
            Resources.Messages.lt(),
            Resources.Messages.lU(),
            Resources.Messages.lu(),
            Resources.Messages.lV(),
            Resources.Messages.ix(),
            Resources.Messages.lv(),
            Resources.Messages.iy(),
            Resources.Messages.lW(),
            Resources.Messages.lw(),
            Resources.Messages.lX(),
            Resources.Messages.lx(),
            Resources.Messages.lY(),
            Resources.Messages.ly(),
            Resources.Messages.lZ(),
            Resources.Messages.lz(),
            Resources.Messages.MA(),
            Resources.Messages.Ma(),
            Resources.Messages.MB(),
            Resources.Messages.Mb(),
            Resources.Messages.MC(),
            Resources.Messages.Mc(),
            Resources.Messages.MD(),
            Resources.Messages.Md(),
            Resources.Messages.ME(),
            Resources.Messages.jE(),
            Resources.Messages.Me(),
            Resources.Messages.MF(),
            Resources.Messages.Mf(),
            Resources.Messages.MG(),
            Resources.Messages.Mg(),
            Resources.Messages.MH(),
            Resources.Messages.Mh(),
            Resources.Messages.MI(),
            Resources.Messages.Mi(),
            Resources.Messages.MJ(),
            Resources.Messages.Mj(),
            Resources.Messages.MK(),
            Resources.Messages.Mk(),
            Resources.Messages.ML(),
            Resources.Messages.Ml(),
            Resources.Messages.du(),
            Resources.Messages.MM(),
            Resources.Messages.Mm(),
            Resources.Messages.MN(),
            Resources.Messages.Mn(),
            Resources.Messages.MO(),
            Resources.Messages.Mo(),
            Resources.Messages.MP(),
            Resources.Messages.Mp(),
            Resources.Messages.MQ(),
            Resources.Messages.Mq(),
            Resources.Messages.MR(),
            Resources.Messages.Mr(),
            Resources.Messages.MS(),
            Resources.Messages.Ms(),
            Resources.Messages.MT()
        ];

        /// <summary>
        /// Besides the overlap with ExtendedTerms, it shares Jv, JW, lR and JY with ExcludedTerms
        /// and SkipTerms. MU is also used as a token in a GroupTable row.
        /// </summary>
        private static readonly HashSet<string> SuffixTerms =
        [
            Resources.Messages.Mt(),
            Resources.Messages.Jv(),
            Resources.Messages.JW(),
            Resources.Messages.lR(),
            Resources.Messages.JY(),
            Resources.Messages.MU(),
            Resources.Messages.MP(),
            Resources.Messages.Mo(),
            Resources.Messages.Mp(),
            Resources.Messages.MQ(),
            Resources.Messages.Mq(),
            Resources.Messages.Mu(),
            Resources.Messages.MR(),
            Resources.Messages.Mr()
        ];

        /// <summary>
        /// Case-sensitive, because only RegexOptions.Compiled is passed.
        /// </summary>
        private static readonly Regex SymbolPattern = new(Resources.Messages.MV(), RegexOptions.Compiled);

        /// <summary>
        /// Every call listed here is also listed in OrdinalKeywordSet, so this set is a subset of
        /// it as written. Keep the two aligned when either is edited.
        /// </summary>
        private static readonly HashSet<string> PrefixTerms =
        [
            Resources.Messages.JU(),
            Resources.Messages.Ju(),
            Resources.Messages.JV(),
            Resources.Messages.Jw(),
            Resources.Messages.JZ(),
            Resources.Messages.Jz(),
            Resources.Messages.jA(),
            Resources.Messages.ja(),
            Resources.Messages.jB(),
            Resources.Messages.jD(),
            Resources.Messages.jd()
        ];

        /// <summary>
        /// An ordered list of context and token-array rows, not a map. Contexts repeat: MW and MX
        /// each head three rows, while ma and mF each head two. Converting this to a dictionary
        /// keyed by Context would throw on the duplicates. Token arrays hold one or two entries.
        /// Several rows mirror CanonicalMap in reverse; for example, CanonicalMap sends LG to Mv,
        /// and here the Mv row carries the token LG.
        /// </summary>
        private static readonly (string Context, string[] Tokens)[] GroupTable =
        [
            (Resources.Messages.Mv(), [Resources.Messages.LG()]),
            (Resources.Messages.MW(), [Resources.Messages.Lg()]),
            (Resources.Messages.MW(), [Resources.Messages.MU(), Resources.Messages.Mw()]),
            (Resources.Messages.MX(), [Resources.Messages.LJ()]),
            (Resources.Messages.MX(), [Resources.Messages.Mx(), Resources.Messages.Mw()]),
            (Resources.Messages.MX(), [Resources.Messages.MY(), Resources.Messages.My()]),
            (Resources.Messages.MZ(), [Resources.Messages.Ll()]),
            (Resources.Messages.Mz(), [Resources.Messages.LP()]),
            (Resources.Messages.mA(), [Resources.Messages.Lm()]),
            (Resources.Messages.ma(), [Resources.Messages.mB()]),
            (Resources.Messages.ma(), [Resources.Messages.mb(), Resources.Messages.mC()]),
            (Resources.Messages.mc(), [Resources.Messages.mD()]),
            (Resources.Messages.md(), [Resources.Messages.mE()]),
            (Resources.Messages.me(), [Resources.Messages.Lp()]),
            (Resources.Messages.mF(), [Resources.Messages.LN()]),
            (Resources.Messages.mF(), [Resources.Messages.mf()]),
            (Resources.Messages.mG(), [Resources.Messages.mg()]),
            (Resources.Messages.mH(), [Resources.Messages.LM()]),
            (Resources.Messages.mh(), [Resources.Messages.LK()]),
            (Resources.Messages.mI(), [Resources.Messages.Lk()]),
            (Resources.Messages.mi(), [Resources.Messages.mJ()]),
            (Resources.Messages.mj(), [Resources.Messages.mK()]),
            (Resources.Messages.mk(), [Resources.Messages.mL()]),
            (Resources.Messages.ml(), [Resources.Messages.mM()]),
            (Resources.Messages.mm(), [Resources.Messages.mN(), Resources.Messages.mn()])
        ];

        /// <summary>
        /// Ordinal and many-to-one: seven keys share target jg, four share JX and four share jF. As
        /// with ReplacementMap, the indexer initialiser lets a repeated key replace the earlier
        /// entry silently. The keys jG and jh, and the targets jg and jH, are also members of
        /// StopWords.
        /// </summary>
        private static readonly Dictionary<string, string> Abbreviations = new(StringComparer.Ordinal)
        {
            [Resources.Messages.mO()] = Resources.Messages.JX(),
            [Resources.Messages.Jx()] = Resources.Messages.JX(),
            [Resources.Messages.mo()] = Resources.Messages.JX(),
            [Resources.Messages.mP()] = Resources.Messages.JX(),
            [Resources.Messages.jG()] = Resources.Messages.jg(),
            [Resources.Messages.mp()] = Resources.Messages.jg(),
            [Resources.Messages.mQ()] = Resources.Messages.jg(),
            [Resources.Messages.mq()] = Resources.Messages.jg(),
            [Resources.Messages.mR()] = Resources.Messages.jg(),
            [Resources.Messages.mr()] = Resources.Messages.jg(),
            [Resources.Messages.mS()] = Resources.Messages.jg(),
            [Resources.Messages.ms()] = Resources.Messages.jF(),
            [Resources.Messages.mT()] = Resources.Messages.jF(),
            [Resources.Messages.mt()] = Resources.Messages.jF(),
            [Resources.Messages.mU()] = Resources.Messages.jF(),
            [Resources.Messages.jh()] = Resources.Messages.jH(),
            [Resources.Messages.mu()] = Resources.Messages.jH(),
            [Resources.Messages.jk()] = Resources.Messages.jK()
        };

        /// <summary>
        /// Shares Jv, JW, lR and JY with ExcludedTerms and SuffixTerms, and JX is also a target in
        /// Abbreviations. eO also appears in OrdinalKeywordSet and StopWords.
        /// </summary>
        private static readonly HashSet<string> SkipTerms =
        [
            Resources.Messages.Jv(),
            Resources.Messages.JW(),
            Resources.Messages.lR(),
            Resources.Messages.JY(),
            Resources.Messages.JX(),
            Resources.Messages.mV(),
            Resources.Messages.eO(),
            Resources.Messages.mv(),
            Resources.Messages.mW()
        ];

        /// <summary>
        /// This pattern and the three after it are compiled and case-insensitive.
        /// </summary>
        private static readonly Regex PrimaryPattern = new(Resources.Messages.mw(), RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex PunctuationPattern = new(Resources.Messages.mX(), RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex ExcludedPattern = new(Resources.Messages.mx(), RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex ElisionPattern = new(Resources.Messages.mY(), RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// The one case-sensitive pattern in this group, since RegexOptions.IgnoreCase is not
        /// passed.
        /// </summary>
        private static readonly Regex BreakPattern = new(Resources.Messages.my(), RegexOptions.Compiled);

        /// <summary>
        /// Maps each key to one or two alias strings. Except for NJ, every key is also a
        /// ReplacementMap key. Where an alias is a Text in PairTable, that row's Canonical equals
        /// ReplacementMap's value for the same key. For example, key jY has alias kL, PairTable
        /// pairs kL with jy, and ReplacementMap sends jY to jy. KC, KH, KI, jT and jZ follow the
        /// same pattern, so the three tables agree only while they are edited together.
        /// </summary>
        private static readonly Dictionary<string, string[]> TokenAliases = new(StringComparer.Ordinal)
        {
            [Resources.Messages.jO()] = [Resources.Messages.mZ()],
            [Resources.Messages.jN()] = [Resources.Messages.jN()],
            [Resources.Messages.jn()] = [Resources.Messages.fO()],
            [Resources.Messages.jP()] = [Resources.Messages.jp(), Resources.Messages.mz()],
            [Resources.Messages.jQ()] = [Resources.Messages.jq(), Resources.Messages.NA()],
            [Resources.Messages.jU()] = [Resources.Messages.Na()],
            [Resources.Messages.jY()] = [Resources.Messages.kL()],
            [Resources.Messages.jT()] = [Resources.Messages.kQ()],
            [Resources.Messages.jR()] = [Resources.Messages.NB(), Resources.Messages.Nb()],
            [Resources.Messages.jV()] = [Resources.Messages.NC()],
            [Resources.Messages.jW()] = [Resources.Messages.Nc()],
            [Resources.Messages.jS()] = [Resources.Messages.ND(), Resources.Messages.Nd()],
            [Resources.Messages.KC()] = [Resources.Messages.kh(), Resources.Messages.NE()],
            [Resources.Messages.KF()] = [Resources.Messages.Ne()],
            [Resources.Messages.KD()] = [Resources.Messages.NF()],
            [Resources.Messages.KG()] = [Resources.Messages.Kg()],
            [Resources.Messages.jZ()] = [Resources.Messages.kl()],
            [Resources.Messages.KB()] = [Resources.Messages.Nf()],
            [Resources.Messages.jX()] = [Resources.Messages.NG()],
            [Resources.Messages.KA()] = [Resources.Messages.Ka()],
            [Resources.Messages.KO()] = [Resources.Messages.Ng(), Resources.Messages.NH()],
            [Resources.Messages.KH()] = [Resources.Messages.kf(), Resources.Messages.Nh()],
            [Resources.Messages.KI()] = [Resources.Messages.kO()],
            [Resources.Messages.KJ()] = [Resources.Messages.NI()],
            [Resources.Messages.KL()] = [Resources.Messages.Ni()],
            [Resources.Messages.KN()] = [Resources.Messages.Kn()],
            [Resources.Messages.NJ()] = [Resources.Messages.Nj()],
            [Resources.Messages.KR()] = [Resources.Messages.NK(), Resources.Messages.Nk()]
        };

        /// <summary>
        /// All four calls are also in StopWords, and jC, jc and lC are also in ProperNouns.
        /// </summary>
        private static readonly HashSet<string> ShortTerms =
        [
            Resources.Messages.jb(),
            Resources.Messages.jC(),
            Resources.Messages.jc(),
            Resources.Messages.lC()
        ];

        /// <summary>
        /// Unlike the other maps, this one compares keys with OrdinalIgnoreCase. Keys that differ
        /// only in letter case therefore collide, and the indexer initialiser keeps the last one
        /// without error. LG and Lg are both keys here, mapped to different targets. If their
        /// strings differ only in case, only the LG to Mv entry survives. LL maps to itself, which
        /// marks it as known without changing it.
        /// </summary>
        private static readonly Dictionary<string, string> CanonicalMap = new(StringComparer.OrdinalIgnoreCase)
        {
            [Resources.Messages.Lg()] = Resources.Messages.MW(),
            [Resources.Messages.NL()] = Resources.Messages.MW(),
            [Resources.Messages.Nl()] = Resources.Messages.MW(),
            [Resources.Messages.NM()] = Resources.Messages.MW(),
            [Resources.Messages.LG()] = Resources.Messages.Mv(),
            [Resources.Messages.LO()] = Resources.Messages.Mv(),
            [Resources.Messages.Nm()] = Resources.Messages.Mv(),
            [Resources.Messages.LI()] = Resources.Messages.NN(),
            [Resources.Messages.Nn()] = Resources.Messages.NN(),
            [Resources.Messages.Lh()] = Resources.Messages.NN(),
            [Resources.Messages.LJ()] = Resources.Messages.MX(),
            [Resources.Messages.NO()] = Resources.Messages.MX(),
            [Resources.Messages.Lj()] = Resources.Messages.mm(),
            [Resources.Messages.No()] = Resources.Messages.mm(),
            [Resources.Messages.LL()] = Resources.Messages.LL(),
            [Resources.Messages.LK()] = Resources.Messages.mh(),
            [Resources.Messages.NP()] = Resources.Messages.Np(),
            [Resources.Messages.NQ()] = Resources.Messages.Nq(),
            [Resources.Messages.NR()] = Resources.Messages.Nr()
        };

        /// <summary>
        /// Case-sensitive like the other sets. It overlaps StopWords on many entries, including kU,
        /// em, eo, ja, jA, jL, JZ, Jz, jC, jc, lC and LV, and overlaps ExtendedTerms on lc, MM and
        /// MK.
        /// </summary>
        private static readonly HashSet<string> ProperNouns =
        [
            Resources.Messages.kU(),
            Resources.Messages.MM(),
            Resources.Messages.em(),
            Resources.Messages.eo(),
            Resources.Messages.NS(),
            Resources.Messages.Ns(),
            Resources.Messages.lc(),
            Resources.Messages.ja(),
            Resources.Messages.NT(),
            Resources.Messages.Nt(),
            Resources.Messages.jA(),
            Resources.Messages.NU(),
            Resources.Messages.Nu(),
            Resources.Messages.LV(),
            Resources.Messages.jL(),
            Resources.Messages.Jz(),
            Resources.Messages.JZ(),
            Resources.Messages.jC(),
            Resources.Messages.lC(),
            Resources.Messages.jc(),
            Resources.Messages.NV(),
            Resources.Messages.Nv(),
            Resources.Messages.NW(),
            Resources.Messages.Nw(),
            Resources.Messages.MK()
        ];

        /// <summary>
        /// An array rather than a set, so the declared order of the format strings is preserved for
        /// whatever tries them in sequence.
        /// </summary>
        private static readonly string[] DateFormats =
        [
            Resources.Messages.BB(),
            Resources.Messages.NX(),
            Resources.Messages.Bs(),
            Resources.Messages.Nx(),
            Resources.Messages.NY(),
            Resources.Messages.Ny(),
            Resources.Messages.NZ(),
            Resources.Messages.Nz(),
            Resources.Messages.nA(),
            Resources.Messages.BU(),
            Resources.Messages.na(),
            Resources.Messages.nB(),
            Resources.Messages.nb(),
            Resources.Messages.nC(),
            Resources.Messages.nc(),
            Resources.Messages.nD(),
            Resources.Messages.nd(),
            Resources.Messages.nE(),
            Resources.Messages.ne(),
            Resources.Messages.nF(),
            Resources.Messages.nf(),
            Resources.Messages.nG(),
            Resources.Messages.ng(),
            Resources.Messages.nH(),
            Resources.Messages.nh(),
            Resources.Messages.nI(),
            Resources.Messages.ni(),
            Resources.Messages.nJ(),
            Resources.Messages.nj(),
            Resources.Messages.nK(),
            Resources.Messages.nk(),
            Resources.Messages.nL()
        ];

        /// <summary>
        /// This pattern and the next two are compiled and case-insensitive.
        /// </summary>
        private static readonly Regex CleanupRegex = new(Resources.Messages.nl(), RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex CurrencySymbolRegex = new(Resources.Messages.nM(), RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex MiddlePattern = new(Resources.Messages.nm(), RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Accepts a value in one of two ways: the whole string matches the first test, or it is a
        /// value wrapped in one pair of parentheses whose inner text passes IsNumeric.
        /// </summary>
        internal static bool IsValidToken(string value)
        {
            // Uses the static Regex.IsMatch with no options, so this pattern is case-sensitive and
            // is not one of the compiled fields above. The static call relies on Regex's internal
            // cache of recently used patterns instead.
            if (Regex.IsMatch(value, Resources.Messages.nN()))
            {
                return true;
            }

            // The Length > 2 test runs first, which guards value[0] against an empty string and
            // ensures the inner slice holds at least one character. For "(12.50)", the length is
            // 7, both brackets match, and IsNumeric receives "12.50". For "()", evaluation stops
            // at the length test and never builds an empty slice.
            return value.Length > 2 && value[0] == '(' && value[^1] == ')' && IsNumeric(value[1..^1]);
        }
        /// <summary>
        /// True as soon as any item has non-empty Text. A group with no items, or whose items all
        /// have empty Text, gives false.
        /// </summary>
        private static bool HasMatchingToken(Group row) =>
            row.Items.Any(column => column.Text.Length > 0);

        /// <summary>
        /// Lays the rows of every page out as one DataTable with one column per name. Row 0 holds
        /// the names themselves, because the DataColumns are added unnamed. columnIndexSelector
        /// must return either a negative number, which drops the item, or an index below
        /// columnNames.Count; a larger index throws IndexOutOfRangeException on values.
        /// focusColumnIndex only changes the flag passed to JoinCells.
        /// </summary>
        private static DataTable BuildDataTable(List<string> columnNames, List<List<List<Group>>> pages, Func<Word2, int> columnIndexSelector, int focusColumnIndex)
        {
            var table = new DataTable();
            foreach (var columnName in columnNames)
            {
                // Add() with no arguments gives each column a default name, so the real headings
                // live only in the first row.
                table.Columns.Add();
            }

            // Writes the headings as an ordinary first row, so any reader of this table must skip
            // row 0 to reach data.
            table.Rows.Add(columnNames.Select(column => (object)column).ToArray());
            // Flattens the pages in order, so page boundaries vanish and rows keep their
            // page-then-row sequence.
            foreach (var row in pages.SelectMany(page => page))
            {
                // A fresh array per row starts every slot as null, so the first JoinCells call for
                // a column receives null as its existing value. Cells that no item reaches stay
                // null when the row is added.
                var values = new string[columnNames.Count];
                foreach (var cellGroup in row)
                {
                    foreach (var column in cellGroup.Items)
                    {
                        // Several items can map to the same index, and they are then folded
                        // together one after another. For example, with three columns and focus 1,
                        // items "Cash" then "deposit" both mapped to 1 give
                        // JoinCells(JoinCells(null, "Cash", true), "deposit", true). The fold
                        // follows the order of groups in the row and of items within each group.
                        var targetIndex = columnIndexSelector(column);
                        if (targetIndex >= 0)
                        {
                            values[targetIndex] = JoinCells(values[targetIndex], column.Text, targetIndex == focusColumnIndex);
                        }
                    }
                }

                table.Rows.Add(values.Select(value => (object)value).ToArray());
            }

            return table;
        }
        /// <summary>
        /// Adds half the mean word height (Box.CenterY) of the row's items to its Total, which gives
        /// the row's vertical middle, the point ruled lines are checked against. For example,
        /// Total 300 with heights 8 and 10 gives 304.5. LINQ Average throws
        /// InvalidOperationException when Items is empty, so callers must pass a group with at
        /// least one item.
        /// </summary>
        private static double ComputeScore(Group row) => row.Total + (row.Items.Average(column => column.Box.CenterY) / 2d);
    }
}
