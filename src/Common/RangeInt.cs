namespace Ixvotor.Core.Common
{
    /// <summary>
    /// A closed range: both Min and Max are in it.
    /// </summary>
    public class RangeInt
    {
        public int Min { get; set; }

        public int Max { get; set; }

        public bool IsInRange(int value)
        {
            return value >= Min && value <= Max;
        }
    }
}
