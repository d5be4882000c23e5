/*
 * A value type holding ten double levels, one per named adjustment. A level can be built with one
 * degree copied into every field, or with each field given on its own. Two levels count as equal
 * when every field matches exactly, and ToString lists all ten fields in declaration order.
 */
namespace _IXDEZA
{
    public struct FBLevel
    {
        public double leyelarge;
        public double reyelarge;
        public double mouthlarge;
        public double skinwhite;
        public double skinsoft;
        public double coseye;
        public double facelift;
        public double Eyebrow;
        public double Quban;
        public double Yinyang;

        /// <summary>
        /// Copies the single degree into all ten fields, so FBLevel(0.5) gives 0.5 for every
        /// adjustment.
        /// </summary>
        public FBLevel(double degree)
        {
            leyelarge = degree;
            reyelarge = degree;
            mouthlarge = degree;
            skinwhite = degree;
            skinsoft = degree;
            coseye = degree;
            facelift = degree;
            Eyebrow = degree;
            Quban = degree;
            Yinyang = degree;
        }

        /// <summary>
        /// Arguments are assigned by position in the same order as the fields are declared, so
        /// callers must pass them in exactly this order.
        /// </summary>
        public FBLevel(double leyelarge , double reyelarge , double mouthlarge , double skinwhite , double skinsoft , double coseye , double facelift , double Eyebrow , double Quban , double Yinyang)
        {
            this.leyelarge = leyelarge;
            this.reyelarge = reyelarge;
            this.mouthlarge = mouthlarge;
            this.skinwhite = skinwhite;
            this.skinsoft = skinsoft;
            this.coseye = coseye;
            this.facelift = facelift;
            this.Eyebrow = Eyebrow;
            this.Quban = Quban;
            this.Yinyang = Yinyang;
        }

        /// <summary>
        /// The argument is statically an FBLevel, so this binds to the typed Equals overload and
        /// compares all ten fields rather than calling Equals(object).
        /// </summary>
        public static bool operator == (FBLevel fBLevel1, FBLevel fBLevel2)
        {
            return fBLevel1.Equals(fBLevel2);
        }

        public static bool operator !=(FBLevel fBLevel1, FBLevel fBLevel2)
        {
            return !fBLevel1.Equals(fBLevel2);
        }

        public bool Equals (FBLevel fBLevel)
        {
            // Uses exact double equality, so values that differ only by rounding count as
            // different, and a NaN in any field makes a level unequal even to itself.
            return
                this.leyelarge == fBLevel.leyelarge &&
                this.reyelarge == fBLevel.reyelarge &&
                this.mouthlarge == fBLevel.mouthlarge &&
                this.skinwhite == fBLevel.skinwhite &&
                this.skinsoft == fBLevel.skinsoft &&
                this.coseye == fBLevel.coseye &&
                this.facelift == fBLevel.facelift &&
                this.Eyebrow == fBLevel.Eyebrow &&
                this.Quban == fBLevel.Quban &&
                this.Yinyang == fBLevel.Yinyang;
        }

        public override bool Equals(object obj)
        {
            return false;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            // Placeholders 0 to 9 follow the argument order, which is the field declaration order.
            return string.Format("leyelarge = {0}, reyelarge = {1}, mouthlarge = {2}, skinwhite = {3}, skinsoft = {4}, coseye = {5}, facelift = {6},Eyebrow={7},Quban={8},YingYang={9}", leyelarge, reyelarge, mouthlarge, skinwhite, skinsoft, coseye, facelift, Eyebrow,Quban,Yinyang);
        }
    }

}
