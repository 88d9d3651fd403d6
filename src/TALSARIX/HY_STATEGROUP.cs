/*
 * Packs up to 128 flags as bits of bstate; getstate and setstate share the same index math.
 */
namespace Server.TALSARIX
{
    public struct HY_STATEGROUP
    {
        public uint unumbers;
        public byte[] bstate;

        public bool getstate(uint uindex)
        {
            if (uindex >= 128) return false;

            // Index 13 maps to byte 1, bit 5.
            int nbyte = (int)(uindex / 8);
            int nbit = (int)(uindex - (nbyte * 8));

            if ((this.bstate[nbyte] & (1 << nbit)) > 0) return true;
            else return false;
        }

        public bool setstate(uint uindex, bool bvalue)
        {
            // Returns false and changes nothing for indices 128 and up.
            if (uindex >= 128) return false;

            int nbyte = (int)(uindex / 8);
            int nbit = (int)(uindex - (nbyte * 8));

            if (bvalue) this.bstate[nbyte] = (byte)(this.bstate[nbyte] | (1 << nbit));
            else this.bstate[nbyte] = (byte)(this.bstate[nbyte] & ~(1 << nbit));

            return true;
        }
    }
}
