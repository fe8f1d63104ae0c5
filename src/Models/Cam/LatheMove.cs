

/*
 * Holds one lathe move as a Z/X target with a feed rate, plus optional threading data. A feed of
 * zero or less marks a rapid move, and a positive thread pitch marks a threading move.
 */
namespace CncController.Models.Cam
{
    public sealed class LatheMove
    {
        public double Z { get; set; }
        public double X { get; set; }
        /// <summary>送り速度（mm/min）。
        /// - 切削送り移動: 指定された送り速度
        /// - 早送り: 0 以下（IsRapid が真になる）
        /// </summary>
        public double FeedRate { get; set; }
        /// <summary>
        /// This reads FeedRate alone, so changing FeedRate later flips it without updating
        /// MoveType.
        /// </summary>
        public bool IsRapid => FeedRate <= 0;
        public LatheMoveType MoveType { get; set; }

        // ===== ねじ切りメタ情報 (ネジ切りサイクル由来) =====
        /// <summary>ネジピッチ [mm/回転]。0 は非ねじ切り移動。</summary>
        public double ThreadPitch { get; set; }
        /// <summary>ねじ山の半角 [deg]。</summary>
        public double ThreadHalfAngle { get; set; }
        /// <summary>内径ねじ（真）/外径ねじ（偽）。</summary>
        public bool ThreadInternal { get; set; }
        /// <summary>サイクル開始時のZ。</summary>
        public double ThreadStartZ { get; set; }

        /// <summary>ねじ切り移動かどうか。</summary>
        public bool IsThread => ThreadPitch > 0;

        /// <param name="type">指定のない切削送り移動は自動で Cutting に解決する。</param>
        public LatheMove(double z, double x, double feed = 0, LatheMoveType type = LatheMoveType.Rapid)
        {
            Z = z;
            X = x;
            FeedRate = feed;
            // A positive feed left at the default Rapid type resolves to Cutting; for example,
            // feed 120 gives Cutting. A zero feed keeps the given type.
            MoveType = (feed > 0 && type == LatheMoveType.Rapid) ? LatheMoveType.Cutting : type;
        }
    }
}
