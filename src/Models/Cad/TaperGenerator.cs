/*
 * Holds a fixed catalogue of taper shank specifications in four families and turns a chosen entry
 * into a closed half-section outline of a revolved tool, with Z along the axis and Y radial. The
 * list is built once when the class is first used. All exposes that list read-only, and ByFamily
 * filters it. Morse and Jacobs rows are literal values, while the steep and HSK rows derive their
 * small diameter from a large diameter, a length and a fixed ratio. GenerateTaper reads only the
 * diameters and the length, so TaperRatioInv and the angle properties serve as information only.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CncController.Models.Cad
{
    /// <summary>
    /// 表準工具錐度輪廓產生器（Morse 錐度 N2、B10/B12/B16/B18/B22、ISO 7388 SK30/SK40/SK45/SK50、HSK-A）。
    /// 所有尺寸為產品目錄資料常數，輸出為 Z=軸向、Y=徑向的 CadPolyline 工具輪廓。
    /// </summary>
    public static class TaperGenerator
    {
        /// <summary>
        /// The family tag only groups entries for ByFamily; it has no effect on how GenerateTaper
        /// draws the outline.
        /// </summary>
        public enum TaperFamily
        {
            Morse,      // Morse 標準錐度 N2（MK 0..6）
            JacobsB,    // Jacobs 機夾式錐柄（B10..B22）
            SteepIso,   // ISO 錐度 7/24（SK30..SK50）
            Hsk,        // HSK-A ISO 12164（1:10 錐面）
        }

        /// <summary>
        /// Init-only properties keep each shared catalogue entry unchanged after construction.
        /// HalfAngleDeg is atan of the radius drop over the length and returns 0 when the length is
        /// 1e-3 or less.
        /// </summary>
        public sealed class TaperSpec
        {
            public string Name { get; init; } = "";
            public TaperFamily Family { get; init; }
            /// <summary>大端直徑（最大外徑）。</summary>
            public double LargeDiameter { get; init; }
            /// <summary>小端直徑。</summary>
            public double SmallDiameter { get; init; }
            /// <summary>錐面長度。</summary>
            public double Length { get; init; }
            /// <summary>錐度比 1:X（徑向收縮／軸向）。</summary>
            public double TaperRatioInv { get; init; }

            /// <summary>
            /// String conversion yields the entry's name, for example "MK2".
            /// </summary>
            public override string ToString() => Name;

            /// <summary>錐面半錐角（°）。</summary>
            public double HalfAngleDeg => Length > 1e-3
                ? Math.Atan2(LargeDiameter - SmallDiameter, 2.0 * Length) * 180.0 / Math.PI
                : 0.0;

            /// <summary>錐度中心角（°，全角）。</summary>
            public double IncludedAngleDeg => 2.0 * HalfAngleDeg;
        }

        /// <summary>
        /// The static initialiser runs BuildAll once. The order Morse, Jacobs, steep, HSK is the
        /// order that All and ByFamily return.
        /// </summary>
        private static readonly List<TaperSpec> _all = BuildAll();
        public static IReadOnlyList<TaperSpec> All => _all;

        /// <summary>
        /// Deferred LINQ filter that is evaluated on each enumeration and keeps catalogue order.
        /// </summary>
        public static IEnumerable<TaperSpec> ByFamily(TaperFamily f) => _all.Where(s => s.Family == f);

        private static List<TaperSpec> BuildAll() => new()
        {
            // ---------- Morse 標準錐度 N2 ----------
            new TaperSpec { Family = TaperFamily.Morse, Name = "MK0",
                LargeDiameter = 9.045,  SmallDiameter = 6.115,  Length = 50.0,  TaperRatioInv = 19.212 },
            new TaperSpec { Family = TaperFamily.Morse, Name = "MK1",
                LargeDiameter = 12.065, SmallDiameter = 8.972,  Length = 53.5,  TaperRatioInv = 20.047 },
            new TaperSpec { Family = TaperFamily.Morse, Name = "MK2",
                LargeDiameter = 17.780, SmallDiameter = 14.059, Length = 64.0,  TaperRatioInv = 20.020 },
            new TaperSpec { Family = TaperFamily.Morse, Name = "MK3",
                LargeDiameter = 23.825, SmallDiameter = 19.132, Length = 81.0,  TaperRatioInv = 19.922 },
            new TaperSpec { Family = TaperFamily.Morse, Name = "MK4",
                LargeDiameter = 31.267, SmallDiameter = 25.154, Length = 102.5, TaperRatioInv = 19.254 },
            new TaperSpec { Family = TaperFamily.Morse, Name = "MK5",
                LargeDiameter = 44.399, SmallDiameter = 36.547, Length = 129.5, TaperRatioInv = 19.002 },
            new TaperSpec { Family = TaperFamily.Morse, Name = "MK6",
                LargeDiameter = 63.348, SmallDiameter = 52.420, Length = 182.0, TaperRatioInv = 19.180 },

            // ---------- Jacobs B10..B22（機夾式錐柄）----------
            new TaperSpec { Family = TaperFamily.JacobsB, Name = "B10",
                LargeDiameter = 10.094, SmallDiameter = 9.370,  Length = 22.0,  TaperRatioInv = 30.318 },
            new TaperSpec { Family = TaperFamily.JacobsB, Name = "B12",
                LargeDiameter = 12.065, SmallDiameter = 11.062, Length = 29.0,  TaperRatioInv = 28.928 },
            new TaperSpec { Family = TaperFamily.JacobsB, Name = "B16",
                LargeDiameter = 15.733, SmallDiameter = 14.488, Length = 24.0,  TaperRatioInv = 19.276 },
            new TaperSpec { Family = TaperFamily.JacobsB, Name = "B18",
                LargeDiameter = 17.780, SmallDiameter = 16.535, Length = 24.0,  TaperRatioInv = 19.276 },
            new TaperSpec { Family = TaperFamily.JacobsB, Name = "B22",
                LargeDiameter = 21.793, SmallDiameter = 20.218, Length = 30.0,  TaperRatioInv = 19.052 },

            // ---------- ISO 7388 SK30..SK50（錐度 7:24 ≈ 1:3.43）----------
            BuildSteep("SK30", 31.750, 47.8),
            BuildSteep("SK40", 44.450, 65.4),
            BuildSteep("SK45", 57.150, 82.8),
            BuildSteep("SK50", 69.850, 101.8),

            // ---------- HSK-A ISO 12164（1:10）----------
            BuildHsk("HSK32",  32.0, 16.0),
            BuildHsk("HSK40",  40.0, 20.0),
            BuildHsk("HSK50",  50.0, 25.0),
            BuildHsk("HSK63",  63.0, 32.0),
            BuildHsk("HSK80",  80.0, 40.0),
            BuildHsk("HSK100", 100.0, 50.0),
        };

        /// <summary>
        /// The small end follows from the 7/24 taper, where the diameter drops by 7/24 of the
        /// length. For SK40 that is 44.450 − 65.4 × 7/24 = 25.375, so HalfAngleDeg gives
        /// atan(19.075 / 130.8) ≈ 8.30°.
        /// </summary>
        private static TaperSpec BuildSteep(string name, double largeD, double length)
        {
            // SK 7/24 錐度：軸向每 24 mm 直徑收縮 7 mm → 直徑 ratio ≈ 1:3.43
            double smallD = largeD - length * (7.0 / 24.0);
            return new TaperSpec
            {
                Family = TaperFamily.SteepIso,
                Name = name,
                LargeDiameter = largeD,
                SmallDiameter = smallD,
                Length = length,
                TaperRatioInv = 3.4285714285714284, // 24/7
            };
        }

        /// <summary>
        /// The 1:10 taper shrinks the diameter by a tenth of the length. HSK63 gives 63.0 − 32.0 ×
        /// 0.1 = 59.8, and a half angle of atan(3.2 / 64) ≈ 2.86°.
        /// </summary>
        private static TaperSpec BuildHsk(string name, double largeD, double length)
        {
            // HSK-A 1:10 (≈5.72971°)
            double smallD = largeD - length * 0.1;
            return new TaperSpec
            {
                Family = TaperFamily.Hsk,
                Name = name,
                LargeDiameter = largeD,
                SmallDiameter = smallD,
                Length = length,
                TaperRatioInv = 10.0,
            };
        }

        /// <summary>
        /// 依規格產生工具軸向旋轉截面（Z 軸向、Y 徑向）。
        /// 使用者傳入「大端靠近主軸 Z 起點」的錐柄方向；
        /// extraLength 為錐柄後方延伸的圓柱長度。
        /// centerZ/centerY 為局部原點。
        /// </summary>
        public static CadPolyline GenerateTaper(
            TaperSpec spec, double extraLength, double centerZ, double centerY)
        {
            // Radii are floored at 0.05 and the length at 0.1, so zero or negative spec values
            // still give a non-degenerate outline. A negative extraLength counts as no extension.
            double largeR = Math.Max(spec.LargeDiameter / 2.0, 0.05);
            double smallR = Math.Max(spec.SmallDiameter / 2.0, 0.05);
            double length = Math.Max(spec.Length, 0.1);
            double extra = Math.Max(extraLength, 0.0);

            // Points run centre, up the large face, along the cone, then back to the axis; isClosed:
            // true supplies the final axis segment back to the start.
            var pts = new List<CadPoint>();
            // 從端面中心起點
            pts.Add(new CadPoint(centerZ + 0, centerY + 0));
            // 大端徑向上升（端面到錐起點）
            pts.Add(new CadPoint(centerZ + 0, centerY + largeR));
            // 錐面（直線到小端）
            pts.Add(new CadPoint(centerZ + length, centerY + smallR));
            // 小端基準面（徑向回歸）
            if (extra > 0)
            {
                // With an extension, a cylinder at the small radius continues past the cone before
                // dropping to the axis. For MK2 with extraLength 10 at the origin the points are
                // (0,0), (0,8.89), (64,7.03), (74,7.03), (74,0).
                pts.Add(new CadPoint(centerZ + length + extra, centerY + smallR));
                pts.Add(new CadPoint(centerZ + length + extra, centerY + 0));
            }
            else
            {
                // Without an extension the outline drops straight from the cone's end to the axis,
                // which leaves four points.
                pts.Add(new CadPoint(centerZ + length, centerY + 0));
            }

            return new CadPolyline(pts, isClosed: true);
        }
    }
}
