namespace MultiWheelC
{
    /// <summary>
    /// Public fields start at zero, and error at null, until assigned.
    /// </summary>
    public class SetLocationRes
    {
        public float x;
        public float y;
        public float th;
        public int l_step;
        public long tick;
        public string error;
    }
}
