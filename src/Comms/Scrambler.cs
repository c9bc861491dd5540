namespace Comms
{
    /// <summary>
    /// Scrambling of the legacy (protocol 8) messages: a plain reversible XOR.
    /// Every byte except byte 7 is XORed with the odd (so never zero) mask (2 * (key + i) + 1) & 0xFF, i being the
    /// byte's index; byte 7 carries the key in the clear. The output keeps the input's length, and both calls return
    /// a new array. Since XOR undoes itself, DeScramble applies the same masks with the key read from byte 7.
    /// </summary>
    class Scrambler
    {
        public byte[] Scramble(byte[] data, int key)
        {
            byte[] output = Apply(data, (byte)key);
            output[7] = (byte)key;
            return output;
        }

        public byte[] DeScramble(byte[] data, byte key)
        {
            return Apply(data, key);
        }

        private static byte[] Apply(byte[] data, byte key)
        {
            byte[] output = new byte[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                output[i] = (i == 7) ? data[i] : (byte)(data[i] ^ (byte)(2 * (key + i) + 1));
            }
            return output;
        }
    }
}
