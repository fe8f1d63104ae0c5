namespace CncController.Models.Cam
{
    /// <summary>Profilozás oldala a kontúrhoz képest.</summary>
    public enum ProfileSide
    {
        /// <summary>Szerszámtengely a vonalon.</summary>
        On,
        /// <summary>Kívülről: a szerszám a zárt kontúron kívül halad.</summary>
        Outside,
        /// <summary>Belülről: a szerszám a zárt kontúron belül halad.</summary>
        Inside
    }

    /// <summary>Szélesített profil (CutWidth) oldallépéseinek iránya.</summary>
    public enum ProfileWidenDirection
    {
        /// <summary>Kívül kifelé, belül befelé, vonalon mindkét irányba.</summary>
        Auto,
        Outward,
        Inward,
        Both
    }

    /// <summary>Zsebelési stratégia.</summary>
    public enum PocketStrategy
    {
        /// <summary>Párhuzamos sorok LineAngle szögben, oda-vissza.</summary>
        Zigzag,
        /// <summary>Befelé haladó eltolt kontúrok.</summary>
        Concentric
    }

    /// <summary>Átállás a szomszédos fogások között azonos Z-n.</summary>
    public enum PocketLinkMode
    {
        /// <summary>Egyenesen, mélységben.</summary>
        Straight,
        /// <summary>Íven, mélységben (ívmagasság az átállás hosszának %-ában).</summary>
        Arc,
        /// <summary>Mindig kiemel biztonsági magasságra.</summary>
        Retract
    }

    /// <summary>Belépés (fogásvétel) módja.</summary>
    public enum PlungeStrategy
    {
        /// <summary>Függőleges lesüllyedés.</summary>
        Vertical,
        /// <summary>Pályakövető rámpa RampAngleDeg szögben.</summary>
        Ramp
    }

    /// <summary>Marási irány.</summary>
    public enum MillDirection
    {
        Climb,
        Conventional,
        /// <summary>Vegyes: fogásonként oda-vissza.</summary>
        Mixed
    }

    /// <summary>Sorrend több kontúr és több fogás esetén.</summary>
    public enum CutOrder
    {
        /// <summary>Egy kontúr teljes mélységig, aztán a következő.</summary>
        DepthFirst,
        /// <summary>Egy fogás minden kontúron, aztán a következő szint.</summary>
        LevelFirst
    }

    /// <summary>Horony szélesítésének oldala a vonalhoz képest (menetirány szerint).</summary>
    public enum GrooveWidenSide
    {
        Both,
        Left,
        Right
    }

    /// <summary>3D műveletek nyersanyag-forrása.</summary>
    public enum Mill3DStockSource
    {
        /// <summary>Az STL befoglaló doboza.</summary>
        Auto,
        /// <summary>Kézzel megadott X/Y/Z tartomány.</summary>
        Manual,
        /// <summary>Zárt vonallánc (StockBoundary) és magasság.</summary>
        Polyline
    }

    /// <summary>3D pásztázás iránya.</summary>
    public enum Mill3DScanDirection
    {
        X,
        Y
    }

    /// <summary>3D simítási stratégia.</summary>
    public enum Mill3DFinishStrategy
    {
        /// <summary>Párhuzamos pásztázás.</summary>
        Parallel,
        /// <summary>Z-szintes (vízvonal) kontúrok.</summary>
        Waterline,
        /// <summary>Meredek részeken Z-szintes, laposabbakon párhuzamos.</summary>
        Combined
    }

    /// <summary>Forgótengely iránya a munkadarab koordinátáiban.</summary>
    public enum RotaryAxis
    {
        AxisX,
        AxisY,
        AxisZ
    }

    /// <summary>4. tengelyes stratégia.</summary>
    public enum RotaryStrategy
    {
        /// <summary>Osztott: rögzített szögállásokban 3 tengelyes marás.</summary>
        Indexed,
        /// <summary>Palástra csavart pásztázás.</summary>
        Wrap,
        /// <summary>Egyidejű 4 tengelyes mozgás.</summary>
        Simultaneous
    }
}
