namespace Comms
{
    static class FakeObjects
    {
        public static uint Bit(uint parent, uint bit) { return 0; }
        public static uint Users(uint index) { return 0; }
        public static uint Connection(int index) { return 0; }
    }
}
