/*
 * Holds a fixed catalogue of standard tap threads, grouped by family (ISO coarse and fine metric,
 * Whitworth, Unified coarse, fine and extra-fine, NPT, NPTF and PG), each entry giving a category
 * code, a display name, a pitch and a nominal diameter in millimetres. Inch-based entries get
 * their pitch from threads per inch through FromTpi, while metric and PG entries give the pitch in
 * millimetres directly. The list is built once, when the class is first used, and Display turns
 * any entry into a single text line.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CncController.Models.Cam
{
    /// <summary>Szabványos menetfúró-menetek katalógusa (menetemelkedés és névleges átmérő, mm).</summary>
    public static class TapPresets
    {
        /// <summary>
        /// One inch is 25.4 mm, so dividing it by the thread count gives the pitch of one thread in
        /// millimetres. For example, 20 TPI gives 1.27 mm and 11.5 TPI gives about 2.209 mm. Since
        /// this is double division, a zero count would return infinity rather than throw, but every
        /// caller here passes a positive constant.
        /// </summary>
        private static double FromTpi(double tpi) => 25.4 / tpi;

        /// <summary>
        /// The category is left-aligned and padded to five characters so the names line up, and the
        /// longest codes here (UNEF, NPTF) are four. The pitch shows at most three decimals with
        /// trailing zeros dropped, so 1.0 prints as "1" and FromTpi(13) (1.9538…) prints as
        /// "1.954". For example, M6 gives "M     M6  •  pitch 1 mm". The interpolation uses the
        /// current culture, so a Hungarian locale prints a decimal comma.
        /// </summary>
        public static string Display(TapPreset p) => $"{p.Category,-5} {p.Name}  •  pitch {p.PitchMm:0.###} mm";

        /// <summary>
        /// The entries are grouped by category but are not strictly sorted inside a group, since
        /// M10×1.25 comes before M10×1. Neither diameter nor pitch identifies a single entry. For
        /// example, 6.35 mm appears under W, UNC, UNF and UNEF. NPT and NPTF also share the same
        /// seven pitch/diameter pairs. A lookup therefore has to match on Name, or on Category
        /// together with the values. The field is typed as IReadOnlyList, so callers cannot add or
        /// remove entries through it.
        /// </summary>
        public static readonly IReadOnlyList<TapPreset> All = new List<TapPreset>
        {
            // ---------------- ISO Metric Coarse (M) ----------------
            new("M", "M2",   0.4,   2.0),
            new("M", "M2.5", 0.45,  2.5),
            new("M", "M3",   0.5,   3.0),
            new("M", "M3.5", 0.6,   3.5),
            new("M", "M4",   0.7,   4.0),
            new("M", "M5",   0.8,   5.0),
            new("M", "M6",   1.0,   6.0),
            new("M", "M7",   1.0,   7.0),
            new("M", "M8",   1.25,  8.0),
            new("M", "M10",  1.5,   10.0),
            new("M", "M12",  1.75,  12.0),
            new("M", "M14",  2.0,   14.0),
            new("M", "M16",  2.0,   16.0),
            new("M", "M18",  2.5,   18.0),
            new("M", "M20",  2.5,   20.0),
            new("M", "M22",  2.5,   22.0),
            new("M", "M24",  3.0,   24.0),
            new("M", "M27",  3.0,   27.0),
            new("M", "M30",  3.5,   30.0),

            // ---------------- ISO Metric Fine (MF) ----------------
            new("MF", "M8×1",      1.0,  8.0),
            new("MF", "M10×1.25",  1.25, 10.0),
            new("MF", "M10×1",     1.0,  10.0),
            new("MF", "M12×1.5",   1.5,  12.0),
            new("MF", "M12×1.25",  1.25, 12.0),
            new("MF", "M14×1.5",   1.5,  14.0),
            new("MF", "M16×1.5",   1.5,  16.0),
            new("MF", "M18×1.5",   1.5,  18.0),
            new("MF", "M20×1.5",   1.5,  20.0),
            new("MF", "M22×1.5",   1.5,  22.0),
            new("MF", "M24×2",     2.0,  24.0),
            new("MF", "M27×2",     2.0,  27.0),
            new("MF", "M30×2",     2.0,  30.0),

            // ---------------- Whitworth (W) ----------------
            new("W", "W 1/8\" (40 TPI)",  FromTpi(40),  3.175),
            new("W", "W 3/16\" (24 TPI)", FromTpi(24),  4.763),
            new("W", "W 1/4\" (20 TPI)",  FromTpi(20),  6.35),
            new("W", "W 5/16\" (18 TPI)", FromTpi(18),  7.938),
            new("W", "W 3/8\" (16 TPI)",  FromTpi(16),  9.525),
            new("W", "W 7/16\" (14 TPI)", FromTpi(14),  11.113),
            new("W", "W 1/2\" (12 TPI)",  FromTpi(12),  12.7),
            new("W", "W 5/8\" (11 TPI)",  FromTpi(11),  15.875),
            new("W", "W 3/4\" (10 TPI)",  FromTpi(10),  19.05),
            new("W", "W 7/8\" (9 TPI)",   FromTpi(9),   22.225),
            new("W", "W 1\" (8 TPI)",     FromTpi(8),   25.4),

            // ---------------- Unified Coarse (UNC) ----------------
            new("UNC", "#4-40 UNC",   FromTpi(40),  2.845),
            new("UNC", "#6-32 UNC",   FromTpi(32),  3.505),
            new("UNC", "#8-32 UNC",   FromTpi(32),  4.166),
            new("UNC", "#10-24 UNC",  FromTpi(24),  4.826),
            new("UNC", "#12-24 UNC",  FromTpi(24),  5.486),
            new("UNC", "1/4-20 UNC",  FromTpi(20),  6.35),
            new("UNC", "5/16-18 UNC", FromTpi(18),  7.938),
            new("UNC", "3/8-16 UNC",  FromTpi(16),  9.525),
            new("UNC", "7/16-14 UNC", FromTpi(14),  11.113),
            new("UNC", "1/2-13 UNC",  FromTpi(13),  12.7),
            new("UNC", "9/16-12 UNC", FromTpi(12),  14.288),
            new("UNC", "5/8-11 UNC",  FromTpi(11),  15.875),
            new("UNC", "3/4-10 UNC",  FromTpi(10),  19.05),
            new("UNC", "7/8-9 UNC",   FromTpi(9),   22.225),
            new("UNC", "1\"-8 UNC",   FromTpi(8),   25.4),

            // ---------------- Unified Fine (UNF) ----------------
            new("UNF", "#4-48 UNF",   FromTpi(48),  2.845),
            new("UNF", "#6-40 UNF",   FromTpi(40),  3.505),
            new("UNF", "#8-36 UNF",   FromTpi(36),  4.166),
            new("UNF", "#10-32 UNF",  FromTpi(32),  4.826),
            new("UNF", "#12-28 UNF",  FromTpi(28),  5.486),
            new("UNF", "1/4-28 UNF",  FromTpi(28),  6.35),
            new("UNF", "5/16-24 UNF", FromTpi(24),  7.938),
            new("UNF", "3/8-24 UNF",  FromTpi(24),  9.525),
            new("UNF", "7/16-20 UNF", FromTpi(20),  11.113),
            new("UNF", "1/2-20 UNF",  FromTpi(20),  12.7),
            new("UNF", "9/16-18 UNF", FromTpi(18),  14.288),
            new("UNF", "5/8-18 UNF",  FromTpi(18),  15.875),
            new("UNF", "3/4-16 UNF",  FromTpi(16),  19.05),
            new("UNF", "7/8-14 UNF",  FromTpi(14),  22.225),
            new("UNF", "1\"-12 UNF",  FromTpi(12),  25.4),

            // ---------------- Unified Extra-Fine (UNEF) ----------------
            new("UNEF", "1/4-32 UNEF",  FromTpi(32),  6.35),
            new("UNEF", "5/16-32 UNEF", FromTpi(32),  7.938),
            new("UNEF", "3/8-32 UNEF",  FromTpi(32),  9.525),
            new("UNEF", "7/16-28 UNEF", FromTpi(28),  11.113),
            new("UNEF", "1/2-28 UNEF",  FromTpi(28),  12.7),
            new("UNEF", "9/16-24 UNEF", FromTpi(24),  14.288),
            new("UNEF", "5/8-24 UNEF",  FromTpi(24),  15.875),
            new("UNEF", "3/4-20 UNEF",  FromTpi(20),  19.05),
            new("UNEF", "7/8-20 UNEF",  FromTpi(20),  22.225),
            new("UNEF", "1\"-20 UNEF",  FromTpi(20),  25.4),

            // ---------------- NPT (kúpos csőmenet) ----------------
            new("NPT", "1/16-27 NPT",    FromTpi(27),    7.938),
            new("NPT", "1/8-27 NPT",     FromTpi(27),    10.287),
            new("NPT", "1/4-18 NPT",     FromTpi(18),    13.716),
            new("NPT", "3/8-18 NPT",     FromTpi(18),    17.145),
            new("NPT", "1/2-14 NPT",     FromTpi(14),    21.336),
            new("NPT", "3/4-14 NPT",     FromTpi(14),    26.67),
            new("NPT", "1\"-11.5 NPT",   FromTpi(11.5),  33.401),
            new("NPT", "1¼-11.5 NPT",    FromTpi(11.5),  42.164),
            new("NPT", "1½-11.5 NPT",    FromTpi(11.5),  48.26),
            new("NPT", "2\"-11.5 NPT",   FromTpi(11.5),  60.325),

            // ---------------- NPTF (kúpos csőmenet) ----------------
            new("NPTF", "1/16-27 NPTF",  FromTpi(27),    7.938),
            new("NPTF", "1/8-27 NPTF",   FromTpi(27),    10.287),
            new("NPTF", "1/4-18 NPTF",   FromTpi(18),    13.716),
            new("NPTF", "3/8-18 NPTF",   FromTpi(18),    17.145),
            new("NPTF", "1/2-14 NPTF",   FromTpi(14),    21.336),
            new("NPTF", "3/4-14 NPTF",   FromTpi(14),    26.67),
            new("NPTF", "1\"-11.5 NPTF", FromTpi(11.5),  33.401),

            // ---------------- PG (kábelelvezető-menet) ----------------
            new("PG", "PG7",     1.27,    12.5),
            new("PG", "PG9",     1.411,   15.2),
            new("PG", "PG11",    1.411,   18.6),
            new("PG", "PG13.5",  1.411,   20.4),
            new("PG", "PG16",    1.411,   22.5),
            new("PG", "PG21",    1.587,   28.3),
            new("PG", "PG29",    1.587,   37.0),
            new("PG", "PG36",    1.587,   47.0),
            new("PG", "PG42",    1.587,   54.0),
            new("PG", "PG48",    1.587,   59.3),
        };
    }
}
