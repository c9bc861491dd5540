namespace Comms
{
    class Scrambler
    {
        public byte[] Scramble(byte[] data, int key)
        {
            return data;
        }

        public byte[] DeScramble(byte[] data, byte key)
        {
            return data;
        }
    }
}
